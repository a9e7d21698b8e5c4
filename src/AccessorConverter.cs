/// <summary>
/// Rewrites one accessor line in place and keeps its indent. A property accessor loses its trailing
/// semicolons, and a final init becomes Keywords.Set. Access modifiers are mapped to protected or
/// public. An event accessor with no modifier is made private.
/// </summary>
internal static class AccessorConverter
{
  public static void Convert(ref string line, bool isEvent)
  {
    string indent = StringUtil.GetIndent(line);
    string text = line.Trim();
    if (!isEvent)
    {
      text = text.TrimEnd(';').TrimEnd();
      if (StringUtil.StartsWithToken(text, text.Length - "init".Length, "init", false, true))
      {
        text = text.Substring(0, text.Length - "init".Length) + Keywords.Set;
      }
    }
    // The two-word modifiers are collapsed before the lone Internal rewrite runs, so that rewrite
    // never sees them.
    text = StringUtil.ReplaceWord(text, Keywords.Protected + " " + Keywords.Internal, Keywords.Protected, true, true);
    text = StringUtil.ReplaceWord(text, Keywords.Private + " " + Keywords.Protected, Keywords.Protected, true, true);
    text = StringUtil.ReplaceWord(text, Keywords.Internal, Keywords.Public, true, true);
    if (isEvent && !LineClassifier.HasAccessModifier(text))
    {
      text = Keywords.Private + " " + text;
    }
    line = indent + text;
  }
}
