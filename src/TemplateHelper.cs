/*
 * Rewrites pieces of C# source lines while converting them to C++ text. Most helpers rebuild a
 * line or fragment in place through ref parameters. The bracket-aware scanners (SplitTopLevel,
 * DefaultEquals, and the paren match in StripDefaultArguments) read IncludeTracker.CodeOnly's form
 * of the text, so characters inside literals are ignored, but they slice the original text.
 * WriteConditional and FlushConditional share the DirectiveTracker's mark: the first header opens
 * the conditions and sets the mark, later alternative headers take only what was recorded since,
 * and the flush writes everything since the mark to the main output.
 */
using System.Collections.Generic;
using System.Text;

internal static class TemplateHelper
{
  public static string TemplatePrefix
  {
    get
    {
      var prefix = new StringBuilder();
      // Repeats the indent unit once per enclosing namespace level, so depth 2 gives two units and
      // depth 0 gives an empty string.
      for (int i = 0; i < ClassContext.Current.NamespaceDepth; i++)
      {
        prefix.Append(Preprocessor.IndentUnit);
      }
      return prefix.ToString();
    }
  }

  public static bool CollectAttribute(string line, string fileName, List<string> collected)
  {
    // A null file name becomes empty, which never contains "AssemblyInfo", so nothing is
    // collected.
    string name = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
    if (name.IndexOf("AssemblyInfo", System.StringComparison.OrdinalIgnoreCase) == -1)
    {
      return false;
    }
    // Spaces are removed only for the test, so "[ assembly : X ]" still matches, while the stored
    // text keeps its inner spacing and is only trimmed.
    string compact = line.Trim().Replace(" ", "");
    if (!compact.StartsWith("[assembly:") && !compact.StartsWith("[module:"))
    {
      return false;
    }
    collected.Add(line.Trim());
    return true;
  }

  public static void AppendCollected(List<string> collected, StringBuilder output)
  {
    if (collected == null || collected.Count == 0)
    {
      return;
    }
    // One note heads the whole block; a null or empty list adds neither the note nor any lines.
    Notes.AddTo(output, NoteKind.NoEquivalentToAttributes);
    foreach (var attribute in collected)
    {
      // Each attribute becomes its own "//" comment line, preceded by a CRLF.
      output.Append("\r\n//" + attribute);
    }
  }

  public static void BeginConditional(StringBuilder output, DirectiveTracker directives)
  {
    output.Append(directives.OpenConditions());
  }

  public static void EndConditional(StringBuilder output, DirectiveTracker directives)
  {
    output.Append(directives.CloseConditions());
  }

  public static void WriteConditional(ref string pendingDirectives, StringBuilder definitionOutput, DirectiveTracker directives)
  {
    pendingDirectives = "";
    // While marked, this header is an alternative ("#if X / header / #else / header"): only the
    // directives since the previous header are missing from the definitions.
    string open = directives.Marked ? directives.TakeRecorded() : directives.OpenConditions();
    // Leading line breaks are dropped so the directives start at the current position in the
    // definition output.
    definitionOutput.Append(open.TrimStart('\r', '\n'));
    // The mark is set only by the first header, so later headers keep reading from that same
    // point.
    if (!directives.Marked)
    {
      directives.Mark();
    }
  }

  public static void FlushConditional(ref string pendingDirectives, StringBuilder mainOutput, DirectiveTracker directives)
  {
    // The pending text and everything the tracker holds since the mark are written together, then
    // pending is cleared so it is not written twice.
    mainOutput.Append(pendingDirectives + directives.TakeSinceMark());
    pendingDirectives = "";
  }

  public static void CheckSpecialization(ref string line, out bool isSpecialization)
  {
    isSpecialization = false;
    // The first keyword found ends the method whether or not a '<' follows, so a line is never
    // rewritten for both "class " and "struct ".
    foreach (var keyword in new[] { "class ", "struct " })
    {
      int at = StringUtil.IndexOfWord(line, keyword, 0, true);
      if (at == -1)
      {
        continue;
      }
      // Reads the identifier after the keyword, then skips spaces to look for '<': "class Foo
      // <int>" becomes "class Foo<int>" with isSpecialization true.
      int nameStart = ExprUtil.SkipSpaces(line, at + keyword.Length);
      int nameEnd = nameStart;
      while (nameEnd < line.Length && StringUtil.IsIdentifierChar(line[nameEnd]))
      {
        nameEnd++;
      }
      int angle = ExprUtil.SkipSpaces(line, nameEnd);
      // An empty name, as in "class <T>", leaves the line unchanged.
      if (nameEnd > nameStart && angle < line.Length && line[angle] == '<')
      {
        line = line.Substring(0, nameEnd) + line.Substring(angle);
        isSpecialization = true;
      }
      return;
    }
  }

  public static bool IsIgnoredUsing(string line)
  {
    // Null counts as empty; a trailing semicolon and the spaces around it are removed before the
    // test.
    string text = (line ?? "").Trim().TrimEnd(';').Trim();
    if (!StringUtil.StartsWithToken(text, 0, "using", true, true))
    {
      return false;
    }
    text = text.Substring("using".Length).Trim();
    // "namespace " is stripped before "static ", each at most once, so "using static System.Math"
    // is tested as "System.Math".
    foreach (var word in new[] { "namespace ", "static " })
    {
      if (text.StartsWith(word))
      {
        text = text.Substring(word.Length).Trim();
      }
    }
    // For an alias such as "using X = System.Text" only the target after '=' is tested.
    int equals = text.IndexOf('=');
    if (equals > -1)
    {
      text = text.Substring(equals + 1).Trim();
    }
    // "global::System.IO" becomes "global.System.IO" and then "System.IO".
    text = text.Replace("::", ".");
    if (text.StartsWith("global."))
    {
      text = text.Substring("global.".Length);
    }
    // Only the exact root or a dotted child matches, so "SystemExtras" returns false.
    return text == "System" || text.StartsWith("System.") || text == "Microsoft" || text.StartsWith("Microsoft.");
  }

  public static void NormalizeArrayRank(ref string rank)
  {
    if (string.IsNullOrEmpty(rank))
    {
      return;
    }
    var result = new StringBuilder();
    int i = 0;
    while (i < rank.Length)
    {
      if (rank[i] != '[')
      {
        result.Append(rank[i]);
        i++;
        continue;
      }
      int depth = 0;
      int close = -1;
      // Finds the matching close bracket, counting '[' and '(' together, so commas inside a call
      // stay inside one dimension.
      for (int j = i; j < rank.Length; j++)
      {
        if (rank[j] == '[' || rank[j] == '(')
        {
          depth++;
        }
        else if (rank[j] == ']' || rank[j] == ')')
        {
          depth--;
          if (depth == 0)
          {
            close = j;
            break;
          }
        }
      }
      // With no matching close, the rest of the text is copied unchanged and the scan stops.
      if (close == -1)
      {
        result.Append(rank.Substring(i));
        break;
      }
      // Each top-level dimension becomes its own bracket pair: "[a, f(1,2)]" becomes
      // "[a][f(1,2)]".
      foreach (var dimension in SplitTopLevel(rank.Substring(i + 1, close - i - 1), ','))
      {
        result.Append("[" + dimension.Trim() + "]");
      }
      i = close + 1;
    }
    rank = result.ToString();
  }

  public static string NormalizeTypeArguments(string typeArguments)
  {
    if (string.IsNullOrEmpty(typeArguments))
    {
      // Null gives "", and empty stays empty.
      return typeArguments ?? "";
    }
    var result = new StringBuilder();
    string text = typeArguments.Trim();
    for (int i = 0; i < text.Length; i++)
    {
      char c = text[i];
      // A whitespace run collapses to nothing or to one space: " Dictionary < string ,  int >"
      // becomes "Dictionary<string, int>".
      if (char.IsWhiteSpace(c))
      {
        int next = i + 1;
        while (next < text.Length && char.IsWhiteSpace(text[next]))
        {
          next++;
        }
        // A space is kept only between two words, as in "unsigned int".
        if (result.Length > 0 && next < text.Length && StringUtil.IsIdentifierChar(result[result.Length - 1]) && StringUtil.IsIdentifierChar(text[next]))
        {
          result.Append(' ');
        }
        i = next - 1;
        continue;
      }
      result.Append(c);
      // Every comma is followed by exactly one space, and the whitespace after it in the input is
      // consumed.
      if (c == ',')
      {
        result.Append(' ');
        while (i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
        {
          i++;
        }
      }
    }
    return result.ToString();
  }

  public static void StripDefaultArguments(ref string line, int parenIndex)
  {
    // parenIndex must point at '(' inside the line; otherwise the line stays unchanged.
    if (parenIndex < 0 || parenIndex >= line.Length || line[parenIndex] != '(')
    {
      return;
    }
    // Parentheses inside literals do not count, and the indices found in the code-only form are
    // applied to the line itself.
    string code = IncludeTracker.CodeOnly(line);
    int depth = 0;
    int close = -1;
    for (int i = parenIndex; i < code.Length; i++)
    {
      if (code[i] == '(')
      {
        depth++;
      }
      else if (code[i] == ')' && --depth == 0)
      {
        close = i;
        break;
      }
    }
    if (close == -1)
    {
      return;
    }
    string inner = line.Substring(parenIndex + 1, close - parenIndex - 1);
    var parameters = SplitTopLevel(inner, ',');
    bool changed = false;
    // Example: "(int a = 1, string b)" becomes "(int a, string b)".
    for (int p = 0; p < parameters.Count; p++)
    {
      int equals = DefaultEquals(parameters[p]);
      if (equals > -1)
      {
        parameters[p] = parameters[p].Substring(0, equals).TrimEnd();
        changed = true;
      }
      // Every parameter is trimmed, but the line is rebuilt only if a default was removed, so a
      // line without defaults keeps its original spacing.
      parameters[p] = parameters[p].Trim();
    }
    if (changed)
    {
      // The parameters are rejoined with ", ", and the text from the closing ')' onward is kept as
      // it was.
      line = line.Substring(0, parenIndex + 1) + string.Join(", ", parameters) + line.Substring(close);
    }
  }

  // The '=' of a default value: at top level, outside literals, and not part of another operator.
  private static int DefaultEquals(string parameter)
  {
    string code = IncludeTracker.CodeOnly(parameter);
    int depth = 0;
    for (int i = 0; i < code.Length; i++)
    {
      char c = code[i];
      // '<' and '>' count as brackets, so an '=' inside generic arguments is never taken as a
      // default.
      if (c == '(' || c == '[' || c == '{' || c == '<')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}' || c == '>')
      {
        depth--;
      }
      else if (c == '=' && depth == 0)
      {
        char before = i > 0 ? code[i - 1] : ' ';
        char after = i + 1 < code.Length ? code[i + 1] : ' ';
        // The neighbours rule out "==", "=>", "<=", ">=" and "!=": for "int x = a >= b" the first
        // '=' is returned.
        if (after != '=' && after != '>' && before != '=' && before != '!' && before != '<' && before != '>')
        {
          return i;
        }
      }
    }
    return -1;
  }

  // Splits at separators outside brackets and literals.
  private static List<string> SplitTopLevel(string text, char separator)
  {
    var parts = new List<string>();
    string code = IncludeTracker.CodeOnly(text);
    // Padding with spaces keeps every index valid, and a space never matches a bracket or the
    // separator.
    if (code.Length < text.Length)
    {
      code = code.PadRight(text.Length);
    }
    int depth = 0;
    int start = 0;
    for (int i = 0; i < text.Length; i++)
    {
      char c = code[i];
      if (c == '(' || c == '[' || c == '{' || c == '<')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}' || c == '>')
      {
        depth--;
      }
      else if (c == separator && depth == 0)
      {
        // Slices come from the original text, so literal contents survive intact.
        parts.Add(text.Substring(start, i - start));
        start = i + 1;
      }
    }
    // The last part is always added: empty text gives one empty part, and n separators give n+1
    // parts.
    parts.Add(text.Substring(start));
    return parts;
  }
}
