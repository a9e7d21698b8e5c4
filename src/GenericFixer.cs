/*
 * Tidies C++ type argument lists one line at a time. JoinSplitGenerics pulls a list that was
 * broken across lines back onto its first line and marks the consumed lines "ignore".
 * NormalizeGenerics respaces every list that sits right after a name into the form "Name<A,
 * B<C>>". Both methods rely on the StringUtil code mask, so angle brackets inside literals are not
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class GenericFixer
{
  public static void JoinSplitGenerics(ref string line, List<string> lines, int index)
  {
    if (lines == null || !HasOpenTypeArguments(line))
    {
      return;
    }
    string joined = line.TrimEnd();
    for (int next = index + 1; next < lines.Count && next <= index + 5; next++)
    {
      string part = lines[next].Trim();
      if (part.Length == 0 || part == "ignore" || part.StartsWith("//") || part.StartsWith("#"))
      {
        return;
      }
      // No space is added after a trailing '<', so "Map<" followed by "int>" joins as "Map<int>".
      joined = joined + (joined.EndsWith("<") ? "" : " ") + part;
      if (!HasOpenTypeArguments(joined))
      {
        line = joined;
        for (int i = index + 1; i <= next; i++)
        {
          lines[i] = "ignore";
        }
        return;
      }
    }
  }

  public static void NormalizeGenerics(ref string line)
  {
    if (line.IndexOf('<') == -1)
    {
      return;
    }
    bool[] mask = StringUtil.CodeMask(line);
    var result = new StringBuilder(line);
    // Lists are scanned from right to left, so inner lists are rewritten first. For example, "List
    // <Pair<int ,string> >" becomes "List <Pair<int, string> >" and then "List<Pair<int,
    // string>>".
    for (int open = line.Length - 1; open > 0; open--)
    {
      if (line[open] != '<' || !mask[open])
      {
        continue;
      }
      int nameEnd = open - 1;
      while (nameEnd >= 0 && line[nameEnd] == ' ')
      {
        nameEnd--;
      }
      if (nameEnd < 0 || !StringUtil.IsIdentifierChar(line[nameEnd]))
      {
        continue;
      }
      int close = Brackets.FindCloseAngle(line, open);
      if (close == -1 || !IsTypeArgumentText(line.Substring(open + 1, close - open - 1)))
      {
        continue;
      }
      var arguments = new List<string>();
      foreach (string argument in GenericArgs.Split(line.Substring(open, close - open + 1)))
      {
        arguments.Add(argument.Trim());
      }
      string inner = string.Join(", ", arguments);
      // Collapses nested closings inside an argument, such as "A<B<C> >", down to "A<B<C>>".
      while (inner.Contains("> >"))
      {
        inner = inner.Replace("> >", ">>");
      }
      result.Remove(nameEnd + 1, close - nameEnd);
      result.Insert(nameEnd + 1, "<" + inner + ">");
      // Earlier (outer) lists are handled from the rebuilt text on the next pass.
      line = result.ToString();
      // The rewrite can change the length of the line, so the mask is rebuilt and open is clamped
      // to the new length. Positions before nameEnd are unchanged.
      mask = StringUtil.CodeMask(line);
      open = Math.Min(open, line.Length);
    }
    line = result.ToString();
  }

  private static bool HasOpenTypeArguments(string line)
  {
    string text = line.TrimEnd();
    if (!text.EndsWith(",") && !text.EndsWith("<"))
    {
      return false;
    }
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    int firstOpen = -1;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == '<' && i > 0 && StringUtil.IsIdentifierChar(text[i - 1]))
      {
        if (depth == 0)
        {
          firstOpen = i;
        }
        depth++;
      }
      else if (text[i] == '>' && depth > 0)
      {
        depth--;
      }
    }
    // firstOpen is the most recent list opened at depth zero. For example, "Dictionary<string," is
    // open because "string," looks like type arguments, but "a < b," is not, since the '<' follows
    // a space.
    return depth > 0 && IsTypeArgumentText(text.Substring(firstOpen + 1));
  }

  /// <summary>
  /// Accepts only identifier characters plus the punctuation found in type names, so any operator
  /// or literal text rules out a list.
  /// </summary>
  private static bool IsTypeArgumentText(string text)
  {
    foreach (char c in text)
    {
      if (!StringUtil.IsIdentifierChar(c) && " \t,.<>[]?:*&()".IndexOf(c) == -1)
      {
        return false;
      }
    }
    return true;
  }
}
