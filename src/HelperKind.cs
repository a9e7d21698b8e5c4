/// <summary>
/// Names the helper sources that HelperClasses can emit.
/// </summary>
internal enum HelperKind
{
  EventSimulation,
  StringHelper,
  Disposable
}
