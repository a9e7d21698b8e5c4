/*
 * Text helpers for line-based source conversion. Their core is CodeMask, which flags each
 * character that is code rather than comment or literal text. IndexOfCode, IndexOfWord,
 * LastIndexOfWord, IndexOfOperator, SplitTopLevel and IsStringLiteral all consult it, so matches
 * inside strings and comments are ignored. Token tests compare ordinally and check identifier
 * boundaries. Every masked search rebuilds the mask over the whole text, so each call costs time
 * in proportion to the text length.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class StringUtil
{
  public static string CurrentIndent { get; set; } = "";

  /// <summary>
  /// Returns the leading spaces and tabs only, and "" for null or empty text.
  /// </summary>
  public static string GetIndent(string line)
  {
    if (string.IsNullOrEmpty(line))
    {
      return "";
    }
    int length = 0;
    while (length < line.Length && (line[length] == ' ' || line[length] == '\t'))
    {
      length++;
    }
    return line.Substring(0, length);
  }

  /// <summary>
  /// Turns "\r\n" into "\n" before splitting; a lone '\r' stays in its line. Empty text gives one
  /// empty line.
  /// </summary>
  public static string[] SplitLines(string text)
  {
    if (string.IsNullOrEmpty(text))
    {
      return new[] { "" };
    }
    return text.Replace("\r\n", "\n").Split('\n');
  }

  /// <summary>
  /// Uses char.IsLetterOrDigit, so Unicode letters and digits count, but '@' and '$' don't.
  /// </summary>
  public static bool IsIdentifierChar(char c)
  {
    return char.IsLetterOrDigit(c) || c == '_';
  }

  /// <summary>
  /// Example: for a = "x" // c, only the characters of "a = " are true. Quotes, literal prefixes
  /// and comment text are false, while expressions inside interpolation holes are true.
  /// </summary>
  public static bool[] CodeMask(string text)
  {
    var mask = new bool[text.Length];
    ScanCode(text, 0, mask, false);
    return mask;
  }

  /// <summary>
  /// Marks code from i and returns where it stopped. With inHole set, it counts nested braces and
  /// returns at the '}' that closes the hole, leaving that brace unmarked.
  /// </summary>
  private static int ScanCode(string text, int i, bool[] mask, bool inHole)
  {
    int depth = 0;
    while (i < text.Length)
    {
      char c = text[i];
      if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
      {
        while (i < text.Length && text[i] != '\n')
        {
          i++;
        }
        continue;
      }
      if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
      {
        int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
        // An unclosed block comment runs to the end of the text.
        i = end == -1 ? text.Length : end + 2;
        continue;
      }
      if (c == '"' || c == '\'')
      {
        i = ScanLiteral(text, i, mask);
        continue;
      }
      if (inHole && c == '{')
      {
        depth++;
      }
      else if (inHole && c == '}' && depth-- == 0)
      {
        return i;
      }
      mask[i] = true;
      i++;
    }
    return i;
  }

  /// <summary>
  /// Walks back over @, $, L, u and U prefix characters that don't follow an identifier character.
  /// It unmarks them, since ScanCode marked them first, and notes whether the literal is verbatim
  /// or interpolated. It then scans to the closing quote and returns the index after it, or
  /// text.Length when there is none.
  /// </summary>
  private static int ScanLiteral(string text, int i, bool[] mask)
  {
    char quote = text[i];
    int start = i;
    bool verbatim = false;
    bool interpolated = false;
    while (start > 0 && "@$LuU".IndexOf(text[start - 1]) > -1 && (start == 1 || !IsIdentifierChar(text[start - 2])))
    {
      verbatim |= text[start - 1] == '@';
      interpolated |= text[start - 1] == '$';
      start--;
      mask[start] = false;
    }
    int j = i + 1;
    while (j < text.Length)
    {
      char c = text[j];
      if (!verbatim && c == '\\')
      {
        // An escape skips two characters, in interpolated strings too.
        j += 2;
        continue;
      }
      if (interpolated && quote == '"' && (c == '{' || c == '}'))
      {
        // "{{" and "}}" are literal braces; a single '{' opens a hole scanned as code.
        if (j + 1 < text.Length && text[j + 1] == c)
        {
          j += 2;
          continue;
        }
        if (c == '{')
        {
          j = ScanCode(text, j + 1, mask, true);
        }
        j++;
        continue;
      }
      if (c == quote)
      {
        // In a verbatim string a doubled quote is text, not the end.
        if (verbatim && j + 1 < text.Length && text[j + 1] == quote)
        {
          j += 2;
          continue;
        }
        break;
      }
      j++;
    }
    return Math.Min(j + 1, text.Length);
  }

  /// <summary>
  /// The first non-whitespace character at or after index, or '\0' when there is none; a negative
  /// index starts at 0.
  /// </summary>
  public static char CharAfter(string text, int index)
  {
    for (int i = Math.Max(index, 0); i < text.Length; i++)
    {
      if (!char.IsWhiteSpace(text[i]))
      {
        return text[i];
      }
    }
    return '\0';
  }

  /// <summary>
  /// The nearest non-whitespace character at or before index, or '\0' when there is none.
  /// </summary>
  public static char CharBefore(string text, int index)
  {
    for (int i = Math.Min(index, text.Length - 1); i >= 0; i--)
    {
      if (!char.IsWhiteSpace(text[i]))
      {
        return text[i];
      }
    }
    return '\0';
  }

  /// <summary>
  /// Empty text returns true.
  /// </summary>
  public static bool ContainsOnly(string text, string allowed)
  {
    foreach (char c in text)
    {
      if (allowed.IndexOf(c) == -1)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// False when value would run past either end of the text.
  /// </summary>
  private static bool MatchAt(string text, int index, string value, bool caseSensitive)
  {
    if (index < 0 || index + value.Length > text.Length)
    {
      return false;
    }
    return string.Compare(text, index, value, 0, value.Length, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) == 0;
  }

  /// <summary>
  /// Boundaries are checked only at ends of value that are identifier characters, so "==" matches
  /// next to anything. A preceding '@' counts as part of the word.
  /// </summary>
  private static bool IsWholeWordAt(string text, int index, string value)
  {
    if (value.Length == 0)
    {
      return false;
    }
    if (IsIdentifierChar(value[0]) && index > 0 && (IsIdentifierChar(text[index - 1]) || text[index - 1] == '@'))
    {
      return false;
    }
    int end = index + value.Length;
    if (IsIdentifierChar(value[value.Length - 1]) && end < text.Length && IsIdentifierChar(text[end]))
    {
      return false;
    }
    return true;
  }

  /// <summary>
  /// May stop at -1 or text.Length; callers check the index.
  /// </summary>
  private static int Skip(string text, int i, bool skipWhitespace, int step)
  {
    while (skipWhitespace && i >= 0 && i < text.Length && char.IsWhiteSpace(text[i]))
    {
      i += step;
    }
    return i;
  }

  /// <summary>
  /// Example: "if(x)" starts with the token "if" and "ifx" does not.
  /// </summary>
  public static bool StartsWithToken(string text, int index, string token, bool skipWhitespace, bool caseSensitive)
  {
    if (text == null || index < 0)
    {
      return false;
    }
    int i = Skip(text, index, skipWhitespace, 1);
    return MatchAt(text, i, token, caseSensitive) && IsWholeWordAt(text, i, token);
  }

  public static bool StartsWithToken(string text, int index, char token, bool skipWhitespace)
  {
    if (text == null || index < 0)
    {
      return false;
    }
    int i = Skip(text, index, skipWhitespace, 1);
    return i < text.Length && text[i] == token;
  }

  /// <summary>
  /// endIndex is the last character of the token after skipping back over whitespace. The token
  /// must end there and be a whole word.
  /// </summary>
  public static bool EndsWithToken(string text, int endIndex, string token, bool skipWhitespace, bool caseSensitive)
  {
    if (text == null || endIndex < 0 || endIndex >= text.Length)
    {
      return false;
    }
    int i = Skip(text, endIndex, skipWhitespace, -1);
    int start = i - token.Length + 1;
    return MatchAt(text, start, token, caseSensitive) && IsWholeWordAt(text, start, token);
  }

  public static bool EndsWithToken(string text, int endIndex, char token, bool skipWhitespace)
  {
    if (text == null || endIndex < 0 || endIndex >= text.Length)
    {
      return false;
    }
    int i = Skip(text, endIndex, skipWhitespace, -1);
    return i >= 0 && text[i] == token;
  }

  public static int IndexOfCode(string text, string value, int start, bool caseSensitive)
  {
    return IndexOfMatch(text, value, start, caseSensitive, false);
  }

  public static int IndexOfCode(string text, char value, int start)
  {
    return IndexOfMatch(text, value.ToString(), start, true, false);
  }

  public static int IndexOfWord(string text, string word, int start, bool caseSensitive)
  {
    return IndexOfMatch(text, word, start, caseSensitive, true);
  }

  /// <summary>
  /// start is the latest start position tried. The word's first character must be code.
  /// </summary>
  public static int LastIndexOfWord(string text, string word, int start, bool caseSensitive)
  {
    if (text == null || string.IsNullOrEmpty(word) || start < 0)
    {
      return -1;
    }
    bool[] mask = CodeMask(text);
    for (int i = Math.Min(start, text.Length - word.Length); i >= 0; i--)
    {
      if (mask[i] && MatchAt(text, i, word, caseSensitive) && IsWholeWordAt(text, i, word))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Only the match's first character is checked against the mask. A value longer than the
  /// remaining text gives -1.
  /// </summary>
  private static int IndexOfMatch(string text, string value, int start, bool caseSensitive, bool wholeWord)
  {
    if (text == null || string.IsNullOrEmpty(value) || start > text.Length - value.Length)
    {
      return -1;
    }
    bool[] mask = CodeMask(text);
    for (int i = Math.Max(start, 0); i <= text.Length - value.Length; i++)
    {
      if (mask[i] && MatchAt(text, i, value, caseSensitive) && (!wholeWord || IsWholeWordAt(text, i, value)))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Skips matches that belong to a longer operator. Example: "=" in "a == b" is rejected at index
  /// 2 because '=' follows, and at 3 because '=' precedes, so the result is -1. In "a += b", "+" is
  /// rejected because '=' follows.
  /// </summary>
  public static int IndexOfOperator(string text, string op, int start, bool caseSensitive)
  {
    int index = Math.Max(start, 0);
    while ((index = IndexOfCode(text, op, index, caseSensitive)) > -1)
    {
      int end = index + op.Length;
      bool longerBefore = index > 0 && text[index - 1] == op[0];
      bool longerAfter = end < text.Length && (text[end] == op[op.Length - 1] || (text[end] == '=' && op[op.Length - 1] != '='));
      if (!longerBefore && !longerAfter)
      {
        return index;
      }
      index = end;
    }
    return -1;
  }

  /// <summary>
  /// True only when the trimmed text is one literal. Only @, $, L, u, U or 8 may precede the first
  /// quote, the text must end with a quote and contain no code, and the literal's own closing quote
  /// must be the last character. Example: "\"a\" + \"b\"" fails because " + " is code.
  /// </summary>
  public static bool IsStringLiteral(string text)
  {
    string trimmed = text.Trim();
    int quote = trimmed.IndexOf('"');
    if (quote == -1 || trimmed.Length < quote + 2 || trimmed[trimmed.Length - 1] != '"')
    {
      return false;
    }
    for (int i = 0; i < quote; i++)
    {
      if ("@$LuU8".IndexOf(trimmed[i]) == -1)
      {
        return false;
      }
    }
    bool[] mask = CodeMask(trimmed);
    for (int i = 0; i < trimmed.Length; i++)
    {
      if (mask[i])
      {
        return false;
      }
    }
    string body = trimmed.Substring(quote);
    // Treated as verbatim only when '@' appears in the prefix.
    int closing = FindLiteralEnd(body, trimmed.Substring(0, quote).IndexOf('@') > -1);
    return closing == body.Length - 1;
  }

  /// <summary>
  /// Starts at 1, past the opening quote, and returns the index of the closing quote or -1.
  /// </summary>
  private static int FindLiteralEnd(string literal, bool verbatim)
  {
    for (int j = 1; j < literal.Length; j++)
    {
      if (!verbatim && literal[j] == '\\')
      {
        j++;
        continue;
      }
      if (literal[j] == '"')
      {
        if (verbatim && j + 1 < literal.Length && literal[j + 1] == '"')
        {
          j++;
          continue;
        }
        return j;
      }
    }
    return -1;
  }

  /// <summary>
  /// Matches anywhere, inside literals and comments too. ReplaceWord replaces only whole words in
  /// code.
  /// </summary>
  public static string ReplaceText(string text, string oldText, string newText, bool replaceAll, bool caseSensitive)
  {
    return Replace(text, oldText, newText, replaceAll, position => text.IndexOf(oldText, position, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
  }

  public static string ReplaceWord(string text, string oldWord, string newWord, bool replaceAll, bool caseSensitive)
  {
    return Replace(text, oldWord, newWord, replaceAll, position => IndexOfWord(text, oldWord, position, caseSensitive));
  }

  /// <summary>
  /// Each search starts after the previous replacement, so replacements never overlap and newText
  /// is never searched again. Null or empty text or oldText returns text unchanged.
  /// </summary>
  internal static string Replace(string text, string oldText, string newText, bool replaceAll, Func<int, int> find)
  {
    if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldText))
    {
      return text;
    }
    var result = new StringBuilder();
    int position = 0;
    int index;
    while ((index = find(position)) > -1)
    {
      result.Append(text, position, index - position).Append(newText);
      position = index + oldText.Length;
      if (!replaceAll)
      {
        break;
      }
    }
    result.Append(text, position, text.Length - position);
    return result.ToString();
  }

  /// <summary>
  /// Splits on separators outside brackets, generic angles, literals and comments. Example: "a,
  /// F(b, c), Dictionary&lt;int, string&gt; d" split on ',' gives three untrimmed parts. Null gives
  /// no parts, and "" gives one empty part unless removeEmpty is set.
  /// </summary>
  public static string[] SplitTopLevel(string text, char separator, bool removeEmpty)
  {
    var parts = new List<string>();
    if (text == null)
    {
      return parts.ToArray();
    }
    bool[] mask = CodeMask(text);
    int depth = 0;
    int partStart = 0;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      char c = text[i];
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if ((c == ')' || c == ']' || c == '}') && depth > 0)
      {
        depth--;
      }
      else if (c == '<' && separator != '<')
      {
        // An angle is skipped to its match only when FindCloseAngle finds one, so the comparison
        // in "a < b, c" still splits.
        int close = Brackets.FindCloseAngle(text, i);
        if (close > -1)
        {
          i = close;
        }
      }
      else if (c == separator && depth == 0)
      {
        parts.Add(text.Substring(partStart, i - partStart));
        partStart = i + 1;
      }
    }
    parts.Add(text.Substring(partStart));
    if (removeEmpty)
    {
      parts.RemoveAll(p => p.Trim().Length == 0);
    }
    return parts.ToArray();
  }
}
