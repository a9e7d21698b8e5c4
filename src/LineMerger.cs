/*
 * Reshapes source lines before each line is converted. It joins a statement written over several
 * physical lines, and it spreads a member written on one line (an expression body, an accessor
 * with a body, or an inline braced block) into separate lines inserted into the shared list.
 * Joined lines are overwritten with the marker "ignore". New lines go in after insertIndex, which
 * moves forward as lines are added. Prepare sets lineConsumed when it replaces the whole line, and
 * TryAppend reports that flag once and clears it.
 */
using System.Collections.Generic;
using System.Text;

internal static class LineMerger
{
  private static readonly string[] AccessorWords = { "get", "set", "init", "add", "remove" };
  /// <summary>
  /// A line ending with one of these continues on the next. "++" and "--" are excluded explicitly
  /// because they end with "+" and "-".
  /// </summary>
  private static readonly string[] TrailingOperators = { "&&", "||", "??", "+", "-", "*", "/", "%", "=", ",", "(", "?", "&", "|", "^" };
  /// <summary>
  /// A next line starting with one of these belongs to the previous one, as in a fluent
  /// ".Where(...)" chain.
  /// </summary>
  private static readonly string[] LeadingOperators = { "?.", "&&", "||", "??", ".", "?", "+", "*", "/", "%", "==", "!=", "<=", ">=", "&", "|", "^" };
  /// <summary>
  /// Upper limit on how many following lines one call may append.
  /// </summary>
  private const int MaxJoinedLines = 40;
  /// <summary>
  /// Static, so the flag is shared by every caller between a Prepare call and the following
  /// TryAppend.
  /// </summary>
  private static bool lineConsumed;

  /// <summary>
  /// Continuations are joined first so that the later checks see the whole statement. An accessor
  /// with a body is spread in any context, but the other rewrites happen only outside method
  /// bodies. Event, delegate and record lines are left as they are.
  /// </summary>
  public static void Prepare(ref string line, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    lineConsumed = false;
    string text = line.Trim();
    if (text.Length == 0 || text.StartsWith("#") || text.StartsWith("//"))
    {
      return;
    }
    JoinContinuations(ref line, lines, index, state);
    text = line.Trim();
    string indent = StringUtil.GetIndent(line);
    if (IsAccessorWithBody(text, out string accessorHeader, out string accessorBody))
    {
      var spread = new List<string> { indent + accessorHeader };
      // Only a get accessor gets a return statement. set, init, add and remove bodies are treated
      // as returning nothing.
      spread.AddRange(SpreadBody(accessorBody, indent, !accessorHeader.EndsWith(Keywords.Get)));
      Insert(lines, ref insertIndex, spread);
      line = "";
      lineConsumed = true;
      return;
    }
    if (state.InMethodBody)
    {
      return;
    }
    bool isTypeHeader = IsTypeOrEventHeader(text, out bool isEventOrDelegate);
    if (isEventOrDelegate)
    {
      return;
    }
    FindTopLevel(text, out int equalsIndex, out int arrowIndex, out int braceIndex);
    // "int Count => items.Count;" has no parameter list and becomes "int Count", "{", "get", "{",
    // "return items.Count;", "}", "}". "void Log(string s) => Write(s);" keeps its header and gets
    // a block holding "Write(s);".
    if (!isTypeHeader && arrowIndex > -1 && (equalsIndex == -1 || arrowIndex < equalsIndex) && (braceIndex == -1 || arrowIndex < braceIndex))
    {
      string header = text.Substring(0, arrowIndex).TrimEnd();
      string expression = text.Substring(arrowIndex + 2).Trim();
      var spread = new List<string>();
      if (LineClassifier.GetParameterStart(header) == -1)
      {
        spread.Add(indent + "{");
        spread.Add(indent + Preprocessor.IndentUnit + Keywords.Get);
        spread.AddRange(SpreadBody("=> " + expression, indent + Preprocessor.IndentUnit, false));
        spread.Add(indent + "}");
      }
      else
      {
        spread.AddRange(SpreadBody("=> " + expression, indent, ReturnsNothing(header)));
      }
      line = indent + header;
      Insert(lines, ref insertIndex, spread);
      return;
    }
    // "void Reset() { count = 0; }" becomes the header followed by "{", "count = 0;", "}". This
    // happens only when nothing but an optional ';' follows the closing brace and the braces do
    // not hold auto-property accessors. Requiring braceIndex > 0 leaves lines that start with '{'
    // alone.
    if (braceIndex > 0 && (equalsIndex == -1 || equalsIndex > braceIndex) && !IsAutoPropertyAccessors(text.Substring(braceIndex)))
    {
      int braceEnd = Brackets.FindClose(text, braceIndex);
      if (braceEnd == -1)
      {
        return;
      }
      string after = text.Substring(braceEnd + 1).Trim();
      if (after.Length > 0 && after != ";")
      {
        return;
      }
      line = indent + text.Substring(0, braceIndex).TrimEnd();
      Insert(lines, ref insertIndex, SplitBraces(text.Substring(braceIndex, braceEnd - braceIndex + 1), indent));
    }
  }

  public static bool TryAppend(ref string line, MainPass state, bool splitDefinitions)
  {
    // True only once after Prepare has emptied the line, because the flag is cleared whatever the
    // result.
    bool consumed = lineConsumed && line.Trim().Length == 0;
    lineConsumed = false;
    return consumed;
  }

  /// <summary>
  /// Appends following code lines while ShouldJoin says the text is unfinished. It stops at the end
  /// of the list, at a line already marked "ignore", and before directives or attributes. The
  /// appended line's trailing comment is dropped. For example "var q = items" and ".Where(x =&gt; x
  /// &gt; 0)" join without a space into "var q = items.Where(x =&gt; x &gt; 0)".
  /// </summary>
  private static void JoinContinuations(ref string line, List<string> lines, int index, MainPass state)
  {
    if (lines == null || index < 0)
    {
      return;
    }
    for (int joined = 0; joined < MaxJoinedLines; joined++)
    {
      string text = line.TrimEnd();
      int next = ExprUtil.NextCodeLine(lines, index + 1);
      if (next == -1 || lines[next] == "ignore")
      {
        return;
      }
      string nextText = lines[next].Trim();
      if (nextText.StartsWith("#") || nextText.StartsWith("["))
      {
        return;
      }
      if (!ShouldJoin(text, nextText, state))
      {
        return;
      }
      string nextLine = lines[next];
      Comments.ExtractTrailingComment(ref nextLine, out _);
      nextText = nextLine.Trim();
      bool tight = text.EndsWith("(") || text.EndsWith("[") || nextText.StartsWith(")") || nextText.StartsWith(".") || nextText.StartsWith("?.");
      line = text + (tight ? "" : " ") + nextText;
      // Every line from index + 1 through the appended one is marked, so lines skipped between
      // them are consumed as well.
      for (int i = index + 1; i <= next; i++)
      {
        lines[i] = "ignore";
      }
    }
  }

  /// <summary>
  /// Never joins after a finished statement, a brace, a case or default label, or a trailing
  /// "=&gt;". It also never joins before a brace or a comment. It does join while parentheses are
  /// open, before a base list ':' or a where clause outside method bodies, and around the listed
  /// operators.
  /// </summary>
  private static bool ShouldJoin(string text, string nextText, MainPass state)
  {
    string trimmed = text.Trim();
    if (trimmed.Length == 0 || trimmed.EndsWith(";") || trimmed.EndsWith("{") || trimmed.EndsWith("}") || nextText.StartsWith("{") || nextText.StartsWith("}") || nextText.StartsWith("//"))
    {
      return false;
    }
    if (StringUtil.StartsWithToken(trimmed, 0, Keywords.Case, true, true) || StringUtil.StartsWithToken(trimmed, 0, Keywords.Default, true, true) || trimmed.EndsWith("=>"))
    {
      return false;
    }
    if (OpenParentheses(trimmed) > 0)
    {
      return true;
    }
    if (!state.InMethodBody && (nextText.StartsWith(":") && !nextText.StartsWith("::") || StringUtil.StartsWithToken(nextText, 0, "where", true, true)))
    {
      return true;
    }
    foreach (string op in TrailingOperators)
    {
      if (trimmed.EndsWith(op) && !trimmed.EndsWith("++") && !trimmed.EndsWith("--"))
      {
        return true;
      }
    }
    foreach (string op in LeadingOperators)
    {
      if (nextText.StartsWith(op) && !nextText.StartsWith("++") && !nextText.StartsWith("//") && !nextText.StartsWith("..."))
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Finds the first '{', the first "=&gt;" and the first assignment '=' that are outside
  /// parentheses and brackets, looking only at characters the code mask marks as code. ==, !=,
  /// &lt;= and &gt;= are not taken as assignments.
  /// </summary>
  private static void FindTopLevel(string text, out int equalsIndex, out int arrowIndex, out int braceIndex)
  {
    equalsIndex = -1;
    arrowIndex = -1;
    braceIndex = -1;
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      char c = text[i];
      if (c == '(' || c == '[')
      {
        depth++;
      }
      else if (c == ')' || c == ']')
      {
        depth--;
      }
      else if (depth == 0 && c == '{' && braceIndex == -1)
      {
        braceIndex = i;
      }
      else if (depth == 0 && c == '=')
      {
        bool isArrow = i + 1 < text.Length && text[i + 1] == '>';
        bool isComparison = i + 1 < text.Length && text[i + 1] == '=' || i > 0 && "=!<>".IndexOf(text[i - 1]) > -1;
        if (isArrow && arrowIndex == -1)
        {
          arrowIndex = i;
        }
        else if (!isArrow && !isComparison && equalsIndex == -1)
        {
          equalsIndex = i;
        }
        // Steps over the second character of "=>" or "==" so it is not examined again.
        if (isArrow || text[i + 1 < text.Length ? i + 1 : i] == '=')
        {
          i++;
        }
      }
    }
  }

  /// <summary>
  /// The number of unmatched '(' among code characters. A positive value means the statement
  /// carries on to the next line.
  /// </summary>
  private static int OpenParentheses(string text)
  {
    int depth = 0;
    bool[] mask = StringUtil.CodeMask(text);
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      if (text[i] == '(')
      {
        depth++;
      }
      else if (text[i] == ')')
      {
        depth--;
      }
    }
    return depth;
  }

  /// <summary>
  /// "private set { field = value; }" gives header "private set" and body "{ field = value; }". A
  /// block form counts only when its closing brace is the last character, ignoring a trailing ';'.
  /// "init" in the header becomes set.
  /// </summary>
  private static bool IsAccessorWithBody(string text, out string header, out string body)
  {
    header = "";
    body = "";
    List<string> modifiers = LineClassifier.GetModifiers(text, out int rest);
    string word = Identifiers.FirstIdentifier(text, rest);
    if (System.Array.IndexOf(AccessorWords, word) == -1)
    {
      return false;
    }
    string after = text.Substring(rest + word.Length).TrimStart();
    if (!(after.StartsWith("=>") || after.StartsWith("{")))
    {
      return false;
    }
    if (after.StartsWith("{") && Brackets.FindClose(after, 0) != after.TrimEnd(';').Length - 1)
    {
      return false;
    }
    header = text.Substring(0, rest + word.Length).Replace("init", Keywords.Set);
    body = after;
    return true;
  }

  private static List<string> SpreadBody(string body, string indent, bool returnsNothing)
  {
    string text = body.Trim();
    if (text.StartsWith("=>"))
    {
      string expression = text.Substring(2).Trim().TrimEnd(';').TrimEnd();
      // A throw expression is kept as a statement because it cannot follow return.
      string statement = returnsNothing || StringUtil.StartsWithToken(expression, 0, "throw", true, true) ? expression + ";" : Keywords.Return + " " + expression + ";";
      return new List<string> { indent + "{", indent + Preprocessor.IndentUnit + statement, indent + "}" };
    }
    return SplitBraces(text.TrimEnd(';').TrimEnd(), indent);
  }

  /// <summary>
  /// Puts each '{' and '}' on its own line and ends a statement at each ';', indenting by depth.
  /// Characters inside parentheses or brackets, such as the semicolons in a for header, stay
  /// together. "{ if (a) { b(); } }" becomes "{", "if (a)", "{", "b();", "}", "}" at depths 0, 1,
  /// 1, 2, 1 and 0.
  /// </summary>
  private static List<string> SplitBraces(string block, string indent)
  {
    var result = new List<string>();
    var current = new StringBuilder();
    bool[] mask = StringUtil.CodeMask(block);
    int depth = 0;
    int parens = 0;
    void Flush(int level)
    {
      string statement = current.ToString().Trim();
      if (statement.Length > 0)
      {
        result.Add(indent + TextUtil.Indentation(level) + statement);
      }
      current.Clear();
    }
    for (int i = 0; i < block.Length; i++)
    {
      char c = block[i];
      if (!mask[i])
      {
        current.Append(c);
        continue;
      }
      if (c == '(' || c == '[')
      {
        parens++;
      }
      else if (c == ')' || c == ']')
      {
        parens--;
      }
      if (parens > 0)
      {
        current.Append(c);
      }
      else if (c == '{')
      {
        Flush(depth);
        result.Add(indent + TextUtil.Indentation(depth) + "{");
        depth++;
      }
      else if (c == '}')
      {
        Flush(depth);
        depth--;
        result.Add(indent + TextUtil.Indentation(depth) + "}");
      }
      else if (c == ';')
      {
        current.Append(c);
        Flush(depth);
      }
      else
      {
        current.Append(c);
      }
    }
    Flush(depth);
    return result;
  }

  /// <summary>
  /// Keeps the order of newLines and leaves insertIndex on the last inserted line, so a later call
  /// adds its lines after these.
  /// </summary>
  private static void Insert(List<string> lines, ref int insertIndex, List<string> newLines)
  {
    foreach (string newLine in newLines)
    {
      insertIndex++;
      lines.Insert(insertIndex, newLine);
    }
  }

  /// <summary>
  /// A header returns nothing when it is void, a destructor, or a constructor. A constructor is
  /// recognised when only a simple name remains after the modifiers, as in "public Widget(int
  /// size)" leaving "Widget".
  /// </summary>
  private static bool ReturnsNothing(string header)
  {
    int open = LineClassifier.GetParameterStart(header);
    string beforeParen = open == -1 ? header : header.Substring(0, open);
    if (StringUtil.IndexOfWord(beforeParen, Keywords.Void, 0, true) > -1 || beforeParen.Contains("~"))
    {
      return true;
    }
    LineClassifier.GetModifiers(beforeParen.Trim(), out int rest);
    string remainder = beforeParen.Trim().Substring(rest).Trim();
    return Identifiers.IsSimpleName(remainder);
  }

  private static bool IsTypeOrEventHeader(string text, out bool isEventOrDelegate)
  {
    LineClassifier.GetModifiers(text, out int rest);
    string word = Identifiers.FirstWord(text, rest);
    // These lines are set aside completely by Prepare, while type and namespace headers only avoid
    // the expression-body and block rewrites.
    isEventOrDelegate = word == "event" || word == "delegate" || word == "record";
    return word == "class" || word == "struct" || word == "interface" || word == "enum" || word == "namespace";
  }

  /// <summary>
  /// "{ get; private set; }" returns true. An empty "{ }" returns false because no accessor was
  /// seen.
  /// </summary>
  private static bool IsAutoPropertyAccessors(string braceText)
  {
    int close = Brackets.FindClose(braceText, 0);
    string inner = close == -1 ? braceText.Substring(1) : braceText.Substring(1, close - 1);
    bool hasAccessor = false;
    foreach (string part in inner.Split(';'))
    {
      string accessor = part.Trim();
      if (accessor.Length == 0)
      {
        continue;
      }
      hasAccessor = true;
      LineClassifier.GetModifiers(accessor, out int rest);
      string word = accessor.Substring(rest).Trim();
      if (word != Keywords.Get && word != Keywords.Set && word != "init")
      {
        return false;
      }
    }
    return hasAccessor;
  }
}
