/*
 * Small null-tolerant string helpers with ordinal comparison. The prefix and suffix tests ignore
 * surrounding whitespace, the searches return -1 instead of throwing on out-of-range input, and
 * the remaining helpers count occurrences, replace clamped ranges, match word-bounded suffixes and
 * build indentation from Preprocessor.IndentUnit.
 */
using System;

internal static class TextUtil
{
  public static bool StartsWithCode(string text, string prefix)
  {
    // Leading whitespace is ignored and null gives false.
    return text != null && text.TrimStart().StartsWith(prefix, StringComparison.Ordinal);
  }

  public static bool StartsWithChar(string text, char c)
  {
    return StartsWithCode(text, c.ToString());
  }

  public static bool EndsWithChar(string text, char c)
  {
    return EndsWithText(text, c.ToString());
  }

  public static bool EndsWithText(string text, string suffix)
  {
    return text != null && text.TrimEnd().EndsWith(suffix, StringComparison.Ordinal);
  }

  public static int IndexOfText(string text, string value)
  {
    return IndexOfText(text, value, 0);
  }

  public static int IndexOfText(string text, string value, int start)
  {
    // A start past the end gives -1, and a negative start is clamped to 0.
    if (text == null || string.IsNullOrEmpty(value) || start > text.Length)
    {
      return -1;
    }
    return text.IndexOf(value, Math.Max(start, 0), StringComparison.Ordinal);
  }

  public static int LastIndexOfBefore(string text, string value, int index)
  {
    if (text == null || string.IsNullOrEmpty(value) || index <= 0)
    {
      return -1;
    }
    // The backward search begins just before index, which is clamped to the text length.
    return text.LastIndexOf(value, Math.Min(index, text.Length) - 1, StringComparison.Ordinal);
  }

  public static string RemoveWhitespace(string text)
  {
    if (text == null)
    {
      return "";
    }
    var result = new System.Text.StringBuilder(text.Length);
    foreach (char c in text)
    {
      if (!char.IsWhiteSpace(c))
      {
        result.Append(c);
      }
    }
    return result.ToString();
  }

  public static string ReplaceAt(string text, int index, int length, string replacement)
  {
    if (index < 0 || index > text.Length)
    {
      return text;
    }
    // The length is clamped to what remains: ReplaceAt("abcdef", 4, 10, "X") gives "abcdX"; an
    // index outside 0..Length returns the text unchanged.
    length = Math.Max(0, Math.Min(length, text.Length - index));
    return text.Substring(0, index) + replacement + text.Substring(index + length);
  }

  public static string ReplaceAt(string text, int index, int length, char replacement)
  {
    return ReplaceAt(text, index, length, replacement.ToString());
  }

  public static int CountOf(string text, string value)
  {
    int count = 0;
    // Matches do not overlap, so "aaa" holds "aa" once; null text gives 0.
    for (int index = (text ?? "").IndexOf(value, StringComparison.Ordinal); index > -1; index = text.IndexOf(value, index + value.Length, StringComparison.Ordinal))
    {
      count++;
    }
    return count;
  }

  public static bool MatchesEndingAt(string text, int endIndex, string suffix, bool ignoreCase, bool wholeWord)
  {
    // endIndex is the last character of the suffix: for "myInt" at 4 with "Int", start is 2, and
    // wholeWord fails because 'y' precedes it.
    int start = endIndex - suffix.Length + 1;
    if (start < 0 || endIndex >= text.Length || string.Compare(text, start, suffix, 0, suffix.Length, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) != 0)
    {
      return false;
    }
    return !wholeWord || start == 0 || !(char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_');
  }

  public static string Indentation(int levels)
  {
    // Inserts levels copies of the unit, so 0 gives "".
    return new System.Text.StringBuilder().Insert(0, Preprocessor.IndentUnit, levels).ToString();
  }
}
