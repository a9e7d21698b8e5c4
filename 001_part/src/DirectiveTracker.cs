using System.Collections.Generic;

/// <summary>
/// Follows the preprocessor lines of one file: the conditional groups (#if, #elif, #else) open at
/// the current line, and the directives seen since a method definition started. TemplateHelper
/// uses it to repeat the open conditions around text moved to the definitions file.
/// </summary>
internal sealed class DirectiveTracker
{
  // One entry for each open #if: the #if line followed by its #elif and #else lines so far.
  private readonly List<List<string>> openGroups = new List<List<string>>();
  private List<string> sinceMark;

  public int Depth
  {
    get
    {
      return openGroups.Count;
    }
  }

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

  /// <summary>
  /// The lines that reopen every conditional group open now, outermost first. Earlier branches are
  /// repeated empty, so that text written after them lands in the branch now active.
  /// </summary>
  public string OpenConditions()
  {
    var text = new System.Text.StringBuilder();
    foreach (var group in openGroups)
    {
      foreach (var directive in group)
      {
        text.Append("\r\n" + directive);
      }
    }
    return text.ToString();
  }

  /// <summary>
  /// The "#endif" lines that close every conditional group open now.
  /// </summary>
  public string CloseConditions()
  {
    var text = new System.Text.StringBuilder();
    for (int i = 0; i < openGroups.Count; i++)
    {
      text.Append("\r\n#endif");
    }
    return text.ToString();
  }

  /// <summary>
  /// Starts recording the directives that follow, for a method body written to the definitions.
  /// </summary>
  public void Mark()
  {
    sinceMark = new List<string>();
  }

  /// <summary>
  /// Whether directives are being recorded: a definition has started and its body has not ended.
  /// </summary>
  public bool Marked
  {
    get
    {
      return sinceMark != null;
    }
  }

  /// <summary>
  /// Returns every directive recorded since Mark and goes on recording from none.
  /// </summary>
  public string TakeRecorded()
  {
    if (sinceMark == null)
    {
      return "";
    }
    var text = new System.Text.StringBuilder();
    foreach (var directive in sinceMark)
    {
      text.Append("\r\n" + directive);
    }
    sinceMark.Clear();
    return text.ToString();
  }

  /// <summary>
  /// Returns the directives recorded since Mark that change the groups open outside the marked
  /// text, and stops recording. A group opened and closed inside the marked text is left out,
  /// together with every other directive, such as #region.
  /// </summary>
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
    var text = new System.Text.StringBuilder();
    foreach (var directive in kept)
    {
      text.Append("\r\n" + directive);
    }
    return text.ToString();
  }

  /// <summary>
  /// The directive name without '#', for example "if" for "#  if DEBUG".
  /// </summary>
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
