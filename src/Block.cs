/*
 * Records one brace scope met during conversion: its BlockType, whether its opening brace was
 * seen, its indent and its extra text. ConvertSwitch checks whether any of the switch's own labels
 * is a string literal, and if so sets SuppressOutput. The later HandleCase and HandleDefault calls
 * then turn each section into an if, else if or else with its own braces. A section brace stays
 * open in caseOpen until the next label or Close writes "}", and wroteCondition decides whether
 * the next section starts with else.
 */
using System.Collections.Generic;
using System.Text;

internal sealed class Block
{
  /// <summary>
  /// Left side of every generated comparison: the switch expression, or the temp variable it was
  /// stored in.
  /// </summary>
  private string switchExpression = "";
  private bool caseOpen;
  /// <summary>
  /// Set once an if has been written, so every later section starts with else.
  /// </summary>
  private bool wroteCondition;

  public Block(BlockType type, string indent)
    : this(type, BlockState.WaitingForOpeningBrace, indent)
  {
  }

  public Block(BlockType type, string indent, string extraText)
    : this(type, BlockState.WaitingForOpeningBrace, indent)
  {
    ExtraText = extraText ?? "";
  }

  public Block(BlockType type, BlockState state, string indent)
  {
    Type = type;
    State = state;
    Indent = indent ?? "";
  }

  public BlockType Type { get; private set; }
  public BlockState State { get; private set; }
  public string Indent { get; private set; }
  public string ExtraText { get; private set; } = "";

  public bool SuppressOutput { get; private set; }

  public Block Clone
  {
    get
    {
      return (Block)MemberwiseClone();
    }
  }

  public void MarkOpened()
  {
    State = BlockState.WaitingForClosingBrace;
  }

  /// <summary>
  /// Any open section brace is closed first, then a using block appends its ExtraText on a new
  /// line. The trailing comment is consumed: it is attached to the closing line, or written alone
  /// at that line's indent when emitClose is false.
  /// </summary>
  public void Close(string line, bool emitClose, StringBuilder output, ref string trailingComment)
  {
    if (caseOpen)
    {
      output.Append("\r\n" + Indent + "}");
      caseOpen = false;
    }
    if (Type == BlockType.UsingBlock && ExtraText.Trim().Length > 0)
    {
      output.Append(ExtraText.StartsWith("\r\n") ? ExtraText : "\r\n" + ExtraText);
    }
    string comment = trailingComment.Length > 0 ? " " + Comments.LineCommentPrefix + trailingComment : "";
    trailingComment = "";
    if (emitClose)
    {
      output.Append((output.Length > 0 ? "\r\n" : "") + line + comment);
    }
    else if (comment.Length > 0)
    {
      output.Append((output.Length > 0 ? "\r\n" : "") + StringUtil.GetIndent(line) + comment.TrimStart());
    }
  }

  /// <summary>
  /// Switches with no string label are left as they are. An expression containing '(' is evaluated
  /// once into a temp declaration passed through MainPass.ConvertSnippet, so every test reuses the
  /// temp. Any other expression is compared directly, and the switch line is emptied.
  /// </summary>
  public void ConvertSwitch(ref string line, string switchExpression, List<string> lines, int index)
  {
    this.switchExpression = (switchExpression ?? "").Trim();
    if (!HasStringLabel(lines, index))
    {
      return;
    }
    SuppressOutput = true;
    string indent = StringUtil.GetIndent(line);
    if (this.switchExpression.IndexOf('(') > -1)
    {
      string tempName = Preprocessor.NewTempName;
      line = MainPass.ConvertSnippet(indent + "var " + tempName + " = " + this.switchExpression + ";", true, null, false);
      this.switchExpression = tempName;
    }
    else
    {
      line = "";
    }
  }

  /// <summary>
  /// Scans from the opening brace, which must be the next code line, to its match, or to the last
  /// line if unmatched. Labels count only at depth 1, so a nested switch's labels are ignored.
  /// Verbatim and interpolated strings also count.
  /// </summary>
  private static bool HasStringLabel(List<string> lines, int index)
  {
    if (lines == null)
    {
      return false;
    }
    int open = BlockScanner.NextCodeLine(lines, index + 1);
    if (open == -1 || !lines[open].Trim().StartsWith("{"))
    {
      return false;
    }
    int end = BlockScanner.FindBlockEnd(lines, open);
    if (end == -1)
    {
      end = lines.Count - 1;
    }
    int depth = 0;
    for (int i = open; i <= end; i++)
    {
      string text = lines[i].Trim();
      if (depth == 1 && ParseLabels(text, out List<string> values, out _, out _))
      {
        foreach (var value in values)
        {
          if (value.StartsWith("\"") || value.StartsWith("@\"") || value.StartsWith("$\""))
          {
            return true;
          }
        }
      }
      depth += BlockScanner.BraceBalance(lines[i]);
    }
    return false;
  }

  /// <summary>
  /// Acts only on switch blocks and on lines that start with labels. Code after the labels is moved
  /// to a new line one IndentUnit deeper and cut from the label line; in a converted switch its
  /// final break is dropped first.
  /// </summary>
  public void HandleCase(ref string line, MainPass state, List<string> lines, int index, ref bool openCaseBrace)
  {
    if (Type != BlockType.SwitchBlock)
    {
      return;
    }
    if (!ParseLabels(line.Trim(), out List<string> values, out bool hasDefault, out string rest))
    {
      return;
    }
    string code = rest;
    if (SuppressOutput)
    {
      code = WithoutBreak(rest);
    }
    if (caseOpen)
    {
      state.Output.Append("\r\n" + Indent + "}");
      caseOpen = false;
    }
    string lineIndent = StringUtil.GetIndent(line);
    if (rest.Length > 0)
    {
      if (code.Length > 0)
      {
        lines.Insert(index + 1, lineIndent + Preprocessor.IndentUnit + code);
      }
      string trimmedEnd = line.TrimEnd();
      if (trimmedEnd.EndsWith(rest))
      {
        line = trimmedEnd.Substring(0, trimmedEnd.Length - rest.Length).TrimEnd();
      }
    }
    if (!SuppressOutput)
    {
      // In an unconverted switch, a brace is opened only when the section declares a local, giving
      // that section its own scope.
      if (rest.Length == 0 && SectionNeedsBrace(lines, index))
      {
        openCaseBrace = true;
        caseOpen = true;
      }
      return;
    }
    // Runs only when the label line holds no code. Following label-only lines are merged into one
    // condition and replaced by "ignore". For example, case "a": / case "b": F(); becomes if (s ==
    // "a" || s == "b") with F(); below it.
    for (int next = BlockScanner.NextCodeLine(lines, index + 1); rest.Length == 0 && next > -1; next = BlockScanner.NextCodeLine(lines, next + 1))
    {
      if (!ParseLabels(lines[next].Trim(), out List<string> moreValues, out bool moreDefault, out string moreRest))
      {
        break;
      }
      values.AddRange(moreValues);
      hasDefault |= moreDefault;
      lines[next] = "ignore";
      if (moreRest.Length > 0)
      {
        if (WithoutBreak(moreRest).Length > 0)
        {
          lines.Insert(next + 1, lineIndent + Preprocessor.IndentUnit + WithoutBreak(moreRest));
        }
        break;
      }
    }
    // A default among the labels makes the section a plain else. If no condition was written yet,
    // the line is emptied and only openCaseBrace is set.
    if (hasDefault)
    {
      line = wroteCondition ? Indent + "else" : "";
    }
    else
    {
      var tests = new List<string>();
      foreach (var value in values)
      {
        tests.Add(switchExpression + " == " + value);
      }
      line = Indent + (wroteCondition ? "else " : "") + "if (" + string.Join(" || ", tests) + ")";
      wroteCondition = true;
    }
    openCaseBrace = true;
    caseOpen = true;
  }

  /// <summary>
  /// Drops only a final break: "F(); break;" becomes "F();" and "break;" becomes "".
  /// </summary>
  private static string WithoutBreak(string code)
  {
    string text = code.TrimEnd();
    if (text == "break;" || text.EndsWith(" break;") || text.EndsWith(";break;"))
    {
      text = text.Substring(0, text.Length - "break;".Length).TrimEnd();
    }
    return text;
  }

  /// <summary>
  /// Always closes an open section brace. Only in a converted switch is the default line rewritten,
  /// to else or to "" when it is the first section, and defaultHandled set.
  /// </summary>
  public void HandleDefault(ref string line, MainPass state, ref bool openCaseBrace, out bool defaultHandled)
  {
    defaultHandled = false;
    if (Type != BlockType.SwitchBlock)
    {
      return;
    }
    if (caseOpen)
    {
      state.Output.Append("\r\n" + Indent + "}");
      caseOpen = false;
    }
    if (SuppressOutput)
    {
      line = wroteCondition ? Indent + "else" : "";
      openCaseBrace = true;
      caseOpen = true;
      defaultHandled = true;
    }
  }

  /// <summary>
  /// True only when a local declaration appears at the section's top level before the next label.
  /// It is false for an empty section, a section starting with a brace, or one that runs into the
  /// switch's closing brace.
  /// </summary>
  private static bool SectionNeedsBrace(List<string> lines, int index)
  {
    if (lines == null)
    {
      return false;
    }
    int first = BlockScanner.NextCodeLine(lines, index + 1);
    if (first == -1 || lines[first].Trim().StartsWith("{") || ParseLabels(lines[first].Trim(), out _, out _, out _))
    {
      return false;
    }
    bool declares = false;
    int depth = 0;
    for (int i = first; i < lines.Count; i++)
    {
      string text = lines[i].Trim();
      if (text.Length == 0 || text == "ignore" || text.StartsWith("//") || text.StartsWith("#"))
      {
        continue;
      }
      if (depth == 0)
      {
        if (ParseLabels(text, out _, out _, out _))
        {
          return declares;
        }
        if (text.StartsWith("}"))
        {
          return false;
        }
        if (!declares && ExprUtil.IsLocalDeclaration(text, out _))
        {
          declares = true;
        }
      }
      depth += BlockScanner.BraceBalance(lines[i]);
      if (depth < 0)
      {
        return false;
      }
    }
    return false;
  }

  /// <summary>
  /// Consumes every case and default label at the start of text. For example, "case 1: case 2:
  /// F();" gives values 1 and 2 and rest "F();". A trailing line comment leaves rest empty, and
  /// false means no label was found.
  /// </summary>
  internal static bool ParseLabels(string text, out List<string> values, out bool hasDefault, out string rest)
  {
    values = new List<string>();
    hasDefault = false;
    rest = text;
    bool found = false;
    while (true)
    {
      if (rest.StartsWith("case ") || rest.StartsWith("case\t") || rest.StartsWith("case("))
      {
        int colon = LabelColon(rest, 4);
        if (colon == -1)
        {
          break;
        }
        values.Add(rest.Substring(4, colon - 4).Trim());
        rest = rest.Substring(colon + 1).Trim();
        found = true;
      }
      else if (rest.StartsWith("default") && rest.Substring(7).TrimStart().StartsWith(":"))
      {
        hasDefault = true;
        rest = rest.Substring(rest.IndexOf(':') + 1).Trim();
        found = true;
      }
      else
      {
        break;
      }
    }
    if (rest.StartsWith("//"))
    {
      rest = "";
    }
    return found;
  }

  /// <summary>
  /// Finds the colon that ends a label at bracket depth 0. It skips :: pairs and one colon for each
  /// earlier ?, so in case a ? b : c: the second colon is returned.
  /// </summary>
  private static int LabelColon(string text, int start)
  {
    string code = IncludeTracker.CodeOnly(text);
    int depth = 0;
    int questions = 0;
    for (int i = start; i < code.Length; i++)
    {
      char c = code[i];
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}')
      {
        depth--;
      }
      else if (c == '?' && depth == 0)
      {
        questions++;
      }
      else if (c == ':' && depth == 0)
      {
        if (i + 1 < code.Length && code[i + 1] == ':')
        {
          i++;
          continue;
        }
        if (questions > 0)
        {
          questions--;
          continue;
        }
        return i;
      }
    }
    return -1;
  }
}
