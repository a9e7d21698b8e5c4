namespace Options
{
  // How uses of the project's types are qualified.
  internal static class Qualification
  {
    // Types are written without namespace and enclosing types.
    public static bool NoTypeQualification => ApplicationRegistryKey.GetBool("no_type_qualification", false);

    // Generic types are qualified too.
    public static bool QualifyGenericTypes => ApplicationRegistryKey.GetBool("qualify_generic_types", false);
  }
}
