namespace Options
{
  internal static class _g1117
  {
    // The C++ name of a member: a C++ keyword, or a name renamed for a reason, takes the token.
    public static string Copyright_Dorbevo_Software_Solutions_g1146(string name, bool isType, RenameKind kind)
    {
      return kind != RenameKind.None || CppKeywords.IsReserved(name) ? Naming.Escape(name) : name;
    }
  }
}
