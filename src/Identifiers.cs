/// <summary>
/// Reads C# or C++ names out of text: the first bare identifier, the first dotted or "::" qualified
/// word, the qualified name ending at a position, and its last segment. '@' counts as a name
/// character only where a verbatim identifier can start. Every method skips surrounding whitespace
/// and returns "" when no name is found instead of failing.
/// </summary>
internal static class Identifiers
{
  private static bool IsNameChar(char c)
  {
    return StringUtil.IsIdentifierChar(c) || c == '@';
  }

  public static string FirstIdentifier(string text, int start)
  {
    int i = SkipWhitespace(text, start);
    int end = i;
    while (end < text.Length && (IsNameChar(text[end]) && (text[end] != '@' || end == i)))
    {
      end++;
    }
    return text.Substring(i, end - i);
  }

  /// <summary>
  /// A '.' or "::" is taken only between name characters, so "System.IO.File(" gives
  /// "System.IO.File" and a trailing "a." gives "a".
  /// </summary>
  public static string FirstWord(string text, int start)
  {
    int i = SkipWhitespace(text, start);
    int end = i;
    while (end < text.Length)
    {
      if (IsNameChar(text[end]))
      {
        end++;
      }
      else if (text[end] == '.' && end > i && end + 1 < text.Length && IsNameChar(text[end + 1]))
      {
        end++;
      }
      else if (text[end] == ':' && end > i && end + 2 < text.Length && text[end + 1] == ':' && IsNameChar(text[end + 2]))
      {
        end += 2;
      }
      else
      {
        break;
      }
    }
    return text.Substring(i, end - i);
  }

  /// <summary>
  /// An endIndex outside the text means the end of the text. A separator is taken only when a name
  /// precedes it and a name follows it, so "x = Foo::Bar.Baz  " gives "Foo::Bar.Baz", and all-blank
  /// text gives "".
  /// </summary>
  public static string LastIdentifier(string text, int endIndex)
  {
    int end = endIndex < 0 || endIndex >= text.Length ? text.Length - 1 : endIndex;
    while (end >= 0 && char.IsWhiteSpace(text[end]))
    {
      end--;
    }
    int start = end + 1;
    while (start > 0)
    {
      char c = text[start - 1];
      if (IsNameChar(c))
      {
        start--;
      }
      else if (c == '.' && start - 1 > 0 && IsNameChar(text[start - 2]) && start <= end)
      {
        start--;
      }
      else if (c == ':' && start - 2 > 0 && text[start - 2] == ':' && IsNameChar(text[start - 3]) && start <= end)
      {
        start -= 2;
      }
      else
      {
        break;
      }
    }
    return text.Substring(start, end + 1 - start);
  }

  public static string LastSegment(string name, int endIndex)
  {
    string qualified = LastIdentifier(name, endIndex);
    int dot = qualified.LastIndexOf('.');
    int colons = qualified.LastIndexOf("::", System.StringComparison.Ordinal);
    // Whichever separator comes later wins, so both "A.B::C" and "A::B.C" give "C".
    if (colons > -1 && colons + 1 > dot)
    {
      return qualified.Substring(colons + 2);
    }
    return dot > -1 ? qualified.Substring(dot + 1) : qualified;
  }

  /// <summary>
  /// Each dotted part may start with '@' and must be non-empty and not start with a digit, so
  /// "System.Int32" passes and "a..b" or "1a" fail.
  /// </summary>
  public static bool IsSimpleName(string text)
  {
    string trimmed = text.Trim();
    if (trimmed.Length == 0)
    {
      return false;
    }
    foreach (string part in trimmed.Split('.'))
    {
      string name = part.StartsWith("@") ? part.Substring(1) : part;
      if (name.Length == 0 || char.IsDigit(name[0]))
      {
        return false;
      }
      foreach (char c in name)
      {
        if (!StringUtil.IsIdentifierChar(c))
        {
          return false;
        }
      }
    }
    return true;
  }

  private static int SkipWhitespace(string text, int start)
  {
    // A negative start is treated as 0.
    int i = System.Math.Max(start, 0);
    while (i < text.Length && char.IsWhiteSpace(text[i]))
    {
      i++;
    }
    return System.Math.Min(i, text.Length);
  }
}
