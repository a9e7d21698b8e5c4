internal enum HelperKind
{
  EventSimulation,
  StringHelper
}
