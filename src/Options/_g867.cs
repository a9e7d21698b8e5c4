namespace Options
{
  // How uses of the project's types are qualified.
  internal static class _g867
  {
    // Types are written without namespace and enclosing types.
    public static bool _g884 => ApplicationRegistryKey.GetBool("no_type_qualification", false);

    // Generic types are qualified too.
    public static bool _g877 => ApplicationRegistryKey.GetBool("qualify_generic_types", false);
  }
}
