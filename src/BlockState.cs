/// <summary>
/// Whether a Block still expects its opening or its closing brace.
/// </summary>
internal enum BlockState
{
  WaitingForClosingBrace,
  WaitingForOpeningBrace
}
