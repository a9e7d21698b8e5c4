/// <summary>
/// C++20 module output, stored under ApplicationRegistryKey.
/// </summary>
internal static class ModuleOptions
{
	/// <summary>
	/// Off by default: each converted file is a module interface ("export module name;") instead
	/// of a header with #pragma once.
	/// </summary>
	public static bool ConvertToModule
	{
		get
		{
			return ApplicationRegistryKey.GetBool("convert_to_module", false);
		}
		set
		{
			ApplicationRegistryKey.SetBool("convert_to_module", value);
		}
	}
}
