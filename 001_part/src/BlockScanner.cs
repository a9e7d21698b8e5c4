using System;
using System.Collections.Generic;

/// <summary>
/// Looks at the source lines around the line being converted: where a block or a statement ends,
/// whether a header has a body, and puts braces around the unbraced bodies of control statements,
/// since MainPass's block stack matches braces.
/// </summary>
internal static class BlockScanner
{
  private static readonly string[] ParenHeaders = { "if", "for", "foreach", "while", "lock", "using", "fixed", "switch", "catch" };
  private static readonly string[] PlainHeaders = { "do", "else", "try", "finally", "checked", "unchecked", "unsafe" };

  private static bool IsCodeLine(string line)
  {
    string text = line.Trim();
    return text.Length > 0 && text != "ignore" && !text.StartsWith("//") && !text.StartsWith("#");
  }

  /// <summary>
  /// The first line from start on that holds code, or -1.
  /// </summary>
  public static int NextCodeLine(List<string> lines, int start)
  {
    for (int i = Math.Max(start, 0); i < lines.Count; i++)
    {
      if (IsCodeLine(lines[i]))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// The number of '{' minus the number of '}' in the code of a line.
  /// </summary>
  public static int BraceBalance(string line)
  {
    int balance = 0;
    foreach (char c in IncludeTracker.CodeOnly(line))
    {
      if (c == '{')
      {
        balance++;
      }
      else if (c == '}')
      {
        balance--;
      }
    }
    return balance;
  }

  /// <summary>
  /// The line holding the '}' that matches the first '{' at or after line start, or -1.
  /// </summary>
  public static int FindBlockEnd(List<string> lines, int start)
  {
    if (lines == null || start < 0)
    {
      return -1;
    }
    int depth = 0;
    bool opened = false;
    for (int i = start; i < lines.Count; i++)
    {
      if (lines[i] == "ignore")
      {
        continue;
      }
      foreach (char c in IncludeTracker.CodeOnly(lines[i]))
      {
        if (c == '{')
        {
          depth++;
          opened = true;
        }
        else if (c == '}' && opened)
        {
          depth--;
          if (depth == 0)
          {
            return i;
          }
        }
      }
    }
    return -1;
  }

  public static bool HasBody(string line, List<string> lines, int index)
  {
    return HasBody(line, lines, index, out _);
  }

  /// <summary>
  /// Whether the header at index has a braced body, on its own line or on the header line itself
  /// (braceLine). A header ending in ';' or "=>" has none. A header whose parentheses stay open
  /// continues on the following lines; "where" constraint lines are skipped.
  /// </summary>
  public static bool HasBody(string line, List<string> lines, int index, out int braceLine)
  {
    braceLine = -1;
    string code = IncludeTracker.CodeOnly(line).Trim();
    int parens = Count(code, '(') - Count(code, ')');
    int last = index;
    while (parens > 0 && lines != null && last + 1 < lines.Count)
    {
      last++;
      string more = IncludeTracker.CodeOnly(lines[last]).Trim();
      parens += Count(more, '(') - Count(more, ')');
      code = more;
    }
    if (code.EndsWith(";") || code.EndsWith("=>"))
    {
      return false;
    }
    if (code.IndexOf('{') > -1)
    {
      braceLine = last;
      return true;
    }
    if (lines == null)
    {
      return false;
    }
    int next = NextCodeLineAfterBranches(lines, last + 1);
    while (next > -1 && lines[next].Trim().StartsWith("where "))
    {
      next = NextCodeLineAfterBranches(lines, next + 1);
    }
    if (next > -1 && lines[next].Trim().StartsWith("{"))
    {
      braceLine = next;
      return true;
    }
    return false;
  }

  // Like NextCodeLine, but the other branches of a conditional group ("#else" up to its
  // "#endif") are skipped: alternative headers in "#if X / header / #else / header / #endif"
  // share the body after the group.
  private static int NextCodeLineAfterBranches(List<string> lines, int start)
  {
    for (int i = Math.Max(start, 0); i < lines.Count; i++)
    {
      string keyword = DirectiveTracker.Keyword(lines[i]);
      if (keyword == "else" || keyword == "elif")
      {
        int depth = 1;
        while (depth > 0 && ++i < lines.Count)
        {
          string inner = DirectiveTracker.Keyword(lines[i]);
          if (inner == "if")
          {
            depth++;
          }
          else if (inner == "endif")
          {
            depth--;
          }
        }
        continue;
      }
      if (IsCodeLine(lines[i]))
      {
        return i;
      }
    }
    return -1;
  }

  private static int Count(string text, char c)
  {
    int count = 0;
    foreach (char ch in text)
    {
      if (ch == c)
      {
        count++;
      }
    }
    return count;
  }

  /// <summary>
  /// Puts braces, at the indent of the header, around the unbraced body of the control statement
  /// at index, and around the bodies of the else-if and else branches that follow an if. A body
  /// on the header line itself is left as it is.
  /// </summary>
  public static void NormalizeBraces(List<string> lines, int index)
  {
    if (lines == null || index < 0 || index >= lines.Count)
    {
      return;
    }
    string keyword = HeaderKeyword(lines[index]);
    if (keyword.Length == 0)
    {
      return;
    }
    int headerEnd = HeaderEnd(lines, index, keyword, out string after);
    if (headerEnd == -1 || after.StartsWith("{"))
    {
      return;
    }
    // The line converter may have moved the body to a line of its own already, leaving the
    // source line as it was; the body is then the next line.
    int split = after.Length > 0 ? NextCodeLine(lines, headerEnd + 1) : -1;
    if (split > -1 && IncludeTracker.CodeOnly(lines[split]).Trim() == after)
    {
      after = "";
    }
    if (after.Length > 0)
    {
      // The body shares the header line ("if (x) return;"), which is converted as it is. An empty
      // block after it gives the block pushed for the header its braces; "{}" after a complete
      // statement changes nothing. Not done when an else follows, which the block would cut off.
      int statementEnd = SimpleEnd(lines, headerEnd);
      int following = statementEnd == -1 ? -1 : NextCodeLine(lines, statementEnd + 1);
      if (statementEnd > -1 && keyword != "do" && (following == -1 || !HeaderKeyword(lines[following]).StartsWith("else")))
      {
        string headerIndent = StringUtil.GetIndent(lines[index]);
        lines.Insert(statementEnd + 1, headerIndent + "}");
        lines.Insert(statementEnd + 1, headerIndent + "{");
      }
      return;
    }
    int body = NextCodeLine(lines, headerEnd + 1);
    if (body == -1)
    {
      return;
    }
    int bodyEnd;
    if (lines[body].Trim().StartsWith("{"))
    {
      bodyEnd = FindBlockEnd(lines, body);
    }
    else
    {
      bodyEnd = StatementEnd(lines, body);
      if (bodyEnd == -1)
      {
        return;
      }
      string indent = StringUtil.GetIndent(lines[index]);
      lines.Insert(bodyEnd + 1, indent + "}");
      lines.Insert(body, indent + "{");
      bodyEnd += 2;
    }
    if ((keyword == "if" || keyword == "else if") && bodyEnd > -1)
    {
      int next = NextCodeLine(lines, bodyEnd + 1);
      if (next > -1 && HeaderKeyword(lines[next]).StartsWith("else"))
      {
        NormalizeBraces(lines, next);
      }
    }
  }

  // The control keyword a line starts with ("else if" for an else-if), or "".
  private static string HeaderKeyword(string line)
  {
    string text = line.Trim();
    if (StartsWithWord(text, "await"))
    {
      text = text.Substring("await".Length).TrimStart();
    }
    foreach (var keyword in ParenHeaders)
    {
      if (StartsWithWord(text, keyword) && text.Substring(keyword.Length).TrimStart().StartsWith("("))
      {
        return keyword;
      }
    }
    if (StartsWithWord(text, "catch"))
    {
      return "catch";
    }
    foreach (var keyword in PlainHeaders)
    {
      if (StartsWithWord(text, keyword))
      {
        if (keyword == "else" && StartsWithWord(text.Substring(4).TrimStart(), "if"))
        {
          return "else if";
        }
        return keyword;
      }
    }
    return "";
  }

  private static bool StartsWithWord(string text, string word)
  {
    return text.StartsWith(word) && (text.Length == word.Length || !(char.IsLetterOrDigit(text[word.Length]) || text[word.Length] == '_'));
  }

  // The line on which the header of a control statement ends, and the code after it there.
  private static int HeaderEnd(List<string> lines, int index, string keyword, out string after)
  {
    after = "";
    if (Array.IndexOf(PlainHeaders, keyword) > -1 || (keyword == "catch" && IncludeTracker.CodeOnly(lines[index]).IndexOf('(') == -1))
    {
      string text = IncludeTracker.CodeOnly(lines[index]).Trim();
      int at = text.IndexOf(keyword, StringComparison.Ordinal);
      after = text.Substring(at + keyword.Length).Trim();
      return index;
    }
    int depth = 0;
    bool opened = false;
    for (int i = index; i < lines.Count; i++)
    {
      string code = IncludeTracker.CodeOnly(lines[i]);
      for (int j = 0; j < code.Length; j++)
      {
        if (code[j] == '(')
        {
          depth++;
          opened = true;
        }
        else if (code[j] == ')' && opened)
        {
          depth--;
          if (depth == 0)
          {
            after = code.Substring(j + 1).Trim();
            return i;
          }
        }
      }
    }
    return -1;
  }

  /// <summary>
  /// The last line of the statement that starts at line start: a braced block, a control
  /// statement with its body (and its else, catch, finally or while tail), or a simple statement
  /// ending in ';'.
  /// </summary>
  public static int StatementEnd(List<string> lines, int start)
  {
    if (start < 0 || start >= lines.Count)
    {
      return -1;
    }
    if (lines[start].Trim().StartsWith("{"))
    {
      return FindBlockEnd(lines, start);
    }
    string keyword = HeaderKeyword(lines[start]);
    if (keyword.Length == 0)
    {
      return SimpleEnd(lines, start);
    }
    int headerEnd = HeaderEnd(lines, start, keyword, out string after);
    if (headerEnd == -1)
    {
      return -1;
    }
    int bodyEnd;
    if (after.StartsWith("{"))
    {
      bodyEnd = FindBlockEnd(lines, headerEnd);
    }
    else if (after.Length > 0)
    {
      bodyEnd = SimpleEnd(lines, headerEnd);
    }
    else
    {
      bodyEnd = StatementEnd(lines, NextCodeLine(lines, headerEnd + 1));
    }
    if (bodyEnd == -1)
    {
      return -1;
    }
    int next = NextCodeLine(lines, bodyEnd + 1);
    if (next == -1)
    {
      return bodyEnd;
    }
    string nextKeyword = HeaderKeyword(lines[next]);
    if ((keyword == "if" || keyword == "else if") && nextKeyword.StartsWith("else"))
    {
      return StatementEnd(lines, next);
    }
    if (keyword == "do" && StartsWithWord(lines[next].Trim(), "while"))
    {
      return SimpleEnd(lines, next);
    }
    if ((keyword == "try" || keyword == "catch") && (nextKeyword == "catch" || nextKeyword == "finally" || StartsWithWord(lines[next].Trim(), "catch")))
    {
      return StatementEnd(lines, next);
    }
    return bodyEnd;
  }

  // A statement ends on the first line where its brackets are balanced and its code ends in ';'.
  private static int SimpleEnd(List<string> lines, int start)
  {
    int depth = 0;
    for (int i = start; i < lines.Count; i++)
    {
      if (lines[i] == "ignore")
      {
        continue;
      }
      string code = IncludeTracker.CodeOnly(lines[i]);
      foreach (char c in code)
      {
        if (c == '(' || c == '[' || c == '{')
        {
          depth++;
        }
        else if (c == ')' || c == ']' || c == '}')
        {
          depth--;
        }
      }
      if (depth <= 0 && code.TrimEnd().EndsWith(";"))
      {
        return i;
      }
      if (depth < 0)
      {
        return i - 1;
      }
    }
    return -1;
  }

  /// <summary>
  /// Comments out the header line and its whole body: the braced block, or the statement up to its
  /// ';' (an expression body, for example).
  /// </summary>
  public static void CommentOutBlock(ref string line, List<string> lines, int index)
  {
    int end;
    if (HasBody(line, lines, index, out int braceLine))
    {
      end = FindBlockEnd(lines, braceLine);
    }
    else if (IncludeTracker.CodeOnly(line).TrimEnd().EndsWith(";"))
    {
      end = index;
    }
    else
    {
      end = lines == null ? -1 : SimpleEnd(lines, index);
    }
    line = Comments.CommentOut(line);
    CommentOutRange(lines, index + 1, end);
  }

  /// <summary>
  /// Comments out the block or statement that follows the line at index.
  /// </summary>
  public static void CommentOutFollowing(List<string> lines, int index)
  {
    int next = NextCodeLine(lines, index + 1);
    if (next == -1)
    {
      return;
    }
    CommentOutRange(lines, next, StatementEnd(lines, next));
  }

  private static void CommentOutRange(List<string> lines, int first, int last)
  {
    if (lines == null)
    {
      return;
    }
    for (int i = first; i <= last && i < lines.Count; i++)
    {
      if (IsCodeLine(lines[i]))
      {
        lines[i] = Comments.CommentOut(lines[i]);
      }
    }
  }

  /// <summary>
  /// Adds to found every line from start on whose code contains text, up to the end of the block
  /// that holds line start, or to the end of the lines with toEnd.
  /// </summary>
  public static void FindLines(List<string> lines, string text, int start, bool ignoreCase, bool toEnd, List<string> found)
  {
    var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    int depth = 0;
    for (int i = Math.Max(start, 0); i < lines.Count; i++)
    {
      if (!IsCodeLine(lines[i]))
      {
        continue;
      }
      string code = IncludeTracker.CodeOnly(lines[i]);
      if (code.IndexOf(text, comparison) > -1)
      {
        found.Add(lines[i]);
      }
      depth += BraceBalance(lines[i]);
      if (depth < 0 && !toEnd)
      {
        return;
      }
    }
  }
}
