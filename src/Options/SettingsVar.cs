namespace Options
{
	public static class SettingsVar
	{
		/// <summary>
		/// When on, a project or folder run lists the code files it did not convert in
		/// "unconverted.txt" in the target folder.
		/// </summary>
		public static bool UnconvertedFilesLoggingOn
		{
			get
			{
				return ApplicationRegistryKey.GetBool("unconverted_files_logging", false);
			}
			set
			{
				ApplicationRegistryKey.SetBool("unconverted_files_logging", value);
			}
		}
	}
}
