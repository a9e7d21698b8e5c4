using System.Collections.Generic;

// Follows the conditional groups open at the current line and the directives seen since a
// definition started, so that TemplateHelper can repeat them around text moved to the definitions.
internal sealed class DirectiveTracker
{
  // One entry for each open #if: the #if line followed by its #elif and #else lines so far.
  private readonly List<List<string>> openGroups = new List<List<string>>();
  private List<string> sinceMark;

  public void Add(string line)
  {
    string directive = line.Trim();
    if (sinceMark != null)
    {
      sinceMark.Add(directive);
    }
    switch (Keyword(directive))
    {
      case "if":
        openGroups.Add(new List<string> { directive });
        break;
      case "elif":
      case "else":
        if (openGroups.Count > 0)
        {
          openGroups[openGroups.Count - 1].Add(directive);
        }
        break;
      case "endif":
        if (openGroups.Count > 0)
        {
          openGroups.RemoveAt(openGroups.Count - 1);
        }
        break;
    }
  }

  // Earlier branches are repeated empty, so that text written after them lands in the active one.
  public string OpenConditions()
  {
    var all = new List<string>();
    foreach (var group in openGroups)
    {
      all.AddRange(group);
    }
    return Lines(all);
  }

  public string CloseConditions()
  {
    return string.Concat(System.Linq.Enumerable.Repeat("\r\n#endif", openGroups.Count));
  }

  public void Mark()
  {
    sinceMark = new List<string>();
  }

  public bool Marked
  {
    get
    {
      return sinceMark != null;
    }
  }

  // Every directive recorded since Mark; recording goes on from none.
  public string TakeRecorded()
  {
    if (sinceMark == null)
    {
      return "";
    }
    string text = Lines(sinceMark);
    sinceMark.Clear();
    return text;
  }

  // The directives recorded since Mark that change the groups open outside the marked text; a
  // group opened and closed inside it is left out, as are other directives such as #region.
  // Recording stops.
  public string TakeSinceMark()
  {
    if (sinceMark == null)
    {
      return "";
    }
    var kept = new List<string>();
    var innerStarts = new Stack<int>();
    foreach (var directive in sinceMark)
    {
      switch (Keyword(directive))
      {
        case "if":
          innerStarts.Push(kept.Count);
          kept.Add(directive);
          break;
        case "elif":
        case "else":
          kept.Add(directive);
          break;
        case "endif":
          if (innerStarts.Count > 0)
          {
            int start = innerStarts.Pop();
            kept.RemoveRange(start, kept.Count - start);
          }
          else
          {
            kept.Add(directive);
          }
          break;
      }
    }
    sinceMark = null;
    return Lines(kept);
  }

  private static string Lines(List<string> directives)
  {
    return directives.Count == 0 ? "" : "\r\n" + string.Join("\r\n", directives);
  }

  // The directive name without '#': "if" for "#  if DEBUG".
  internal static string Keyword(string directive)
  {
    string text = directive.Trim();
    if (!text.StartsWith("#"))
    {
      return "";
    }
    text = text.Substring(1).TrimStart();
    int end = 0;
    while (end < text.Length && char.IsLetter(text[end]))
    {
      end++;
    }
    return text.Substring(0, end);
  }
}
