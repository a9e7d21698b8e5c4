internal enum HelperKind
{
  EventSimulation
}
