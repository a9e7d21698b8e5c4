namespace Options
{
  /// <summary>
  /// Which warnings the window shows, kept through ApplicationRegistryKey.
  /// </summary>
  internal static class Warnings
  {
    /// <summary>
    /// The unresolved references of a project are not listed before its conversion.
    /// </summary>
    public static bool HideResolutionFailures
    {
      get { return ApplicationRegistryKey.GetBool("hide_resolution_failures", false); }
      set { ApplicationRegistryKey.SetBool("hide_resolution_failures", value); }
    }
  }
}
