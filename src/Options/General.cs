/*
 * Each switch is read through ApplicationRegistryKey.GetBool under its own key on every get, so
 * nothing is cached and a changed value takes effect on the next read.
 */
namespace Options
{
  internal static class General
  {
    /// <summary>
    /// Only this switch and UsePragmaOnce pass true as GetBool's second argument; the others pass
    /// false.
    /// </summary>
    public static bool ConvertAutoProperties
    {
      get { return ApplicationRegistryKey.GetBool("convert_auto_properties", true); }
    }

    public static bool AddNoexcept
    {
      get { return ApplicationRegistryKey.GetBool("add_noexcept", false); }
    }

    public static bool KeepMethodCasing
    {
      get { return ApplicationRegistryKey.GetBool("keep_method_casing", false); }
    }

    public static bool UseDesignatedInitializers
    {
      get { return ApplicationRegistryKey.GetBool("use_designated_initializers", false); }
    }

    public static bool UsePragmaOnce
    {
      get { return ApplicationRegistryKey.GetBool("use_pragma_once", true); }
    }

    public static bool CopyOtherFiles
    {
      get { return ApplicationRegistryKey.GetBool("copy_other_files", false); }
    }
  }
}
