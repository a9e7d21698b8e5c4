/// <summary>
/// Window settings, kept through ApplicationRegistryKey.
/// </summary>
internal static class Session
{
	/// <summary>
	/// A sound is played when a conversion is done.
	/// </summary>
	public static bool NotifyWhenDone
	{
		get
		{
			return ApplicationRegistryKey.GetBool("notify_when_done", false);
		}
		set
		{
			ApplicationRegistryKey.SetBool("notify_when_done", value);
		}
	}
}
