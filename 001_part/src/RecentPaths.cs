/// <summary>
/// The folders last used, kept in the settings.
/// </summary>
internal static class RecentPaths
{
	/// <summary>
	/// The folder of the last single code file converted.
	/// </summary>
	public static string FileFolder
	{
		get
		{
			return ApplicationRegistryKey.GetString("recent_file_folder", "");
		}
		set
		{
			ApplicationRegistryKey.SetString("recent_file_folder", value);
		}
	}
}
