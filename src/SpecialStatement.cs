/// <summary>
/// The two special statements, adding and removing an event handler.
/// </summary>
internal enum SpecialStatement
{
  AddHandlerStatement,
  RemoveHandlerStatement
}
