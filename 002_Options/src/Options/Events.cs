namespace Options
{
  internal static class Events
  {
    /// <summary>
    /// C# events are simulated with a helper event class; when off, event lines are left alone.
    /// </summary>
    public static bool Simulate
    {
      get { return ApplicationRegistryKey.GetBool("simulate_events", true); }
      set { ApplicationRegistryKey.SetBool("simulate_events", value); }
    }
  }
}
