/*
 * Works on the program as a List<string> of lines, where blank lines, "ignore" lines, // comment
 * lines and # directives are not code. Statement and block ends are found by counting braces and
 * parentheses in the text from IncludeTracker.CodeOnly. An if/else, try/catch/finally or do/while
 * chain counts as one statement. NormalizeBraces inserts lines, so any index a caller holds past
 * the insertion point shifts down.
 */
using System;
using System.Collections.Generic;

internal static class BlockScanner
{
  /// <summary>
  /// These headers count only when ( follows the keyword, and their header ends at the matching ).
  /// Plain headers end on the keyword's own line.
  /// </summary>
  private static readonly string[] ParenHeaders = { "if", "for", "foreach", "while", "lock", "using", "fixed", "switch", "catch" };
  private static readonly string[] PlainHeaders = { "do", "else", "try", "finally", "checked", "unchecked", "unsafe" };

  private static bool IsCodeLine(string line)
  {
    string text = line.Trim();
    return text.Length > 0 && text != "ignore" && !text.StartsWith("//") && !text.StartsWith("#");
  }

  /// <summary>
  /// A negative start is treated as 0, and -1 means no code line remains.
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
  /// Net brace count of one line: "{ }" and "} else {" give 0, "}" gives -1.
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

  public static int FindBlockEnd(List<string> lines, int start)
  {
    return lines == null || start < 0 ? -1 : FindClose(lines, start, '{', '}', out _);
  }

  /// <summary>
  /// Closers before the first opener are ignored. after receives the code following the match on
  /// its line, so for "if (a) F();" with parentheses it is "F();".
  /// </summary>
  private static int FindClose(List<string> lines, int start, char open, char close, out string after)
  {
    after = "";
    int depth = 0;
    bool opened = false;
    for (int i = start; i < lines.Count; i++)
    {
      string code = IncludeTracker.CodeOnly(lines[i]);
      for (int j = 0; j < code.Length; j++)
      {
        if (code[j] == open)
        {
          depth++;
          opened = true;
        }
        else if (code[j] == close && opened && --depth == 0)
        {
          after = code.Substring(j + 1).Trim();
          return i;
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
  /// While parentheses stay unbalanced, following lines are read, so a multi-line parameter list is
  /// judged by its last line. A line ending in ; or =&gt; has no body. Otherwise the body opens on
  /// that line if it holds {, or on the next code line after any where clauses if that starts with
  /// {.
  /// </summary>
  public static bool HasBody(string line, List<string> lines, int index, out int braceLine)
  {
    braceLine = -1;
    string code = IncludeTracker.CodeOnly(line).Trim();
    int parens = TextUtil.CountOf(code, "(") - TextUtil.CountOf(code, ")");
    int last = index;
    while (parens > 0 && lines != null && last + 1 < lines.Count)
    {
      last++;
      string more = IncludeTracker.CodeOnly(lines[last]).Trim();
      parens += TextUtil.CountOf(more, "(") - TextUtil.CountOf(more, ")");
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
    int next = NextCodeLine(lines, last + 1);
    while (next > -1 && lines[next].Trim().StartsWith("where "))
    {
      next = NextCodeLine(lines, next + 1);
    }
    if (next > -1 && lines[next].Trim().StartsWith("{"))
    {
      braceLine = next;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Wraps a single-statement body on its own lines in brace lines, so if (x) / F(); becomes if (x)
  /// / { / F(); / }, and then continues along the if/else chain. Already braced bodies and
  /// unmatched headers are left alone.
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
    int split = after.Length > 0 ? NextCodeLine(lines, headerEnd + 1) : -1;
    if (split > -1 && IncludeTracker.CodeOnly(lines[split]).Trim() == after)
    {
      after = "";
    }
    if (after.Length > 0)
    {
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
      // "}" is inserted first so that body still points at the statement when "{" goes in; bodyEnd
      // then moves down past the two new lines.
      lines.Insert(bodyEnd + 1, indent + "}");
      lines.Insert(body, indent + "{");
      bodyEnd += 2;
    }
    // Recursing into the following else or else if gives the whole chain braces.
    if ((keyword == "if" || keyword == "else if") && bodyEnd > -1)
    {
      int next = NextCodeLine(lines, bodyEnd + 1);
      if (next > -1 && HeaderKeyword(lines[next]).StartsWith("else"))
      {
        NormalizeBraces(lines, next);
      }
    }
  }

  /// <summary>
  /// A leading await is skipped, a catch without parentheses still counts, and else followed by if
  /// is reported as "else if".
  /// </summary>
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

  /// <summary>
  /// Needs a word boundary after the word: "if(" matches if, "ifx" does not.
  /// </summary>
  private static bool StartsWithWord(string text, string word)
  {
    return text.StartsWith(word) && (text.Length == word.Length || !(char.IsLetterOrDigit(text[word.Length]) || text[word.Length] == '_'));
  }

  /// <summary>
  /// Returns the line where the header ends and puts the code after it on that line in after, so
  /// "else F();" gives "F();".
  /// </summary>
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
    return FindClose(lines, index, '(', ')', out after);
  }

  /// <summary>
  /// Returns the last line of the statement at start, following it through else branches, catch and
  /// finally clauses and a do loop's while. Returns -1 when any part is unmatched.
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
      // The body is on the next code line; a -1 from NextCodeLine makes the recursive call return
      // -1.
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

  /// <summary>
  /// Ends at the first line where the running LineClassifier.Depth total is at most 0 and the code
  /// ends with ;. If a line takes the total below 0, the line before it is returned instead.
  /// </summary>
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
      depth += LineClassifier.Depth(code);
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
  /// Comments out the line and what it governs: a braced body through its closing brace, nothing
  /// more for a line ending in ;, otherwise up to SimpleEnd. An end of -1 comments out only the
  /// line.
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

  public static void CommentOutFollowing(List<string> lines, int index)
  {
    int next = NextCodeLine(lines, index + 1);
    if (next == -1)
    {
      return;
    }
    CommentOutRange(lines, next, StatementEnd(lines, next));
  }

  /// <summary>
  /// Only code lines are changed, so blank lines, comments and "ignore" lines stay as they are.
  /// </summary>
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
  /// Adds each code line from start whose code contains text. Unless toEnd is set, it stops once
  /// the braces fall below the starting depth, at the end of the enclosing block.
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
