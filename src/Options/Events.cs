/*
 * Holds one setting, whether events are simulated, with true passed as its fallback.
 */
namespace Options
{
  internal static class Events
  {
    public static bool Simulate
    {
      get { return ApplicationRegistryKey.GetBool("simulate_events", true); }
    }
  }
}
