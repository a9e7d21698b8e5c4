/*
 * Three output switches, each read anew through ApplicationRegistryKey.GetBool on every get; only
 * PreferUsingAliases passes true as its second argument.
 */
namespace Options
{
	internal static class Output
	{
		public static bool IncludeDisposableInterface
		{
			get
			{
				return ApplicationRegistryKey.GetBool("include_disposable_interface", false);
			}
		}

		public static bool PreferEmplaceBack
		{
			get
			{
				return ApplicationRegistryKey.GetBool("prefer_emplace_back", false);
			}
		}

		public static bool PreferUsingAliases
		{
			get
			{
				return ApplicationRegistryKey.GetBool("prefer_using_aliases", true);
			}
		}
	}
}
