/*
 * Matches brackets within one string, counting only positions that StringUtil.CodeMask marks as
 * code. Round, square and curly brackets are matched by depth counting. Angle brackets are matched
 * only as type argument lists: an operator character or && between them makes the search return
 * -1. Inner, IsInside and CountGroups build on the same scans.
 */
using System;

internal static class Brackets
{
  /// <summary>
  /// Parallel strings: an opener's index gives its closer.
  /// </summary>
  private const string Opening = "([{<";
  private const string Closing = ")]}>";

  private static char OpenOf(BracketKind kind)
  {
    return kind == BracketKind.Round ? '(' : kind == BracketKind.Square ? '[' : '{';
  }

  /// <summary>
  /// Starts at the first code (, [ or { at or after openIndex, or at a &lt; exactly at openIndex.
  /// For example, in "f(a[1])" from 0 it returns 6.
  /// </summary>
  public static int FindClose(string text, int openIndex)
  {
    if (text == null || openIndex < 0 || openIndex >= text.Length)
    {
      return -1;
    }
    bool[] mask = StringUtil.CodeMask(text);
    int start = openIndex;
    while (start < text.Length && (!mask[start] || "([{".IndexOf(text[start]) == -1) && !(start == openIndex && text[start] == '<'))
    {
      start++;
    }
    if (start >= text.Length)
    {
      return -1;
    }
    char open = text[start];
    if (open == '<')
    {
      return FindCloseAngle(text, start);
    }
    return Match(text, mask, start, open, Closing[Opening.IndexOf(open)], 1);
  }

  public static int FindOpen(string text, int closeIndex)
  {
    if (text == null || closeIndex < 0 || closeIndex >= text.Length)
    {
      return -1;
    }
    char close = text[closeIndex];
    int kind = Closing.IndexOf(close);
    if (kind == -1)
    {
      return -1;
    }
    if (close == '>')
    {
      return FindOpenAngle(text, closeIndex);
    }
    return Match(text, StringUtil.CodeMask(text), closeIndex, close, Opening[kind], -1);
  }

  /// <summary>
  /// The starting character raises the depth to 1, and the match is where the depth returns to 0. A
  /// step of -1 scans backwards for FindOpen.
  /// </summary>
  private static int Match(string text, bool[] mask, int from, char open, char close, int step)
  {
    int depth = 0;
    for (int i = from; i >= 0 && i < text.Length; i += step)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == open)
      {
        depth++;
      }
      else if (text[i] == close && --depth == 0)
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Finds the first code [ at or after start and returns its match.
  /// </summary>
  public static int FindCloseSquare(string text, int start)
  {
    int open = StringUtil.IndexOfCode(text, '[', start);
    return open == -1 ? -1 : FindClose(text, open);
  }

  public static int FindCloseAngle(string text, int start)
  {
    if (text == null || start < 0)
    {
      return -1;
    }
    int open = text.IndexOf('<', start);
    return open == -1 ? -1 : ScanAngle(text, open, 1);
  }

  public static int FindOpenAngle(string text, int closeIndex)
  {
    if (text == null || closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != '>')
    {
      return -1;
    }
    int i = ScanAngle(text, closeIndex, -1);
    // The < counts only when StringUtil.CharBefore before it gives an identifier character or >,
    // as in List<int>.
    return i > 0 && (StringUtil.IsIdentifierChar(StringUtil.CharBefore(text, i - 1)) || StringUtil.CharBefore(text, i - 1) == '>') ? i : -1;
  }

  /// <summary>
  /// Parentheses are tracked so a tuple type such as &lt;(int, string)&gt; passes. A non-code
  /// position, an operator character, &amp;&amp; or an unmatched parenthesis gives -1, as in "a
  /// &lt; b &amp;&amp; c &gt; d".
  /// </summary>
  private static int ScanAngle(string text, int from, int step)
  {
    string pairs = step > 0 ? "<>()" : "><)(";
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    int parens = 0;
    for (int i = from; i >= 0 && i < text.Length; i += step)
    {
      char c = text[i];
      if (!mask[i] || !CanBeInTypeArguments(text, i))
      {
        return -1;
      }
      if (c == pairs[0])
      {
        depth++;
      }
      else if (c == pairs[1] && --depth == 0)
      {
        return i;
      }
      else if (c == pairs[2])
      {
        parens++;
      }
      else if (c == pairs[3] && --parens < 0)
      {
        return -1;
      }
    }
    return -1;
  }

  private static bool CanBeInTypeArguments(string text, int i)
  {
    char c = text[i];
    if (";{}=+-/%!|^".IndexOf(c) > -1)
    {
      return false;
    }
    if (c == '&' && ((i + 1 < text.Length && text[i + 1] == '&') || (i > 0 && text[i - 1] == '&')))
    {
      return false;
    }
    return true;
  }

  public static string Inner(string text, int openIndex)
  {
    return Inner(text, openIndex, FindClose(text, openIndex));
  }

  /// <summary>
  /// Returns the text strictly between the brackets, or "" for invalid or reversed indices.
  /// </summary>
  public static string Inner(string text, int openIndex, int closeIndex)
  {
    if (text == null || openIndex < 0 || closeIndex <= openIndex || closeIndex >= text.Length)
    {
      return "";
    }
    return text.Substring(openIndex + 1, closeIndex - openIndex - 1);
  }

  /// <summary>
  /// Counts openers minus closers before index, ignoring surplus closers, so in "f(a, b)" index 4
  /// is inside Round.
  /// </summary>
  public static bool IsInside(string text, int index, BracketKind kind)
  {
    char open = OpenOf(kind);
    char close = Closing[Opening.IndexOf(open)];
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = 0; i < Math.Min(index, text.Length); i++)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == open)
      {
        depth++;
      }
      else if (text[i] == close && depth > 0)
      {
        depth--;
      }
    }
    return depth > 0;
  }

  /// <summary>
  /// Counts outermost groups only: "(a)(b(c))" gives 2.
  /// </summary>
  public static int CountGroups(string text, BracketKind kind)
  {
    char open = OpenOf(kind);
    char close = Closing[Opening.IndexOf(open)];
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    int groups = 0;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == open && depth++ == 0)
      {
        groups++;
      }
      else if (text[i] == close && depth > 0)
      {
        depth--;
      }
    }
    return groups;
  }
}
