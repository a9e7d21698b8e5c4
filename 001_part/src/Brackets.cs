using System;

internal static class Brackets
{
  private const string Opening = "([{<";
  private const string Closing = ")]}>";

  private static char OpenOf(BracketKind kind)
  {
    return kind == BracketKind.Round ? '(' : kind == BracketKind.Square ? '[' : '{';
  }

  /// <summary>
  /// The index of the bracket that closes the one at openIndex, or -1. When openIndex is not on an
  /// opening bracket, the first opening bracket in code after it is used. Brackets inside literals
  /// and comments do not count.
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
    char close = Closing[Opening.IndexOf(open)];
    int depth = 0;
    for (int i = start; i < text.Length; i++)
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
  /// The index of the bracket that opens the one closed at closeIndex, or -1.
  /// </summary>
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
    char open = Opening[kind];
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = closeIndex; i >= 0; i--)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == close)
      {
        depth++;
      }
      else if (text[i] == open && --depth == 0)
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// The ']' that closes the first '[' in code at or after start, or -1.
  /// </summary>
  public static int FindCloseSquare(string text, int start)
  {
    int open = StringUtil.IndexOfCode(text, '[', start);
    return open == -1 ? -1 : FindClose(text, open);
  }

  /// <summary>
  /// The '>' that closes the generic argument list opened by the '<' at start (or the first '<'
  /// after start), or -1 when the text there is not a type argument list but a comparison.
  /// </summary>
  public static int FindCloseAngle(string text, int start)
  {
    if (text == null || start < 0)
    {
      return -1;
    }
    int open = text.IndexOf('<', start);
    if (open == -1)
    {
      return -1;
    }
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    int parens = 0;
    for (int i = open; i < text.Length; i++)
    {
      char c = text[i];
      if (!mask[i] || !CanBeInTypeArguments(text, i))
      {
        return -1;
      }
      if (c == '<')
      {
        depth++;
      }
      else if (c == '>' && --depth == 0)
      {
        return i;
      }
      else if (c == '(')
      {
        parens++;
      }
      else if (c == ')' && --parens < 0)
      {
        return -1;
      }
    }
    return -1;
  }

  /// <summary>
  /// The '<' that opens the generic argument list closed by the '>' at closeIndex, or -1.
  /// </summary>
  public static int FindOpenAngle(string text, int closeIndex)
  {
    if (text == null || closeIndex < 0 || closeIndex >= text.Length || text[closeIndex] != '>')
    {
      return -1;
    }
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    int parens = 0;
    for (int i = closeIndex; i >= 0; i--)
    {
      char c = text[i];
      if (!mask[i] || !CanBeInTypeArguments(text, i))
      {
        return -1;
      }
      if (c == '>')
      {
        depth++;
      }
      else if (c == '<' && --depth == 0)
      {
        // A type argument list follows a type name.
        return i > 0 && (StringUtil.IsIdentifierChar(StringUtil.CharBefore(text, i - 1)) || StringUtil.CharBefore(text, i - 1) == '>') ? i : -1;
      }
      else if (c == ')')
      {
        parens++;
      }
      else if (c == '(' && --parens < 0)
      {
        return -1;
      }
    }
    return -1;
  }

  // Operators that cannot appear inside a type argument list mark a comparison or shift instead.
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
  /// The text between the brackets at openIndex and closeIndex, or "" when either is missing.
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
  /// True when index lies inside a pair of brackets of the kind, counting only brackets in code.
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
  /// The number of top-level bracket groups of the kind, such as 2 for "[n][m]".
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
