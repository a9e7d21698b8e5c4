namespace Options
{
	/// <summary>
	/// Output choices of the final pass, stored under ApplicationRegistryKey.
	/// </summary>
	internal static class Output
	{
		/// <summary>
		/// Off by default: IDisposable bases are written as the helper name Disposable.
		/// </summary>
		public static bool IncludeDisposableInterface
		{
			get
			{
				return ApplicationRegistryKey.GetBool("include_disposable_interface", false);
			}
			set
			{
				ApplicationRegistryKey.SetBool("include_disposable_interface", value);
			}
		}

		/// <summary>
		/// "push_back(" is written as "emplace_back(".
		/// </summary>
		public static bool PreferEmplaceBack
		{
			get
			{
				return ApplicationRegistryKey.GetBool("prefer_emplace_back", false);
			}
			set
			{
				ApplicationRegistryKey.SetBool("prefer_emplace_back", value);
			}
		}

		/// <summary>
		/// "typedef A B;" is written as "using B = A;".
		/// </summary>
		public static bool PreferUsingAliases
		{
			get
			{
				return ApplicationRegistryKey.GetBool("prefer_using_aliases", true);
			}
			set
			{
				ApplicationRegistryKey.SetBool("prefer_using_aliases", value);
			}
		}
	}
}
