/*
 * Static helpers that recognise statement shapes within one line of C# text. They cover control
 * headers (if, else if, for, while and a do-while's closing line), declarations split into type
 * and name, and C-style casts with their operand. StringUtil supplies token tests, Brackets the
 * matching of brackets and Identifiers the names. Nothing looks across lines, so a header and an
 * embedded statement are split only when both sit on the same line. SplitEmbeddedStatement
 * rewrites its ref argument; TryParseCast takes its line by reference but leaves it unchanged.
 */
using System;

internal static class StatementParser
{
  /// <summary>
  /// Headers that may carry one embedded statement; "else" and "do" are not among them.
  /// </summary>
  private static readonly string[] ControlKeywords = { "if", "while", "for", "foreach", "lock", "using", "fixed" };

  /// <summary>
  /// When the line is a keyword, a parenthesised header and then a statement, the statement is
  /// wrapped in braces and returned. Example: "  if (x) y = 1;" becomes "  if (x) { y = 1; }" with
  /// embedded "y = 1;". In every other case the line is unchanged and embedded is "".
  /// </summary>
  public static void SplitEmbeddedStatement(ref string line, out string embedded)
  {
    embedded = "";
    string trimmed = line.Trim();
    foreach (string keyword in ControlKeywords)
    {
      if (!StringUtil.StartsWithToken(trimmed, 0, keyword, true, true))
      {
        continue;
      }
      int openParen = trimmed.IndexOf('(');
      // The first '(' must follow the keyword with nothing but spaces between.
      if (openParen == -1 || trimmed.Substring(keyword.Length, openParen - keyword.Length).Trim().Length > 0)
      {
        return;
      }
      int closeParen = Brackets.FindClose(trimmed, openParen);
      // A header that ends the line has its body on later lines.
      if (closeParen == -1 || closeParen == trimmed.Length - 1)
      {
        return;
      }
      string rest = trimmed.Substring(closeParen + 1).Trim();
      // An empty statement, a brace block or a trailing comment is left as it is.
      if (rest.Length == 0 || rest == ";" || rest.StartsWith("{") || rest.StartsWith("//"))
      {
        return;
      }
      embedded = rest;
      line = StringUtil.GetIndent(line) + trimmed.Substring(0, closeParen + 1) + " { " + rest + " }";
      // Only the first keyword that matches is tried.
      return;
    }
  }

  public static bool IsIf(string line)
  {
    return StartsWithKeywordParen(line.Trim(), "if");
  }

  public static bool IsElseIf(string line)
  {
    string trimmed = line.Trim();
    if (!StringUtil.StartsWithToken(trimmed, 0, "else", true, true))
    {
      return false;
    }
    return StartsWithKeywordParen(trimmed.Substring("else".Length).TrimStart(), "if");
  }

  public static bool IsFor(string line)
  {
    return StartsWithKeywordParen(line.Trim(), "for");
  }

  /// <summary>
  /// A leading '}' is dropped so that "} while (x);" is recognised. After the condition, a lone ';'
  /// marks a do-while end and anything else a while header. An unmatched '(' leaves rest empty, so
  /// the line counts as a header.
  /// </summary>
  public static bool IsWhile(string line, out bool isWhileHeader, out bool isDoWhileEnd)
  {
    isWhileHeader = false;
    isDoWhileEnd = false;
    string trimmed = line.Trim();
    if (trimmed.StartsWith("}"))
    {
      trimmed = trimmed.Substring(1).TrimStart();
    }
    if (!StartsWithKeywordParen(trimmed, "while"))
    {
      return false;
    }
    int openParen = trimmed.IndexOf('(');
    int closeParen = Brackets.FindClose(trimmed, openParen);
    string rest = closeParen == -1 ? "" : trimmed.Substring(closeParen + 1).Trim();
    isDoWhileEnd = rest == ";";
    isWhileHeader = !isDoWhileEnd;
    return true;
  }

  /// <summary>
  /// Splits at the first '=' found in code and takes the last identifier as the name and the text
  /// before it as the type. Example: "List&lt;int&gt; items = new()" gives "items" and
  /// "List&lt;int&gt;". Both stay "" when there is no target or no identifier.
  /// </summary>
  public static void ParseDeclaration(string part, out string variableName, out string declaredType)
  {
    variableName = "";
    declaredType = "";
    string text = part.Trim();
    int equalsIndex = StringUtil.IndexOfCode(text, '=', 0);
    string target = (equalsIndex > -1 ? text.Substring(0, equalsIndex) : text).Trim();
    if (target.Length == 0)
    {
      return;
    }
    variableName = Identifiers.LastIdentifier(target, -1);
    if (variableName.Length == 0)
    {
      return;
    }
    int nameIndex = target.LastIndexOf(variableName, StringComparison.Ordinal);
    declaredType = target.Substring(0, nameIndex).Trim();
  }

  /// <summary>
  /// Accepts "(T)operand" at parenIndex when the inner text looks like a type, no name or closing
  /// bracket precedes the '(' (return, await, case and in excepted), and an operand follows.
  /// operandStart receives the index of the ')'. operand holds everything from after it to the
  /// operand's end, spaces included. Example: "return (int)x.Count;" gives castType "int" and
  /// operand "x.Count".
  /// </summary>
  public static bool TryParseCast(ref string line, int parenIndex, out int operandStart, out string castType, out string operand)
  {
    operandStart = -1;
    castType = "";
    operand = "";
    int closeParen = Brackets.FindClose(line, parenIndex);
    // Nothing after the ')' means there is no operand.
    if (closeParen == -1 || closeParen + 1 >= line.Length)
    {
      return false;
    }
    string inner = line.Substring(parenIndex + 1, closeParen - parenIndex - 1).Trim();
    if (!LooksLikeType(inner))
    {
      return false;
    }
    // A name before '(' makes it a call or a keyword statement, not a cast.
    int before = parenIndex - 1;
    while (before >= 0 && line[before] == ' ')
    {
      before--;
    }
    if (before >= 0 && (StringUtil.IsIdentifierChar(line[before]) || line[before] == ')' || line[before] == ']' || line[before] == '>'))
    {
      string previousWord = Identifiers.LastIdentifier(line, before);
      if (previousWord != Keywords.Return && previousWord != "await" && previousWord != "case" && previousWord != "in")
      {
        return false;
      }
    }
    int start = ExprUtil.SkipSpaces(line, closeParen + 1);
    if (start >= line.Length)
    {
      return false;
    }
    char first = line[start];
    bool isBuiltIn = DeclarationConverter.IsBuiltInValueType(inner) || inner == "object" || inner == "string";
    // "(a) - b" is a subtraction unless the parenthesised name is a built-in type.
    if (first == '-' || first == '+')
    {
      if (!isBuiltIn)
      {
        return false;
      }
    }
    else if (!(StringUtil.IsIdentifierChar(first) || first == '@' || first == '(' || first == '"' || first == '\'' || first == '!' || first == '~'))
    {
      return false;
    }
    int end = ScanOperand(line, start);
    if (end <= start)
    {
      return false;
    }
    castType = inner;
    operandStart = closeParen;
    operand = line.Substring(closeParen + 1, end - closeParen - 1);
    return true;
  }

  /// <summary>
  /// The keyword must be a whole word followed by '(': "iffy(" fails the word test and "if x" fails
  /// the paren test.
  /// </summary>
  private static bool StartsWithKeywordParen(string trimmed, string keyword)
  {
    if (!StringUtil.StartsWithToken(trimmed, 0, keyword, true, true))
    {
      return false;
    }
    return trimmed.Substring(keyword.Length).TrimStart().StartsWith("(");
  }

  /// <summary>
  /// Accepts names, dotted and "::" names, '?', '*', array brackets, and generics whose commas and
  /// spaces sit inside angle brackets. "List&lt;int, string&gt;" passes. "(a, b)" fails because its
  /// comma is outside angles, and unbalanced angles also fail.
  /// </summary>
  private static bool LooksLikeType(string text)
  {
    if (text.Length == 0 || !(char.IsLetter(text[0]) || text[0] == '_'))
    {
      return false;
    }
    int depth = 0;
    foreach (char c in text)
    {
      if (c == '<')
      {
        depth++;
      }
      else if (c == '>')
      {
        depth--;
      }
      else if (!(StringUtil.IsIdentifierChar(c) || c == '.' || c == '?' || c == '[' || c == ']' || c == '*' || c == ':' || (depth > 0 && (c == ',' || c == ' '))))
      {
        return false;
      }
    }
    return depth == 0 && text != Keywords.This && text != Keywords.Base && text != "null" && text != "true" && text != "false";
  }

  /// <summary>
  /// Returns the index just past the operand: leading unary signs, then a literal, a parenthesised
  /// group or a dotted name, then any run of calls, indexers and ".name" or "-&gt;name" accesses.
  /// Example: from 'x' in "x.Items[0].Name + 1" it stops at the space before '+'. It returns start
  /// when no operand is found.
  /// </summary>
  private static int ScanOperand(string line, int start)
  {
    int i = start;
    while (i < line.Length && (line[i] == '-' || line[i] == '+' || line[i] == '!' || line[i] == '~'))
    {
      i++;
    }
    if (i >= line.Length)
    {
      return start;
    }
    if (line[i] == '"' || line[i] == '\'')
    {
      char quote = line[i];
      i++;
      while (i < line.Length && line[i] != quote)
      {
        // A backslash skips the character after it.
        i += line[i] == '\\' ? 2 : 1;
      }
      i++;
    }
    else if (line[i] == '(')
    {
      int close = Brackets.FindClose(line, i);
      if (close == -1)
      {
        return start;
      }
      i = close + 1;
    }
    else
    {
      while (i < line.Length && (StringUtil.IsIdentifierChar(line[i]) || line[i] == '@' || line[i] == '.'))
      {
        i++;
      }
    }
    while (i < line.Length)
    {
      if (line[i] == '(' || line[i] == '[')
      {
        int close = Brackets.FindClose(line, i);
        if (close == -1)
        {
          break;
        }
        i = close + 1;
      }
      else if (line[i] == '.' && i + 1 < line.Length && (char.IsLetter(line[i + 1]) || line[i + 1] == '_') || line[i] == '-' && i + 2 < line.Length && line[i + 1] == '>' && (char.IsLetter(line[i + 2]) || line[i + 2] == '_'))
      {
        i += line[i] == '.' ? 1 : 2;
        while (i < line.Length && StringUtil.IsIdentifierChar(line[i]))
        {
          i++;
        }
      }
      else
      {
        break;
      }
    }
    // Clamped because an unclosed literal or a trailing escape can step past the end.
    return Math.Min(i, line.Length);
  }
}
