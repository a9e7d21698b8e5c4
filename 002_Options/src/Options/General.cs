namespace Options
{
  /// <summary>
  /// General conversion settings, kept through ApplicationRegistryKey.
  /// </summary>
  internal static class General
  {
    /// <summary>
    /// Auto properties without a private accessor become plain fields.
    /// </summary>
    public static bool ConvertAutoProperties
    {
      get { return ApplicationRegistryKey.GetBool("convert_auto_properties", true); }
      set { ApplicationRegistryKey.SetBool("convert_auto_properties", value); }
    }

    /// <summary>
    /// Methods get a noexcept specifier where they cannot throw.
    /// </summary>
    public static bool AddNoexcept
    {
      get { return ApplicationRegistryKey.GetBool("add_noexcept", false); }
      set { ApplicationRegistryKey.SetBool("add_noexcept", value); }
    }

    /// <summary>
    /// Method names keep their C# casing; when off, Dispose() becomes dispose().
    /// </summary>
    public static bool KeepMethodCasing
    {
      get { return ApplicationRegistryKey.GetBool("keep_method_casing", false); }
      set { ApplicationRegistryKey.SetBool("keep_method_casing", value); }
    }

    /// <summary>
    /// Object initializers of plain assignments become C++20 designated initializers.
    /// </summary>
    public static bool UseDesignatedInitializers
    {
      get { return ApplicationRegistryKey.GetBool("use_designated_initializers", false); }
      set { ApplicationRegistryKey.SetBool("use_designated_initializers", value); }
    }

    /// <summary>
    /// Headers are guarded with "#pragma once" (otherwise with #ifndef include guards).
    /// </summary>
    public static bool UsePragmaOnce
    {
      get { return ApplicationRegistryKey.GetBool("use_pragma_once", true); }
      set { ApplicationRegistryKey.SetBool("use_pragma_once", value); }
    }
  }
}
