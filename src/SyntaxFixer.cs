/*
 * Rewrites single lines of C#-style source toward C++ form: brace layout, verbatim strings,
 * aliases, modifiers, literals, keywords, lambdas, object creation and initializers. Most methods
 * take the current line by ref and some also take the whole line list with the current index. They
 * insert new lines just after that index and overwrite consumed lines with "ignore". Callers
 * therefore have to account for lines that are shifted or blanked by an earlier call. Inserted
 * lines take their indent from the unmodified list entry at the index. The line passed by ref
 * keeps its own indent.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class SyntaxFixer
{
  /// <summary>
  /// Only these leading modifiers are removed by StripModifiers; the other modifier words are
  /// recognised there but kept.
  /// </summary>
  private static readonly string[] droppedModifiers = "readonly|unsafe|new|sealed|partial|async|scoped|required".Split('|');
  /// <summary>
  /// Marks the run of leading modifiers in StripModifiers, and the prefixes that FixObjectCreation
  /// peels off the left-hand type.
  /// </summary>
  private static readonly HashSet<string> modifierWords = new HashSet<string>("public|private|protected|internal|static|readonly|const|volatile|unsafe|new|sealed|partial|async|virtual|override|abstract|extern|scoped|required|fixed".Split('|'));

  /// <summary>
  /// An identifier freed from its '@' prefix gets a trailing '_' when its name is in this set or is
  /// C++-reserved.
  /// </summary>
  private static readonly HashSet<string> sharedKeywords = new HashSet<string>("bool|break|case|catch|char|class|const|continue|default|delete|do|double|else|enum|explicit|extern|false|float|for|goto|if|int|long|namespace|new|operator|private|protected|public|return|short|sizeof|static|struct|switch|this|throw|true|try|using|virtual|void|volatile|while".Split('|'));

  private static bool IsIdentifierChar(char c)
  {
    return char.IsLetterOrDigit(c) || c == '_';
  }

  /// <summary>
  /// Out-of-range positions yield '\0', which is never an identifier character, so neighbour checks
  /// at either end of the text need no bounds tests.
  /// </summary>
  private static char At(string text, int index)
  {
    return index >= 0 && index < text.Length ? text[index] : '\0';
  }

  /// <summary>
  /// Replaces whole-word uses of each alias key with its value, except where the word is qualified
  /// by a preceding '.' or '::'. Using lines and a null map are left alone.
  /// </summary>
  public static void ApplyAliases(ref string line, Dictionary<string, string> aliases)
  {
    if (aliases == null || line.TrimStart().StartsWith("using "))
    {
      return;
    }
    foreach (var alias in aliases)
    {
      int index = -1;
      // An empty key, or one mapped to itself, ends the loop at once. A skipped match still moves
      // the search forward by one character.
      while (alias.Key.Length > 0 && alias.Key != alias.Value && (index = StringUtil.IndexOfWord(line, alias.Key, index + 1, true)) > -1)
      {
        if (At(line, index - 1) != '.' && !(At(line, index - 1) == ':' && At(line, index - 2) == ':'))
        {
          line = line.Substring(0, index) + alias.Value + line.Substring(index + alias.Key.Length);
          // Resumes after the inserted text. For key "X" with value "Ns.Y" found at 5, index
          // becomes 8, so the next search starts at 9, past the new "Ns.Y".
          index += alias.Value.Length - 1;
        }
      }
    }
  }

  /// <summary>
  /// Undoes ApplyAliases, turning each value back into its key. A null map is treated as empty.
  /// </summary>
  public static void RestoreAliases(ref string line, Dictionary<string, string> aliases)
  {
    foreach (var alias in aliases ?? new Dictionary<string, string>())
    {
      if (alias.Key.Length > 0 && alias.Value.Length > 0 && alias.Key != alias.Value)
      {
        // The '::'-qualified spelling of the value is replaced first, then the dotted spelling.
        line = StringUtil.ReplaceWord(line, alias.Value.Replace(".", "::"), alias.Key, true, true);
        line = StringUtil.ReplaceWord(line, alias.Value, alias.Key, true, true);
      }
    }
  }

  /// <summary>
  /// Splits brace layouts into one-token-per-line form. "} else" is split onto two lines, and a
  /// trailing '{' after a block header is moved to its own line. A one-line block such as "if (a) {
  /// b(); }" is expanded into header, '{', statement, '}'. Any other line is handed to
  /// SplitEmbeddedStatement.
  /// </summary>
  public static void ProcessLine(ref string line, List<string> lines, int index, ref string trailingComment)
  {
    // Must run first so that a verbatim string spanning lines is a single line before any brace is
    // looked for.
    JoinVerbatimLines(ref line, lines, index, ref trailingComment);
    string trimmed = line.Trim();
    // Lines shorter than two characters, such as a lone brace, are never changed.
    if (trimmed.Length < 2)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    string sourceIndent = index >= 0 && index < lines.Count ? StringUtil.GetIndent(lines[index]) : indent;
    int open = StringUtil.IndexOfCode(trimmed, '{', 0);
    // Empty when there is no code brace or the line starts with one.
    string head = open > 0 ? trimmed.Substring(0, open).TrimEnd() : "";
    if (trimmed[0] == '}')
    {
      string rest = trimmed.Substring(1).TrimStart();
      if (StartsWithAny(rest, "else", "catch", "finally"))
      {
        lines.Insert(index + 1, sourceIndent + rest);
        line = indent + "}";
      }
    }
    else if (open == trimmed.Length - 1)
    {
      if (head.Length > 0 && IsBlockHeader(head))
      {
        lines.Insert(index + 1, sourceIndent + "{");
        line = indent + head;
      }
    }
    else if (open > 0 && trimmed.EndsWith("}") && Brackets.FindClose(trimmed, open) == trimmed.Length - 1)
    {
      string body = trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim();
      // Accessor lines like "int P { get; set; }" are left untouched because "int" is not a
      // control header.
      if (IsBlockHeader(head) && IsControlHeader(head) && body.EndsWith(";"))
      {
        InsertBlock(lines, index, sourceIndent, body);
        line = indent + head;
      }
    }
    else
    {
      SplitEmbeddedStatement(ref line, lines, index, indent, sourceIndent, trimmed);
    }
  }

  /// <summary>
  /// Gives an unbraced body its own block. "if (a) b(); c();" becomes "if (a)", a three-line block
  /// holding "b();", and "c();" on the line after that block.
  /// </summary>
  private static void SplitEmbeddedStatement(ref string line, List<string> lines, int index, string indent, string sourceIndent, string trimmed)
  {
    // headEnd 0 means no control header was found; the body then stays empty and plain statements
    // return unchanged.
    int headEnd = StartsWithWord(trimmed, "else") ? 4 : 0;
    string rest = trimmed.Substring(headEnd).TrimStart();
    foreach (string word in new[] { "if", "for", "foreach", "while", "lock", "using", "fixed" })
    {
      if (StartsWithWord(rest, word) && rest.Substring(word.Length).TrimStart().StartsWith("("))
      {
        // For "else if (x) ..." the search for '(' starts after "else", and headEnd lands just
        // past the matching ')'.
        headEnd = Brackets.FindClose(trimmed, trimmed.IndexOf('(', headEnd)) + 1;
        break;
      }
    }
    string body = headEnd == 0 ? "" : trimmed.Substring(headEnd).Trim();
    // An already braced body, or a body that is not a complete ';'-terminated statement, is left
    // as it is.
    if (body.Length < 2 || body.StartsWith("{") || !body.EndsWith(";"))
    {
      return;
    }
    string after = "";
    // A body that is itself a control statement goes into the block whole; otherwise only its
    // first top-level statement does.
    if (!IsControlHeader(body))
    {
      string statement = StringUtil.SplitTopLevel(body, ';', false)[0];
      after = body.Substring(statement.Length + 1).Trim();
      body = statement.Trim() + ";";
    }
    InsertBlock(lines, index, sourceIndent, body);
    lines[index] = sourceIndent + trimmed.Substring(0, headEnd).TrimEnd();
    line = indent + trimmed.Substring(0, headEnd).TrimEnd();
    if (after.Length > 0)
    {
      // index + 4 is the slot right after the header and the three block lines InsertBlock added.
      lines.Insert(index + 4, sourceIndent + after);
      string next = lines[index + 4];
      SplitEmbeddedStatement(ref next, lines, index + 4, sourceIndent, sourceIndent, after);
    }
  }

  /// <summary>
  /// Always inserts exactly three lines after index; the offsets used by SplitEmbeddedStatement
  /// depend on that count.
  /// </summary>
  private static void InsertBlock(List<string> lines, int index, string indent, string body)
  {
    lines.InsertRange(index + 1, new[] { indent + "{", indent + Preprocessor.IndentUnit + body, indent + "}" });
  }

  private static bool StartsWithWord(string text, string word)
  {
    // "iffy" does not start with the word "if", because the character after the match is an
    // identifier character.
    return text.StartsWith(word) && !IsIdentifierChar(At(text, word.Length));
  }

  private static bool StartsWithAny(string text, params string[] words)
  {
    return Array.Exists(words, word => StartsWithWord(text, word));
  }

  private static bool IsControlHeader(string head)
  {
    return StartsWithAny(head, "if", "else", "for", "foreach", "while", "do", "try", "catch", "finally", "lock", "using", "switch");
  }

  /// <summary>
  /// Decides whether the text before a '{' opens a statement block rather than an initializer or
  /// expression. Examples: "var x = new Foo" and "int[] a =" give false, while "where T : new()"
  /// can still give true because "where" is present.
  /// </summary>
  private static bool IsBlockHeader(string head)
  {
    if (head.EndsWith("=") || head.EndsWith("=>") || head.EndsWith("(") || head.EndsWith(",") || head.EndsWith("["))
    {
      return false;
    }
    if (StartsWithAny(head, "case", "default"))
    {
      return head.EndsWith(":");
    }
    // A "switch" after the start of the text marks a switch expression, not a switch statement.
    if (StartsWithAny(head, "return", "yield", "throw", "await") || StringUtil.IndexOfWord(head, "new", 0, true) > -1 && StringUtil.IndexOfWord(head, "where", 0, true) == -1 || StringUtil.IndexOfWord(head, "switch", 0, true) > 0)
    {
      return false;
    }
    int depth = 0;
    for (int i = 0; i < head.Length; i++)
    {
      char c = head[i];
      if (c == '"' || c == '\'')
      {
        // Quoted text is skipped up to the next same quote character; with no closing quote, the
        // scan ends.
        int close = head.IndexOf(c, i + 1);
        i = close == -1 ? head.Length : close;
        continue;
      }
      depth += c == '(' || c == '[' ? 1 : c == ')' || c == ']' ? -1 : 0;
      // A lone top-level '=' marks an assignment; "==", "!=", "<=" and ">=" are excluded by
      // checking the neighbouring characters.
      if (c == '=' && depth == 0 && At(head, i + 1) != '=' && "=!<>".IndexOf(At(head, i - 1)) == -1)
      {
        return false;
      }
    }
    // Unbalanced brackets also count as not a block header.
    return depth == 0;
  }

  /// <summary>
  /// When the line opens a verbatim string without closing it, the following lines are appended,
  /// each behind a join marker, until a line holds the closing quote. Each consumed line is set to
  /// "ignore".
  /// </summary>
  private static void JoinVerbatimLines(ref string line, List<string> lines, int index, ref string trailingComment)
  {
    // Only the last verbatim string opened on the line is checked for a closing tag.
    int open = line.LastIndexOf("\"TangibleTempVerbatimOpenTag", StringComparison.Ordinal);
    if (open == -1 || line.IndexOf("TangibleTempVerbatimCloseTag", open, StringComparison.Ordinal) > -1)
    {
      return;
    }
    // A comment that was split off this line really belonged to the string, so it is put back into
    // the encoded text.
    if (trailingComment.Length > 0)
    {
      line += Rewriter.EncodeVerbatim("//" + trailingComment);
      trailingComment = "";
    }
    for (int next = index + 1; next < lines.Count; next++)
    {
      string text = lines[next].TrimEnd('\r');
      lines[next] = "ignore";
      int close = 0;
      // Doubled quotes are escapes inside a verbatim string. For the text a""b" + c the scan skips
      // index 1, since index 2 is also a quote, and stops at 4, leaving " + c" as the rest.
      while ((close = text.IndexOf('"', close)) > -1 && At(text, close + 1) == '"')
      {
        close += 2;
      }
      line += "TangibleTempVerbatimStringLiteralLineJoin" + Rewriter.EncodeVerbatim(close == -1 ? text : text.Substring(0, close));
      if (close > -1)
      {
        // Text after the closing quote gets its own trailing comment extracted and its verbatim
        // strings rewritten before the close tag is appended.
        string rest = text.Substring(close + 1);
        Comments.ExtractTrailingComment(ref rest, out trailingComment);
        Rewriter.RewriteVerbatimStrings(ref rest);
        line += "TangibleTempVerbatimCloseTag\"" + rest;
        return;
      }
    }
  }

  /// <summary>
  /// Brings an accessor-only brace body into canonical spacing, e.g. "int P {get;  private set;}"
  /// becomes "int P { get; private set; }". The line is unchanged if any entry does not end in get,
  /// set or init, or if the braces are empty.
  /// </summary>
  public static void NormalizeBraces(ref string line)
  {
    line = line.TrimEnd();
    int open = StringUtil.IndexOfCode(line, '{', 0);
    int close = open == -1 ? -1 : Brackets.FindClose(line, open);
    if (close == -1)
    {
      return;
    }
    string[] accessors = line.Substring(open + 1, close - open - 1).Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    var parts = new List<string>();
    foreach (string accessor in accessors)
    {
      string word = accessor.Trim();
      // The last word decides, so modifiers such as "private set" still match.
      word = word.Substring(word.LastIndexOf(' ') + 1);
      if (word != "get" && word != "set" && word != "init")
      {
        return;
      }
      parts.Add(string.Join(" ", accessor.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + ";");
    }
    string tail = line.Substring(close + 1).Trim();
    if (parts.Count > 0)
    {
      line = line.Substring(0, open).TrimEnd() + " { " + string.Join(" ", parts) + " }" + (tail.Length > 0 ? " " + tail : "");
    }
  }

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
      string name = line.Substring(at + 1, end - at - 1);
      if (name.Length > 0)
      {
        line = line.Substring(0, at) + name + (CppKeywords.IsReserved(name) || sharedKeywords.Contains(name) ? "_" : "") + line.Substring(end);
      }
    }
  }

  /// <summary>
  /// Makes a field declared in an interface static unless it is already const or static. It is also
  /// made public when no access modifier is found, so "int X = 1;" becomes "public static int X =
  /// 1;".
  /// </summary>
  public static void FixInterfaceField(ref string line)
  {
    string text = line.Trim();
    if (StringUtil.IndexOfWord(text, "const", 0, true) == -1 && StringUtil.IndexOfWord(text, "static", 0, true) == -1)
    {
      text = "static " + text;
    }
    line = StringUtil.GetIndent(line) + (LineClassifier.GetAccessModifier(text).Length == 0 ? "public " : "") + text;
  }

  /// <summary>
  /// A line containing the word event or static is commented out and a note is recorded; the event
  /// note takes precedence.
  /// </summary>
  public static void CheckUnsupportedMember(ref string line, out bool unsupported)
  {
    bool isEvent = StringUtil.IndexOfWord(line, "event", 0, true) > -1;
    unsupported = isEvent || StringUtil.IndexOfWord(line, "static", 0, true) > -1;
    if (unsupported)
    {
      Notes.Add(isEvent ? NoteKind.EventCannotBeConvertedToCPlus : NoteKind.UnsupportedSignature);
      line = Comments.CommentOut(line);
    }
  }

  public static void JoinEventDeclaration(ref string line, List<string> lines, int index)
  {
    // Appends following lines until a ';' appears, stopping at a blank line or a line starting
    // with '{'.
    for (int next = index + 1; StringUtil.IndexOfCode(line, ';', 0) == -1 && next < lines.Count && lines[next].Trim().Length > 0 && !lines[next].Trim().StartsWith("{"); next++)
    {
      line = line.TrimEnd() + " " + lines[next].Trim();
      lines[next] = "ignore";
    }
    // "event T A, B;" becomes one declaration a line.
    string[] parts = StringUtil.SplitTopLevel(line.TrimEnd().TrimEnd(';'), ',', false);
    if (parts.Length > 1 && StringUtil.IndexOfWord(line, "event", 0, true) > -1)
    {
      string first = parts[0].TrimEnd();
      line = first + ";";
      // Inserting in reverse order at index + 1 keeps the source order. "event H A, B, C;" yields
      // lines for A, then B, then C, each prefixed with "event H ".
      for (int i = parts.Length - 1; i > 0; i--)
      {
        lines.Insert(index + 1, first.Substring(0, first.LastIndexOf(' ') + 1) + parts[i].Trim() + ";");
      }
    }
  }

  /// <summary>
  /// Removes the dropped modifiers from the leading modifier run and reports them space-separated
  /// in removed. For example, "public sealed partial class A" leaves "public class A" with removed
  /// "sealed partial".
  /// </summary>
  public static void StripModifiers(ref string line, out string removed)
  {
    removed = "";
    string[] words = line.Trim().Split(' ');
    var kept = new List<string>(words);
    for (int i = 0; i < words.Length && modifierWords.Contains(words[i]); i++)
    {
      // "new" that is last, or that is followed by a non-modifier word containing '(', starts an
      // object creation and ends the modifier run.
      if (words[i] == "new" && (i + 1 >= words.Length || !modifierWords.Contains(words[i + 1]) && words[i + 1].IndexOf('(') > -1))
      {
        break;
      }
      if (Array.IndexOf(droppedModifiers, words[i]) > -1)
      {
        removed += (removed.Length > 0 ? " " : "") + words[i];
        kept.Remove(words[i]);
      }
    }
    if (removed.Length > 0)
    {
      line = StringUtil.GetIndent(line) + string.Join(" ", kept);
    }
  }

  /// <summary>
  /// Replaces null with nullptr and rewrites numeric literals in code. Digit separators are
  /// removed, "2m" becomes "2", "3d" becomes "3.0", "1.5d" becomes "1.5" and "4f" becomes "4.0f".
  /// "2.5f" stays as it is, and hex or binary literals only lose their separators.
  /// </summary>
  public static void FixLiterals(ref string line)
  {
    line = StringUtil.ReplaceWord(line, "null", "nullptr", true, true);
    var result = new StringBuilder();
    bool[] code = StringUtil.CodeMask(line);
    for (int i = 0; i < line.Length; i++)
    {
      char c = line[i];
      // Only a digit that starts a literal is rewritten; digits inside identifiers or after a
      // member access such as "t.1" are copied as they are.
      if (!code[i] || !char.IsDigit(c) || IsIdentifierChar(At(line, i - 1)) || At(line, i - 1) == '.' && !char.IsDigit(At(line, i - 2)) && IsIdentifierChar(At(line, i - 2)))
      {
        result.Append(c);
        continue;
      }
      bool isHex = c == '0' && "xXbB".IndexOf(At(line, i + 1)) > -1;
      int end = isHex ? i + 2 : i;
      // The literal extends over identifier characters, covering suffixes and hex digits, over a
      // '.' followed by a digit, and over an exponent sign after 'e'.
      while (end < line.Length && (IsIdentifierChar(line[end]) || (line[end] == '.' && char.IsDigit(At(line, end + 1))) || ((line[end] == '-' || line[end] == '+') && (At(line, end - 1) == 'e' || At(line, end - 1) == 'E') && !isHex)))
      {
        end++;
      }
      string number = line.Substring(i, end - i).Replace("_", "");
      if (!isHex)
      {
        char suffix = char.ToLowerInvariant(number[number.Length - 1]);
        string digits = number.Substring(0, number.Length - 1);
        // A literal reached through a leading '.', as in ".5f", is not whole, so it gets no ".0".
        bool whole = digits.Length > 0 && digits.IndexOfAny(new[] { '.', 'e', 'E' }) == -1 && At(line, i - 1) != '.';
        if (suffix == 'm')
        {
          number = digits;
        }
        else if (suffix == 'd' && digits.Length > 0 || suffix == 'f' && whole)
        {
          number = digits + (whole ? ".0" : "") + (suffix == 'f' ? "f" : "");
        }
      }
      result.Append(number);
      i = end - 1;
    }
    line = result.ToString();
  }

  /// <summary>
  /// Turns nameof(a.b.C) into the string literal "C", strips checked/unchecked before '(', and
  /// removes a postfix '!' that follows an identifier, ')' or ']'. "x != y" keeps its '!', because
  /// '=' is not among the accepted following characters.
  /// </summary>
  public static void FixExpressions(ref string line)
  {
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, "nameof", index + 1, true)) > -1)
    {
      int open = line.IndexOf('(', index);
      int close = open > -1 ? Brackets.FindClose(line, open) : -1;
      // Only whitespace may separate nameof from its '('.
      if (close > -1 && line.Substring(index + 6, open - index - 6).Trim().Length == 0)
      {
        string name = Brackets.Inner(line, open, close).Trim();
        line = line.Substring(0, index) + "\"" + name.Substring(name.LastIndexOf('.') + 1) + "\"" + line.Substring(close + 1);
      }
    }
    foreach (string keyword in new[] { "checked", "unchecked" })
    {
      index = -1;
      while ((index = StringUtil.IndexOfWord(line, keyword, index + 1, true)) > -1)
      {
        if (At(line, index + keyword.Length) == '(')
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
      if ((IsIdentifierChar(before) || before == ')' || before == ']') && (".;),[\0".IndexOf(after) > -1 || (after == ' ' && At(line, index + 2) != '=')))
      {
        // The decrement makes the next search resume at the character that moved into this
        // position.
        line = line.Remove(index--, 1);
      }
    }
  }

  // Case sections that declare locals get braces: C++ cannot jump past an initialization.
  public static void AdjustSwitch(List<string> lines, int index, ref int switchInsertIndex)
  {
    // The switch body must begin on the next code line with a lone '{'; otherwise nothing is done.
    int openLine = ExprUtil.NextCodeLine(lines, index + 1);
    int endLine = openLine == -1 || lines[openLine].Trim() != "{" ? -1 : BlockScanner.FindBlockEnd(lines, openLine);
    if (endLine == -1)
    {
      return;
    }
    var labels = new List<int>();
    int depth = 0;
    for (int i = openLine + 1; i < endLine; i++)
    {
      string trimmed = lines[i].Trim();
      // Labels are collected only at brace depth 0, so labels of nested switches are ignored.
      if (depth == 0 && (StartsWithWord(trimmed, "case") || trimmed.StartsWith("default:") || trimmed.StartsWith("default :")))
      {
        labels.Add(i);
      }
      depth += BraceBalance(trimmed);
    }
    labels.Add(endLine);
    // Sections are handled last to first so that inserted braces do not shift label positions
    // still to be processed.
    for (int s = labels.Count - 2; s >= 0; s--)
    {
      int first = labels[s] + 1;
      int last = labels[s + 1] - 1;
      while (first <= last && (lines[first].Trim().Length == 0 || StartsWithWord(lines[first].Trim(), "case") || lines[first].Trim().StartsWith("default")))
      {
        first++;
      }
      if (first <= last && lines[first].Trim() != "{" && lines.GetRange(first, last - first + 1).Exists(text => ExprUtil.IsLocalDeclaration(text, out _)))
      {
        string indent = StringUtil.GetIndent(lines[first]);
        // The closing brace is inserted first so that the earlier insert at first cannot shift its
        // position.
        lines.Insert(last + 1, indent + "}");
        lines.Insert(first, indent + "{");
      }
    }
    // Recomputed because the inserted braces moved the end of the switch block.
    switchInsertIndex = BlockScanner.FindBlockEnd(lines, openLine);
  }

  /// <summary>
  /// Net count of '{' minus '}' in the text; "} else {" gives 0.
  /// </summary>
  private static int BraceBalance(string text)
  {
    int depth = 0;
    foreach (char c in text)
    {
      depth += c == '{' ? 1 : c == '}' ? -1 : 0;
    }
    return depth;
  }

  /// <summary>
  /// Adds the space in "using(". The declaration form "using var x = f();" becomes "using (var x =
  /// f())", and the rest of the enclosing block is wrapped in braces.
  /// </summary>
  public static void NormalizeUsingStatement(ref string line, List<string> lines, int index)
  {
    string indent = StringUtil.GetIndent(line);
    string trimmed = line.Trim();
    if (trimmed.StartsWith("using("))
    {
      line = indent + "using (" + trimmed.Substring(6);
      return;
    }
    if (trimmed.StartsWith("using (") || !trimmed.EndsWith(";"))
    {
      return;
    }
    line = indent + "using (" + trimmed.Substring(5).Trim().TrimEnd(';') + ")";
    int depth = 0;
    int end = index + 1;
    // Stops at the first line where the running balance goes negative, which is the closing brace
    // of the enclosing block; "ignore" lines are not counted.
    for (; end < lines.Count && (depth += lines[end].Trim() == "ignore" ? 0 : BraceBalance(lines[end])) >= 0; end++)
    {
    }
    // '}' is inserted before '{' so end is not shifted. With no such line, '}' is appended at the
    // end of the list.
    lines.Insert(end, indent + "}");
    lines.Insert(index + 1, indent + "{");
  }

  /// <summary>
  /// Reports a lambda when "=&gt;" appears in code or a C++ capture list "[&amp;]" or "[]" is
  /// followed by '(', '{' or '-'. A single space after the capture is removed first; only the first
  /// occurrence of each capture is examined.
  /// </summary>
  public static void CheckLambda(ref string line, out bool hasLambda)
  {
    hasLambda = StringUtil.IndexOfCode(line, "=>", 0, true) > -1;
    foreach (string capture in new[] { "[&]", "[]" })
    {
      int index = StringUtil.IndexOfCode(line, capture, 0, true);
      // "[]" preceded by an identifier character, as in "int[]", is an array type, not a capture.
      if (index == -1 || (capture == "[]" && IsIdentifierChar(At(line, index - 1))))
      {
        continue;
      }
      int after = index + capture.Length;
      if (At(line, after) == ' ' && (At(line, after + 1) == '(' || At(line, after + 1) == '{'))
      {
        line = line.Remove(after, 1);
      }
      hasLambda |= "({-".IndexOf(At(line, after)) > -1;
    }
  }

  /// <summary>
  /// Gives a target-typed creation its type from the left side. "std::shared_ptr&lt;Foo&gt; f =
  /// new(1);" becomes "std::shared_ptr&lt;Foo&gt; f = new Foo(1);".
  /// </summary>
  public static void FixObjectCreation(ref string line)
  {
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, "new", index + 1, true)) > -1)
    {
      int after = ExprUtil.SkipSpaces(line, index + 3);
      string left = line.Substring(0, index).TrimEnd();
      // Requires '(' right after new and '=' just before it, so "new Foo(" and "return new(" are
      // left alone.
      if (At(line, after) != '(' || !left.EndsWith("="))
      {
        continue;
      }
      // Keeps only the current statement's declaration before '=', then drops the variable name to
      // leave the type.
      left = left.Substring(left.LastIndexOfAny(new[] { ';', '{', '}' }) + 1).Trim().TrimEnd('=', ' ');
      string type = left.Substring(0, left.Length - Identifiers.LastIdentifier(left, -1).Length).Trim();
      while (type.IndexOf(' ') > -1 && (modifierWords.Contains(type.Substring(0, type.IndexOf(' '))) || type.Substring(0, type.IndexOf(' ')).EndsWith(":")))
      {
        type = type.Substring(type.IndexOf(' ') + 1).Trim();
      }
      type = type.TrimEnd('*', '&', ' ');
      if (type.StartsWith("std::shared_ptr<") && type.EndsWith(">"))
      {
        // 16 is the length of "std::shared_ptr<", and 17 also drops the closing '>'.
        type = type.Substring(16, type.Length - 17);
      }
      // No type can be named for empty, auto or var, so such lines keep new(...).
      if (type.Length > 0 && type != "auto" && type != "var")
      {
        line = line.Substring(0, index) + "new " + type + line.Substring(after);
      }
    }
  }

  /// <summary>
  /// Rewrites the elements between braceStart and braceEnd into a C++ brace list. For dictionaries
  /// "[k] = v" becomes "{k, v}", "default" or "{}" becomes elementType + "()", and empty entries
  /// left by trailing commas are dropped. An invalid range leaves the line unchanged.
  /// </summary>
  public static void ConvertCollectionInitializer(ref string line, string elementType, CollectionKind kind, int braceStart, ref int braceEnd)
  {
    if (braceStart < 0 || braceEnd <= braceStart)
    {
      return;
    }
    var converted = new List<string>();
    foreach (string part in StringUtil.SplitTopLevel(line.Substring(braceStart + 1, braceEnd - braceStart - 1), ',', false))
    {
      string element = part.Trim();
      int keyEnd = element.StartsWith("[") ? Brackets.FindClose(element, 0) : -1;
      int equals = keyEnd > -1 ? element.IndexOf('=', keyEnd) : -1;
      if (kind == CollectionKind.DictionaryType && equals > -1)
      {
        element = "{" + element.Substring(1, keyEnd - 1).Trim() + ", " + element.Substring(equals + 1).Trim() + "}";
      }
      else if (element == "default" || element == "{}")
      {
        element = elementType + "()";
      }
      if (element.Length > 0)
      {
        converted.Add(element);
      }
    }
    string replacement = "{" + string.Join(", ", converted) + "}";
    string before = line.Substring(0, braceStart).TrimEnd();
    // A "()" just before the brace is removed too, with any spaces in between. For a dictionary,
    // "x = Foo() { [1] = a }" becomes "x = Foo{{1, a}}".
    int start = before.EndsWith("()") ? before.Length - 2 : braceStart;
    line = line.Substring(0, start) + replacement + line.Substring(braceEnd + 1);
    // Points braceEnd at the closing brace of the replacement so the caller can continue after it.
    braceEnd = start + replacement.Length - 1;
  }
}
