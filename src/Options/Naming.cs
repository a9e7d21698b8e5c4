namespace Options
{
  internal static class Naming
  {
    /// <summary>
    /// The name given to an identifier that is a C++ keyword, with the keyword renaming token of
    /// the user's settings, such as "delete_Keyword".
    /// </summary>
    public static string Escape(string name)
    {
      return KeywordRenamingSettings.GetKeywordRenamingToken(name);
    }
  }
}
