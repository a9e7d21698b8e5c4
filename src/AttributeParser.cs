/// <summary>
/// Extract peels every leading bracketed attribute section off a line and passes each through
/// QualifyNames. It returns the sections in attributeText with the line's indent and leaves the
/// rest of the line, or "", in line. A section with no closing bracket stops the peeling.
/// </summary>
internal static class AttributeParser
{
  public static void Extract(ref string line, out string attributeText)
  {
    attributeText = "";
    string indent = StringUtil.GetIndent(line);
    string text = line.TrimStart();
    string sections = "";
    while (text.StartsWith("["))
    {
      int close = Brackets.FindClose(text, 0);
      if (close == -1)
      {
        break;
      }
      sections += QualifyNames(text.Substring(0, close + 1));
      text = text.Substring(close + 1).TrimStart();
    }
    if (sections.Length == 0)
    {
      return;
    }
    attributeText = indent + sections;
    line = text.Length == 0 ? "" : indent + text;
  }

  private static string QualifyNames(string section)
  {
    var result = new System.Text.StringBuilder();
    bool inString = false;
    for (int i = 0; i < section.Length; i++)
    {
      char c = section[i];
      if (c == '"' && (i == 0 || section[i - 1] != '\\'))
      {
        inString = !inString;
      }
      // A dot outside a string literal, between a name character and a letter or underscore,
      // becomes ::. So [System.Obsolete("a.b")] becomes [System::Obsolete("a.b")], while 1.5
      // stays.
      if (c == '.' && !inString && i > 0 && i + 1 < section.Length && (char.IsLetter(section[i - 1]) || section[i - 1] == '_' || char.IsDigit(section[i - 1]) && !char.IsDigit(section[i + 1])) && (char.IsLetter(section[i + 1]) || section[i + 1] == '_'))
      {
        result.Append("::");
      }
      else
      {
        result.Append(c);
      }
    }
    return result.ToString();
  }
}
