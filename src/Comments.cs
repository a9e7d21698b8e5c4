using System.Text;

internal static class Comments
{
  public const string LineCommentPrefix = "//";
  public const string DocCommentPrefix = "///";

  public static string CommentOut(string text)
  {
    if (text == null)
    {
      return "";
    }
    var result = new StringBuilder();
    string[] lines = StringUtil.SplitLines(text);
    for (int i = 0; i < lines.Length; i++)
    {
      if (i > 0)
      {
        result.Append("\r\n");
      }
      string line = lines[i].TrimEnd('\r');
      string indent = StringUtil.GetIndent(line);
      result.Append(indent + LineCommentPrefix + line.Substring(indent.Length));
    }
    return result.ToString();
  }

  public static void ExtractTrailingComment(ref string line, out string comment)
  {
    comment = "";
    int index = -1;
    bool[] mask = StringUtil.CodeMask(line);
    for (int i = 0; i + 1 < line.Length; i++)
    {
      // A "//" is not code in the mask whether it starts a comment or lies inside a literal; it
      // starts a comment when the text before it leaves position i in code.
      if (line[i] == '/' && line[i + 1] == '/' && !mask[i] && StringUtil.CodeMask(line.Substring(0, i) + " ")[i])
      {
        index = i;
        break;
      }
    }
    if (index <= 0 || line.Substring(0, index).Trim().Length == 0)
    {
      return;
    }
    comment = line.Substring(index + LineCommentPrefix.Length);
    line = line.Substring(0, index).TrimEnd();
  }
}
