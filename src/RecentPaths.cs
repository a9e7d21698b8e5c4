/// <summary>
/// The folders last used, kept in the settings.
/// </summary>
internal static class RecentPaths
{
	public static string ProjectFolder
	{
		get
		{
			return ApplicationRegistryKey.GetString("recent_project_folder", "");
		}
		set
		{
			ApplicationRegistryKey.SetString("recent_project_folder", value);
		}
	}

	public static string SourceFolder
	{
		get
		{
			return ApplicationRegistryKey.GetString("recent_source_folder", "");
		}
		set
		{
			ApplicationRegistryKey.SetString("recent_source_folder", value);
		}
	}

	public static string TargetPath
	{
		get
		{
			return ApplicationRegistryKey.GetString("recent_target_path", "");
		}
		set
		{
			ApplicationRegistryKey.SetString("recent_target_path", value);
		}
	}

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
