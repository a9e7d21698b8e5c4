/*
 * Prefixes uses of the current class's nested type names in one line with a given scope, so a bare
 * Inner becomes Outer::Inner. Apply walks the line once, copies characters outside the code mask
 * unchanged and tests each identifier it meets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class LocalTypeQualifier
{
  public static void Apply(ref string line, string localTypePrefix)
  {
    IReadOnlyList<string> nestedTypes = ClassContext.Current.NestedTypes;
    if (string.IsNullOrEmpty(localTypePrefix) || nestedTypes.Count == 0)
    {
      return;
    }
    // A prefix of "Outer" becomes "Outer::"; one already ending in "::" or "." is used as is.
    string prefix = localTypePrefix.EndsWith("::") || localTypePrefix.EndsWith(".") ? localTypePrefix : localTypePrefix + "::";
    bool[] mask = StringUtil.CodeMask(line);
    var result = new StringBuilder();
    int i = 0;
    while (i < line.Length)
    {
      if (!mask[i] || !(char.IsLetter(line[i]) || line[i] == '_'))
      {
        result.Append(line[i]);
        i++;
        continue;
      }
      int start = i;
      while (i < line.Length && StringUtil.IsIdentifierChar(line[i]))
      {
        i++;
      }
      string word = line.Substring(start, i - start);
      // Names after '.', ':', '@' or "->" are already qualified or verbatim, so they are left
      // alone.
      bool qualified = start > 0 && (line[start - 1] == '.' || line[start - 1] == ':' || line[start - 1] == '@' || line[start - 1] == '>' && start > 1 && line[start - 2] == '-');
      // "Inner(" without "new" calls a method of that name.
      bool isCall = StringUtil.CharAfter(line, i) == '(' && StringUtil.LastIndexOfWord(line.Substring(0, start).TrimEnd(), Keywords.New, start, true) != line.Substring(0, start).TrimEnd().Length - Keywords.New.Length;
      if (!qualified && !isCall && nestedTypes.Contains(word))
      {
        result.Append(prefix);
      }
      result.Append(word);
    }
    line = result.ToString();
  }
}
