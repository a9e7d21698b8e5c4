using System;
using System.Collections.Generic;
using System.Text;

internal static class SyntaxFixer
{
  private static readonly string[] droppedModifiers = { "readonly", "unsafe", "new", "sealed", "partial", "async", "scoped", "required" };
  private static readonly HashSet<string> modifierWords = new HashSet<string> { "public", "private", "protected", "internal", "static", "readonly", "const", "volatile", "unsafe", "new", "sealed", "partial", "async", "virtual", "override", "abstract", "extern", "scoped", "required", "fixed" };

  // Words reserved in both languages: a C# "@word" identifier needs another name in C++.
  private static readonly HashSet<string> sharedKeywords = new HashSet<string> { "bool", "break", "case", "catch", "char", "class", "const", "continue", "default", "delete", "do", "double", "else", "enum", "explicit", "extern", "false", "float", "for", "goto", "if", "int", "long", "namespace", "new", "operator", "private", "protected", "public", "return", "short", "sizeof", "static", "struct", "switch", "this", "throw", "true", "try", "using", "virtual", "void", "volatile", "while" };

  private static bool IsIdentifierChar(char c)
  {
    return char.IsLetterOrDigit(c) || c == '_';
  }

  private static char At(string text, int index)
  {
    return index >= 0 && index < text.Length ? text[index] : '\0';
  }

  /// <summary>
  /// Expands each alias to what it stands for (key: alias, value: full name) wherever it is used
  /// as a name of its own, not as a member after '.' or '::'.
  /// </summary>
  public static void ApplyAliases(ref string line, Dictionary<string, string> aliases)
  {
    if (aliases == null || aliases.Count == 0 || line.TrimStart().StartsWith("using "))
    {
      return;
    }
    foreach (var alias in aliases)
    {
      if (alias.Key.Length == 0 || alias.Key == alias.Value)
      {
        continue;
      }
      int index = -1;
      while ((index = StringUtil.IndexOfWord(line, alias.Key, index + 1, true)) > -1)
      {
        char before = At(line, index - 1);
        if (before == '.' || (before == ':' && At(line, index - 2) == ':'))
        {
          continue;
        }
        line = line.Substring(0, index) + alias.Value + line.Substring(index + alias.Key.Length);
        index += alias.Value.Length - 1;
      }
    }
  }

  /// <summary>
  /// Puts the alias back where its expansion survived conversion, in C# ('.') or C++ ('::')
  /// spelling.
  /// </summary>
  public static void RestoreAliases(ref string line, Dictionary<string, string> aliases)
  {
    if (aliases == null || aliases.Count == 0)
    {
      return;
    }
    foreach (var alias in aliases)
    {
      if (alias.Key.Length == 0 || alias.Value.Length == 0 || alias.Key == alias.Value)
      {
        continue;
      }
      foreach (string expansion in new[] { alias.Value.Replace(".", "::"), alias.Value })
      {
        if (line.IndexOf(expansion, StringComparison.Ordinal) > -1)
        {
          line = StringUtil.ReplaceWord(line, expansion, alias.Key, true, true);
        }
      }
    }
  }

  /// <summary>
  /// Source-line fixes that need the following lines: a verbatim literal left open is joined with
  /// its continuation lines, and braces sharing a line with a block header are moved to lines of
  /// their own ("if (x) {" gives "if (x)" and "{"; "} else" gives "}" and "else").
  /// </summary>
  public static void ProcessLine(ref string line, List<string> lines, int index, ref string trailingComment)
  {
    JoinVerbatimLines(ref line, lines, index, ref trailingComment);
    string trimmed = line.Trim();
    if (trimmed.Length < 2)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    // Inserted lines are converted in turn, reindented like the source line they come from, so
    // they take its indent; line itself may be reindented already.
    string sourceIndent = index >= 0 && index < lines.Count ? StringUtil.GetIndent(lines[index]) : indent;
    if (trimmed[0] == '}')
    {
      string rest = trimmed.Substring(1).TrimStart();
      if (StartsWithWord(rest, "else") || StartsWithWord(rest, "catch") || StartsWithWord(rest, "finally"))
      {
        lines.Insert(index + 1, sourceIndent + rest);
        line = indent + "}";
      }
      return;
    }
    if (trimmed[trimmed.Length - 1] == '{' && StringUtil.IndexOfCode(trimmed, '{', 0) == trimmed.Length - 1)
    {
      string head = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
      if (head.Length > 0 && IsBlockHeader(head))
      {
        lines.Insert(index + 1, sourceIndent + "{");
        line = indent + head;
      }
      return;
    }
    // "if (x) { y; }" on one line: header, brace, body and closing brace get lines of their own.
    int open = StringUtil.IndexOfCode(trimmed, '{', 0);
    if (open > 0 && trimmed.EndsWith("}") && Brackets.FindClose(trimmed, open) == trimmed.Length - 1)
    {
      string head = trimmed.Substring(0, open).TrimEnd();
      string body = trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim();
      if (IsBlockHeader(head) && IsControlHeader(head) && body.Length > 0 && body.EndsWith(";"))
      {
        lines.Insert(index + 1, sourceIndent + "{");
        lines.Insert(index + 2, sourceIndent + Preprocessor.IndentUnit + body);
        lines.Insert(index + 3, sourceIndent + "}");
        line = indent + head;
      }
      return;
    }
    SplitEmbeddedStatement(ref line, lines, index, indent, sourceIndent, trimmed);
  }

  /// <summary>
  /// "if (x) y;", "else y;" and loops with their statement on the header line: the statement gets
  /// a braced block on lines of its own, and what follows it ("else z;") the line after the block.
  /// An embedded control statement ("if (a) if (b) x; else y;") goes whole into the block, so an
  /// else stays with its own if; the inserted lines are converted in turn.
  /// </summary>
  private static void SplitEmbeddedStatement(ref string line, List<string> lines, int index, string indent, string sourceIndent, string trimmed)
  {
    int headEnd = StartsWithWord(trimmed, "else") ? 4 : 0;
    string rest = trimmed.Substring(headEnd).TrimStart();
    foreach (string word in new[] { "if", "for", "foreach", "while", "lock", "using", "fixed" })
    {
      if (StartsWithWord(rest, word) && rest.Substring(word.Length).TrimStart().StartsWith("("))
      {
        int close = Brackets.FindClose(trimmed, trimmed.IndexOf('(', headEnd));
        headEnd = close == -1 ? 0 : close + 1;
        break;
      }
    }
    string body = headEnd == 0 ? "" : trimmed.Substring(headEnd).Trim();
    if (body.Length < 2 || body.StartsWith("{") || !body.EndsWith(";"))
    {
      return;
    }
    string after = "";
    if (!IsControlHeader(body))
    {
      string statement = StringUtil.SplitTopLevel(body, ';', false)[0];
      after = body.Substring(statement.Length + 1).Trim();
      body = statement.Trim() + ";";
    }
    if (after.Length > 0)
    {
      lines.Insert(index + 1, sourceIndent + after);
    }
    lines.Insert(index + 1, sourceIndent + "}");
    lines.Insert(index + 1, sourceIndent + Preprocessor.IndentUnit + body);
    lines.Insert(index + 1, sourceIndent + "{");
    // The source line becomes the header too: the brace normalisation reads it there.
    lines[index] = sourceIndent + trimmed.Substring(0, headEnd).TrimEnd();
    line = indent + trimmed.Substring(0, headEnd).TrimEnd();
    if (after.Length > 0)
    {
      // Split now: an else is read with its if, before the main pass reaches the else line.
      string next = lines[index + 4];
      SplitEmbeddedStatement(ref next, lines, index + 4, sourceIndent, sourceIndent, after);
    }
  }

  private static bool StartsWithWord(string text, string word)
  {
    return text.StartsWith(word) && !IsIdentifierChar(At(text, word.Length));
  }

  private static bool IsControlHeader(string head)
  {
    foreach (string word in new[] { "if", "else", "for", "foreach", "while", "do", "try", "catch", "finally", "lock", "using", "switch" })
    {
      if (StartsWithWord(head, word))
      {
        return true;
      }
    }
    return false;
  }

  // A header that opens a block: a statement keyword, a type, namespace or member header.
  // Initializers ("= new T {", "=> {", "new[] {") and switch expressions are not headers.
  private static bool IsBlockHeader(string head)
  {
    if (head.EndsWith("=") || head.EndsWith("=>") || head.EndsWith("(") || head.EndsWith(",") || head.EndsWith("["))
    {
      return false;
    }
    if (StartsWithWord(head, "case") || StartsWithWord(head, "default"))
    {
      return head.EndsWith(":");
    }
    foreach (string word in new[] { "return", "yield", "throw", "await" })
    {
      if (StartsWithWord(head, word))
      {
        return false;
      }
    }
    if (StringUtil.IndexOfWord(head, "new", 0, true) > -1 && StringUtil.IndexOfWord(head, "where", 0, true) == -1)
    {
      return false;
    }
    if (StringUtil.IndexOfWord(head, "switch", 0, true) > 0)
    {
      return false;
    }
    int depth = 0;
    for (int i = 0; i < head.Length; i++)
    {
      char c = head[i];
      if (c == '"' || c == '\'')
      {
        int close = head.IndexOf(c, i + 1);
        i = close == -1 ? head.Length : close;
        continue;
      }
      depth += c == '(' || c == '[' ? 1 : c == ')' || c == ']' ? -1 : 0;
      if (c == '=' && depth == 0 && At(head, i + 1) != '=' && At(head, i - 1) != '=' && At(head, i - 1) != '!' && At(head, i - 1) != '<' && At(head, i - 1) != '>')
      {
        return false;
      }
    }
    return depth == 0;
  }

  private static void JoinVerbatimLines(ref string line, List<string> lines, int index, ref string trailingComment)
  {
    int open = line.LastIndexOf("\"TangibleTempVerbatimOpenTag", StringComparison.Ordinal);
    if (open == -1 || line.IndexOf("TangibleTempVerbatimCloseTag", open, StringComparison.Ordinal) > -1)
    {
      return;
    }
    // The comment was cut from the open literal's first line, so it belongs to the literal text.
    if (trailingComment.Length > 0)
    {
      line += Rewriter.EncodeVerbatim("//" + trailingComment);
      trailingComment = "";
    }
    for (int next = index + 1; next < lines.Count; next++)
    {
      string text = lines[next].TrimEnd('\r');
      lines[next] = "ignore";
      int close = -1;
      for (int i = 0; i < text.Length; i++)
      {
        if (text[i] == '"')
        {
          if (At(text, i + 1) == '"')
          {
            i++;
            continue;
          }
          close = i;
          break;
        }
      }
      if (close == -1)
      {
        line += "TangibleTempVerbatimStringLiteralLineJoin" + Rewriter.EncodeVerbatim(text);
        continue;
      }
      string rest = text.Substring(close + 1);
      Comments.ExtractTrailingComment(ref rest, out string restComment);
      Rewriter.RewriteVerbatimStrings(ref rest);
      line += "TangibleTempVerbatimStringLiteralLineJoin" + Rewriter.EncodeVerbatim(text.Substring(0, close)) + "TangibleTempVerbatimCloseTag\"" + rest;
      trailingComment = restComment;
      return;
    }
  }

  /// <summary>
  /// Brace spacing for one-line blocks, so that accessor lists read "{ get; set; }" however they
  /// were spaced, and trailing blanks after braces are removed.
  /// </summary>
  public static void NormalizeBraces(ref string line)
  {
    line = line.TrimEnd();
    int open = StringUtil.IndexOfCode(line, '{', 0);
    if (open == -1)
    {
      return;
    }
    int close = Brackets.FindClose(line, open);
    if (close == -1)
    {
      return;
    }
    string inner = line.Substring(open + 1, close - open - 1).Trim();
    string[] accessors = inner.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    bool accessorList = accessors.Length > 0;
    foreach (string accessor in accessors)
    {
      string word = accessor.Trim();
      int space = word.LastIndexOf(' ');
      word = space > -1 ? word.Substring(space + 1) : word;
      if (word != "get" && word != "set" && word != "init")
      {
        accessorList = false;
      }
    }
    if (!accessorList)
    {
      return;
    }
    var parts = new List<string>();
    foreach (string accessor in accessors)
    {
      parts.Add(string.Join(" ", accessor.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + ";");
    }
    string head = line.Substring(0, open).TrimEnd();
    string tail = line.Substring(close + 1).Trim();
    line = head + " { " + string.Join(" ", parts) + " }" + (tail.Length > 0 ? " " + tail : "");
  }

  /// <summary>
  /// Keyword fixes ahead of classification: '@' verbatim identifiers lose the '@', with a '_'
  /// suffix when the name is a C++ keyword ("@class" gives "class_").
  /// </summary>
  public static void FixKeywords(ref string line)
  {
    int at = -1;
    while ((at = StringUtil.IndexOfCode(line, '@', at + 1)) > -1)
    {
      int end = at + 1;
      while (end < line.Length && IsIdentifierChar(line[end]))
      {
        end++;
      }
      if (end == at + 1)
      {
        continue;
      }
      string name = line.Substring(at + 1, end - at - 1);
      line = line.Substring(0, at) + name + (CppKeywords.IsReserved(name) || sharedKeywords.Contains(name) ? "_" : "") + line.Substring(end);
    }
  }

  /// <summary>
  /// A C# interface can hold only static fields and constants. The field is made public and
  /// static so the converted declaration is a class-level constant of the interface.
  /// </summary>
  public static void FixInterfaceField(ref string line)
  {
    string indent = StringUtil.GetIndent(line);
    string text = line.Trim();
    bool isConstant = StringUtil.IndexOfWord(text, "const", 0, true) > -1;
    if (!isConstant && StringUtil.IndexOfWord(text, "static", 0, true) == -1)
    {
      text = "static " + text;
    }
    if (LineClassifier.GetAccessModifier(text).Length == 0)
    {
      text = "public " + text;
    }
    line = indent + text;
  }

  /// <summary>
  /// Interface members with no C++ counterpart in an abstract class: static abstract or static
  /// virtual members, static members and events. The line is commented out with a note.
  /// </summary>
  public static void CheckUnsupportedMember(ref string line, out bool unsupported)
  {
    unsupported = false;
    if (StringUtil.IndexOfWord(line, "event", 0, true) > -1)
    {
      Notes.Add(NoteKind.EventCannotBeConvertedToCPlus);
      unsupported = true;
    }
    else if (StringUtil.IndexOfWord(line, "static", 0, true) > -1)
    {
      Notes.Add(NoteKind.UnsupportedSignature);
      unsupported = true;
    }
    if (unsupported)
    {
      line = Comments.CommentOut(line);
    }
  }

  /// <summary>
  /// Joins an event declaration spread over several lines, then splits "event T A, B;" into one
  /// declaration per event (the others are inserted after this line).
  /// </summary>
  public static void JoinEventDeclaration(ref string line, List<string> lines, int index)
  {
    int next = index + 1;
    while (StringUtil.IndexOfCode(line, ';', 0) == -1 && next < lines.Count && lines[next].Trim().Length > 0 && !lines[next].Trim().StartsWith("{"))
    {
      line = line.TrimEnd() + " " + lines[next].Trim();
      lines[next] = "ignore";
      next++;
    }
    int eventIndex = StringUtil.IndexOfWord(line, "event", 0, true);
    if (eventIndex == -1)
    {
      return;
    }
    string statement = line.TrimEnd().TrimEnd(';');
    string[] parts = StringUtil.SplitTopLevel(statement, ',', false);
    if (parts.Length < 2)
    {
      return;
    }
    string first = parts[0].TrimEnd();
    int nameStart = first.Length;
    while (nameStart > 0 && IsIdentifierChar(first[nameStart - 1]))
    {
      nameStart--;
    }
    string prefix = first.Substring(0, nameStart);
    line = first + ";";
    for (int i = parts.Length - 1; i > 0; i--)
    {
      lines.Insert(index + 1, prefix + parts[i].Trim() + ";");
    }
  }

  /// <summary>
  /// Removes the leading modifiers C++ has no use for (readonly, unsafe, new, sealed, partial,
  /// async, scoped, required); removed gets them, space separated.
  /// </summary>
  public static void StripModifiers(ref string line, out string removed)
  {
    removed = "";
    string indent = StringUtil.GetIndent(line);
    string[] words = line.Trim().Split(' ');
    var kept = new List<string>();
    int i = 0;
    for (; i < words.Length && modifierWords.Contains(words[i]); i++)
    {
      // "new" is a modifier only when more declaration text follows; "new T();" is an expression.
      if (words[i] == "new" && (i + 1 >= words.Length || !modifierWords.Contains(words[i + 1]) && words[i + 1].IndexOf('(') > -1))
      {
        break;
      }
      if (Array.IndexOf(droppedModifiers, words[i]) > -1)
      {
        removed += (removed.Length > 0 ? " " : "") + words[i];
      }
      else
      {
        kept.Add(words[i]);
      }
    }
    if (removed.Length == 0)
    {
      return;
    }
    for (; i < words.Length; i++)
    {
      kept.Add(words[i]);
    }
    line = indent + string.Join(" ", kept);
  }

  /// <summary>
  /// Literal fixes: null becomes nullptr, digit separators are dropped, the decimal suffix m is
  /// removed, and d or f suffixes on whole numbers get a fraction ("5f" gives "5.0f").
  /// </summary>
  public static void FixLiterals(ref string line)
  {
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, "null", index + 1, true)) > -1)
    {
      line = line.Substring(0, index) + "nullptr" + line.Substring(index + 4);
    }
    var result = new StringBuilder();
    bool inString = false;
    char quote = '\0';
    for (int i = 0; i < line.Length; i++)
    {
      char c = line[i];
      if (inString)
      {
        result.Append(c);
        if (c == '\\')
        {
          result.Append(At(line, i + 1));
          i++;
        }
        else if (c == quote)
        {
          inString = false;
        }
        continue;
      }
      if (c == '"' || c == '\'')
      {
        inString = true;
        quote = c;
        result.Append(c);
        continue;
      }
      if (!char.IsDigit(c) || IsIdentifierChar(At(line, i - 1)) || At(line, i - 1) == '.' && !char.IsDigit(At(line, i - 2)) && IsIdentifierChar(At(line, i - 2)))
      {
        result.Append(c);
        continue;
      }
      int end = i;
      bool isHex = c == '0' && (At(line, i + 1) == 'x' || At(line, i + 1) == 'X' || At(line, i + 1) == 'b' || At(line, i + 1) == 'B');
      if (isHex)
      {
        end = i + 2;
      }
      while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_' || (line[end] == '.' && char.IsDigit(At(line, end + 1))) || ((line[end] == '-' || line[end] == '+') && (At(line, end - 1) == 'e' || At(line, end - 1) == 'E') && !isHex)))
      {
        end++;
      }
      string number = line.Substring(i, end - i).Replace("_", "");
      if (!isHex)
      {
        char suffix = char.ToLowerInvariant(number[number.Length - 1]);
        string digits = number.Substring(0, number.Length - 1);
        bool whole = digits.Length > 0 && digits.IndexOf('.') == -1 && digits.IndexOf('e') == -1 && digits.IndexOf('E') == -1;
        if (At(line, i - 1) == '.')
        {
          whole = false;
        }
        if (suffix == 'm')
        {
          number = digits;
        }
        else if (suffix == 'd' && digits.Length > 0)
        {
          number = digits + (whole ? ".0" : "");
        }
        else if (suffix == 'f' && whole)
        {
          number = digits + ".0f";
        }
      }
      result.Append(number);
      i = end - 1;
    }
    line = result.ToString();
  }

  /// <summary>
  /// Expression fixes: nameof(x) becomes the literal "x", the null-forgiving '!' is removed, and
  /// checked(...) / unchecked(...) expressions keep only their parenthesized operand.
  /// </summary>
  public static void FixExpressions(ref string line)
  {
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, "nameof", index + 1, true)) > -1)
    {
      int open = line.IndexOf('(', index);
      int close = open > -1 ? Brackets.FindClose(line, open) : -1;
      if (close == -1 || line.Substring(index + 6, open - index - 6).Trim().Length > 0)
      {
        continue;
      }
      string name = Brackets.Inner(line, open, close).Trim();
      int dot = name.LastIndexOf('.');
      line = line.Substring(0, index) + "\"" + (dot > -1 ? name.Substring(dot + 1) : name) + "\"" + line.Substring(close + 1);
    }
    foreach (string keyword in new[] { "checked", "unchecked" })
    {
      index = -1;
      while ((index = StringUtil.IndexOfWord(line, keyword, index + 1, true)) > -1)
      {
        int open = index + keyword.Length;
        if (At(line, open) == '(')
        {
          line = line.Remove(index, keyword.Length);
        }
      }
    }
    index = -1;
    while ((index = StringUtil.IndexOfCode(line, '!', index + 1)) > -1)
    {
      char before = At(line, index - 1);
      char after = At(line, index + 1);
      bool postfix = (IsIdentifierChar(before) || before == ')' || before == ']') && (after == '.' || after == ';' || after == ')' || after == ',' || after == '[' || after == '\0' || (after == ' ' && At(line, index + 2) != '='));
      if (postfix && after != '=')
      {
        line = line.Remove(index, 1);
        index--;
      }
    }
  }

  /// <summary>
  /// Case sections of the switch starting at index that declare locals get their own braces:
  /// C++ cannot jump to a case label past an initialized declaration. switchInsertIndex is left at
  /// the switch's closing brace line.
  /// </summary>
  public static void AdjustSwitch(List<string> lines, int index, ref int switchInsertIndex)
  {
    int openLine = ExprUtil.NextCodeLine(lines, index + 1);
    if (openLine == -1 || lines[openLine].Trim() != "{")
    {
      return;
    }
    int endLine = BlockScanner.FindBlockEnd(lines, openLine);
    if (endLine == -1)
    {
      return;
    }
    var labels = new List<int>();
    int depth = 0;
    for (int i = openLine + 1; i < endLine; i++)
    {
      string trimmed = lines[i].Trim();
      if (depth == 0 && (StartsWithWord(trimmed, "case") || trimmed.StartsWith("default:") || trimmed.StartsWith("default :")))
      {
        labels.Add(i);
      }
      foreach (char c in trimmed)
      {
        depth += c == '{' ? 1 : c == '}' ? -1 : 0;
      }
    }
    labels.Add(endLine);
    // Sections are handled from the last so that inserted lines do not move earlier indexes.
    for (int s = labels.Count - 2; s >= 0; s--)
    {
      int first = labels[s] + 1;
      int last = labels[s + 1] - 1;
      while (first <= last && (lines[first].Trim().Length == 0 || StartsWithWord(lines[first].Trim(), "case") || lines[first].Trim().StartsWith("default")))
      {
        first++;
      }
      if (first > last || lines[first].Trim() == "{")
      {
        continue;
      }
      bool declares = false;
      for (int i = first; i <= last; i++)
      {
        if (ExprUtil.IsLocalDeclaration(lines[i], out _))
        {
          declares = true;
          break;
        }
      }
      if (!declares)
      {
        continue;
      }
      string indent = StringUtil.GetIndent(lines[first]);
      lines.Insert(last + 1, indent + "}");
      lines.Insert(first, indent + "{");
    }
    switchInsertIndex = BlockScanner.FindBlockEnd(lines, openLine);
  }

  /// <summary>
  /// A C# 8 using declaration ("using var x = f();") becomes a using statement whose block runs
  /// to the end of the enclosing scope; "using(" gets its space.
  /// </summary>
  public static void NormalizeUsingStatement(ref string line, List<string> lines, int index)
  {
    string indent = StringUtil.GetIndent(line);
    string trimmed = line.Trim();
    if (trimmed.StartsWith("using("))
    {
      line = indent + "using (" + trimmed.Substring("using(".Length);
      return;
    }
    if (trimmed.StartsWith("using (") || !trimmed.EndsWith(";"))
    {
      return;
    }
    string declaration = trimmed.Substring("using".Length).Trim().TrimEnd(';');
    line = indent + "using (" + declaration + ")";
    int depth = 0;
    int end = index + 1;
    for (; end < lines.Count; end++)
    {
      string text = lines[end].Trim();
      if (text == "ignore")
      {
        continue;
      }
      foreach (char c in text)
      {
        depth += c == '{' ? 1 : c == '}' ? -1 : 0;
      }
      if (depth < 0)
      {
        break;
      }
    }
    lines.Insert(Math.Min(end, lines.Count), indent + "}");
    lines.Insert(index + 1, indent + "{");
  }

  /// <summary>
  /// Tells whether the line still holds a lambda, in C# ("=&gt;") or C++ ("[&amp;](...)")
  /// form, and joins a C++ capture list to its parameter list ("[&amp;] (" gives "[&amp;](").
  /// </summary>
  public static void CheckLambda(ref string line, out bool hasLambda)
  {
    hasLambda = StringUtil.IndexOfCode(line, "=>", 0, true) > -1;
    foreach (string capture in new[] { "[&]", "[=]", "[this]", "[]", "[&, this]", "[=, this]" })
    {
      int index = StringUtil.IndexOfCode(line, capture, 0, true);
      if (index == -1 || (capture == "[]" && IsIdentifierChar(At(line, index - 1))))
      {
        continue;
      }
      int after = index + capture.Length;
      if (At(line, after) == ' ' && (At(line, after + 1) == '(' || At(line, after + 1) == '{'))
      {
        line = line.Remove(after, 1);
      }
      if (At(line, after) == '(' || At(line, after) == '{' || At(line, after) == '-')
      {
        hasLambda = true;
      }
    }
  }

  /// <summary>
  /// Target-typed "new()" takes the type from the declaration on its left: "Foo *x = new();"
  /// gives "new Foo()"; a smart pointer or vector declaration gives its element type.
  /// </summary>
  public static void FixObjectCreation(ref string line)
  {
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, "new", index + 1, true)) > -1)
    {
      int after = index + 3;
      while (after < line.Length && line[after] == ' ')
      {
        after++;
      }
      if (At(line, after) != '(')
      {
        continue;
      }
      string left = line.Substring(0, index).TrimEnd();
      if (!left.EndsWith("="))
      {
        continue;
      }
      left = left.Substring(Math.Max(Math.Max(left.LastIndexOf(';'), left.LastIndexOf('{')), left.LastIndexOf('}')) + 1).Trim();
      left = left.TrimEnd('=', ' ');
      int nameStart = left.Length;
      while (nameStart > 0 && IsIdentifierChar(left[nameStart - 1]))
      {
        nameStart--;
      }
      string type = left.Substring(0, nameStart).Trim();
      string[] words = type.Split(' ');
      type = words[words.Length - 1].Length > 0 ? type : "";
      // Leading modifiers and access labels are not part of the type.
      while (type.IndexOf(' ') > -1 && (modifierWords.Contains(type.Substring(0, type.IndexOf(' '))) || type.StartsWith("const ") || type.Substring(0, type.IndexOf(' ')).EndsWith(":")))
      {
        type = type.Substring(type.IndexOf(' ') + 1).Trim();
      }
      type = type.TrimEnd('*', '&', ' ');
      if (type.StartsWith("std::shared_ptr<") && type.EndsWith(">"))
      {
        type = type.Substring("std::shared_ptr<".Length, type.Length - "std::shared_ptr<".Length - 1);
      }
      if (type.Length == 0 || type == "auto" || type == "var")
      {
        continue;
      }
      line = line.Substring(0, index) + "new " + type + line.Substring(after);
    }
  }

  /// <summary>
  /// The collection initializer between braceStart and braceEnd becomes a C++ initializer list:
  /// an empty "()" before it is removed, index initializers "[k] = v" become "{k, v}", and a
  /// "default" element becomes a value-initialized element type. braceEnd follows the edits.
  /// </summary>
  public static void ConvertCollectionInitializer(ref string line, string elementType, CollectionKind kind, int braceStart, ref int braceEnd)
  {
    if (braceStart < 0 || braceEnd <= braceStart)
    {
      return;
    }
    string inner = line.Substring(braceStart + 1, braceEnd - braceStart - 1);
    string[] elements = StringUtil.SplitTopLevel(inner, ',', false);
    var converted = new List<string>();
    foreach (string part in elements)
    {
      string element = part.Trim();
      if (element.Length == 0)
      {
        continue;
      }
      if (kind == CollectionKind.DictionaryType && element.StartsWith("["))
      {
        int keyEnd = Brackets.FindClose(element, 0);
        int equals = keyEnd > -1 ? element.IndexOf('=', keyEnd) : -1;
        if (equals > -1)
        {
          element = "{" + element.Substring(1, keyEnd - 1).Trim() + ", " + element.Substring(equals + 1).Trim() + "}";
        }
      }
      else if (element == "default" || element == "{}")
      {
        element = elementType + "()";
      }
      converted.Add(element);
    }
    string replacement = "{" + string.Join(", ", converted) + "}";
    int start = braceStart;
    int before = braceStart - 1;
    while (before >= 0 && line[before] == ' ')
    {
      before--;
    }
    if (before > 0 && line[before] == ')' && line[before - 1] == '(')
    {
      start = before - 1;
    }
    line = line.Substring(0, start) + replacement + line.Substring(braceEnd + 1);
    braceEnd = start + replacement.Length - 1;
  }
}
