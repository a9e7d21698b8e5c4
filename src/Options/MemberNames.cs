namespace Options
{
  internal static class MemberNames
  {
    // The C++ name of a member: a C++ keyword, or a name renamed for a reason, takes the token.
    public static string CppName(string name, bool isType, RenameKind kind)
    {
      return kind != RenameKind.None || CppKeywords.IsReserved(name) ? Naming.Escape(name) : name;
    }
  }
}
