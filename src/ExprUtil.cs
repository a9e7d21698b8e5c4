/*
 * Scans single lines of source text character by character to classify and pick apart expressions
 * and declarations. It splits type names, finds the operand on either side of an operator, decides
 * whether an expression needs parentheses, locates object initializers and recognizes local
 * declarations. Scanners step over literals with SkipLiteral and over balanced brackets through
 * Brackets, and give -1 or an empty string when nothing matches. The insert methods place
 * generated declarations into an output buffer, in front of the current line, or as a new entry in
 * the line list.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class ExprUtil
{
  /// <summary>
  /// Bare names without type arguments; IsListType strips the arguments before looking a name up.
  /// </summary>
  private static readonly HashSet<string> listTypeNames = new HashSet<string> { "List", "IList", "ICollection", "IEnumerable", "IReadOnlyList", "IReadOnlyCollection", "Collection", "ObservableCollection", "ArrayList", "std::vector", "vector" };
  /// <summary>
  /// Words that can never be a type or variable name, so IsLocalDeclaration and IsDeclaratorStart
  /// reject lines such as "return x;" or "new Foo();".
  /// </summary>
  private static readonly HashSet<string> statementWords = new HashSet<string> { "return", "throw", "new", "goto", "case", "await", "else", "yield", "using", "lock", "delete", "if", "for", "foreach", "while", "do", "switch", "break", "continue", "typeof", "sizeof", "nameof", "default", "is", "as", "in", "out", "ref", "base", "this", "true", "false", "null", "nullptr", "checked", "unchecked", "fixed", "unsafe", "catch", "try", "finally", "get", "set", "add", "remove", "init" };
  /// <summary>
  /// Each modifier carries its trailing space, so only a whole word followed by a space is
  /// stripped.
  /// </summary>
  private static readonly string[] declarationModifiers = { "const ", "readonly ", "static ", "volatile ", "ref ", "scoped " };

  private static bool IsIdentifierChar(char c)
  {
    // '@' is included so verbatim identifiers such as @class scan as one word.
    return char.IsLetterOrDigit(c) || c == '_' || c == '@';
  }

  private static char At(string text, int index)
  {
    // Out-of-range indexes yield '\0', which matches no tested character, so lookaheads need no
    // bounds check.
    return index >= 0 && index < text.Length ? text[index] : '\0';
  }

  /// <summary>
  /// step is +1 or -1; the result can be -1 or text.Length when only whitespace remains in that
  /// direction.
  /// </summary>
  private static int SkipSpace(string text, int i, int step)
  {
    while (i >= 0 && i < text.Length && char.IsWhiteSpace(text[i]))
    {
      i += step;
    }
    return i;
  }

  /// <summary>
  /// Only spaces are skipped here, not tabs, and only forward.
  /// </summary>
  internal static int SkipSpaces(string text, int index)
  {
    while (index < text.Length && text[index] == ' ')
    {
      index++;
    }
    return index;
  }

  public static bool IsOperatorChar(char c)
  {
    return "+-*/%=<>!&|^~?:".IndexOf(c) > -1;
  }

  /// <summary>
  /// Skips blank lines, "ignore" marker lines, line comments, block comment openers and lines
  /// starting with '*'; returns -1 when no line is left. A negative start is treated as 0.
  /// </summary>
  public static int NextCodeLine(List<string> lines, int start)
  {
    for (int i = Math.Max(start, 0); i < lines.Count; i++)
    {
      string trimmed = lines[i].Trim();
      if (trimmed.Length == 0 || trimmed == "ignore" || trimmed.StartsWith("//") || trimmed.StartsWith("/*") || trimmed.StartsWith("*"))
      {
        continue;
      }
      return i;
    }
    return -1;
  }

  public static int NextNonBlankLine(List<string> lines, int start, bool skipComments)
  {
    for (int i = Math.Max(start, 0); i < lines.Count; i++)
    {
      string trimmed = lines[i].Trim();
      if (trimmed.Length == 0 || trimmed == "ignore" || trimmed.StartsWith("//"))
      {
        continue;
      }
      return i;
    }
    return -1;
  }

  public static void SplitType(string type, out string typeName, out string typeArguments, out string arraySuffix)
  {
    string text = (type ?? "").Trim();
    arraySuffix = "";
    // Bracket groups are peeled from the right. Example: "Dictionary<string,int>[ , ]" gives the
    // suffix "[,]" once spaces are removed, then name Dictionary and arguments "<string,int>".
    while (text.EndsWith("]"))
    {
      int open = Brackets.FindOpen(text, text.Length - 1);
      // An opening bracket at index 0 or none at all means there is no type name in front of it,
      // so the peeling stops.
      if (open <= 0)
      {
        break;
      }
      arraySuffix = text.Substring(open) + arraySuffix;
      text = text.Substring(0, open).TrimEnd();
    }
    arraySuffix = arraySuffix.Replace(" ", "");
    SplitBaseType(text, out typeName, out typeArguments);
  }

  public static void SplitBaseType(string type, out string typeName, out string typeArguments)
  {
    string text = (type ?? "").Trim();
    typeArguments = "";
    int angle = text.IndexOf('<');
    // The first '<' is used, so nested arguments stay whole: "A<B<C>>" splits into "A" and
    // "<B<C>>". Text not ending in '>', such as "A<B>.C", is kept entirely as the name.
    if (angle > 0 && text.EndsWith(">"))
    {
      typeArguments = text.Substring(angle).Trim();
      text = text.Substring(0, angle);
    }
    typeName = text.Trim();
  }

  public static bool IsListType(string typeName)
  {
    string name = (typeName ?? "").Trim();
    int angle = name.IndexOf('<');
    if (angle > -1)
    {
      name = name.Substring(0, angle);
    }
    if (listTypeNames.Contains(name))
    {
      return true;
    }
    // Qualified names count when they start with System.Collections and end in a listed name:
    // "System.Collections.Generic.List<int>" yields List.
    int dot = name.LastIndexOf('.');
    return dot > -1 && name.StartsWith("System.Collections") && listTypeNames.Contains(name.Substring(dot + 1));
  }

  public static bool IsArrayType(string typeName)
  {
    string name = (typeName ?? "").Trim();
    // Any name ending in ']' counts, so "int[]" and "byte[,]" are arrays.
    return name == "Array" || name == "System.Array" || name == "std::array" || name.EndsWith("]");
  }

  /// <summary>
  /// Returns true when the expression has whitespace, a comma or an operator character at top
  /// level. Literals, bracket groups, type arguments after an identifier and the tokens "-&gt;",
  /// "::" and "?." are stepped over. Examples: "a + b" is true, "f(a + b)" and "-x" are false,
  /// "(a)+b" is true because the first group does not close at the end.
  /// </summary>
  public static bool NeedsParentheses(string expression)
  {
    string text = (expression ?? "").Trim();
    if (text.Length == 0)
    {
      return false;
    }
    // An expression fully wrapped in one pair of parentheses is already grouped.
    if (text[0] == '(' && Brackets.FindClose(text, 0) == text.Length - 1)
    {
      return false;
    }
    for (int i = 0; i < text.Length; i++)
    {
      char c = text[i];
      if (c == '"' || c == '\'')
      {
        // One is subtracted because the loop increments i again.
        i = SkipLiteral(text, i) - 1;
        continue;
      }
      if (c == '(' || c == '[')
      {
        int close = Brackets.FindClose(text, i);
        if (close == -1)
        {
          // An unbalanced bracket is treated as needing parentheses.
          return true;
        }
        i = close;
        continue;
      }
      if (c == '<' && i > 0 && IsIdentifierChar(text[i - 1]))
      {
        int close = Brackets.FindCloseAngle(text, i);
        // When no closing '>' is found, the '<' falls through and is taken as a comparison
        // operator, giving true.
        if (close > i)
        {
          i = close;
          continue;
        }
      }
      if ((c == '-' && At(text, i + 1) == '>') || (c == ':' && At(text, i + 1) == ':') || (c == '?' && At(text, i + 1) == '.'))
      {
        i++;
        continue;
      }
      if (char.IsWhiteSpace(c) || c == ',' || IsOperatorChar(c))
      {
        // A single leading '!', '-' or '~' is a unary prefix, not a binary operator.
        if (i == 0 && (c == '!' || c == '-' || c == '~'))
        {
          continue;
        }
        return true;
      }
    }
    return false;
  }

  public static string StripParentheses(string expression)
  {
    string text = (expression ?? "").Trim();
    // Repeats while one pair encloses everything: "((a))" becomes "a", while "(a)+(b)" is left as
    // is.
    while (text.Length > 1 && text[0] == '(' && Brackets.FindClose(text, 0) == text.Length - 1)
    {
      text = text.Substring(1, text.Length - 2).Trim();
    }
    return text;
  }

  /// <summary>
  /// Returns the index just past the closing quote, or text.Length when the literal is not closed.
  /// Prefix characters $, @ and L are skipped first; '@' makes the literal verbatim, where
  /// backslash is not an escape and a doubled quote stands for one quote character.
  /// </summary>
  private static int SkipLiteral(string text, int index)
  {
    int i = index;
    bool verbatim = false;
    while (i < text.Length && (text[i] == '$' || text[i] == '@' || text[i] == 'L'))
    {
      verbatim |= text[i] == '@';
      i++;
    }
    if (i >= text.Length)
    {
      return text.Length;
    }
    char quote = text[i];
    for (i++; i < text.Length; i++)
    {
      // The character after a backslash is skipped, so an escaped quote does not end the literal.
      if (!verbatim && text[i] == '\\')
      {
        i++;
      }
      else if (text[i] == quote)
      {
        if (verbatim && i + 1 < text.Length && text[i + 1] == quote)
        {
          i++;
          continue;
        }
        return i + 1;
      }
    }
    return text.Length;
  }

  /// <summary>
  /// Walks left from just before index over one primary expression: bracket groups, literals with
  /// prefixes, identifiers and dots, "::", "-&gt;", type arguments followed by '(' or '.', and
  /// "?."/"!.". Whitespace between the operand and index stays in the result. Example: in "x =
  /// foo.Bar(1) + 2" with index at '+', the result is "foo.Bar(1) ".
  /// </summary>
  public static string OperandBefore(string line, int index, OperandOptions options)
  {
    if (line == null || index <= 0)
    {
      return "";
    }
    int i = SkipSpace(line, Math.Min(index, line.Length) - 1, -1);
    if (i < 0)
    {
      return "";
    }
    int start = i + 1;
    while (i >= 0)
    {
      char c = line[i];
      if (c == ')' || c == ']')
      {
        int open = Brackets.FindOpen(line, i);
        if (open < 0)
        {
          break;
        }
        i = open - 1;
      }
      else if (c == '"' || c == '\'')
      {
        int j = i - 1;
        // Moves left to the matching quote that is not preceded by a backslash; with no match the
        // scan stops.
        while (j >= 0 && !(line[j] == c && (j == 0 || line[j - 1] != '\\')))
        {
          j--;
        }
        if (j < 0)
        {
          break;
        }
        while (j > 0 && (line[j - 1] == '$' || line[j - 1] == '@' || line[j - 1] == 'L'))
        {
          j--;
        }
        i = j - 1;
      }
      else if (IsIdentifierChar(c) || c == '.')
      {
        i--;
      }
      else if (i > 0 && ((c == ':' && line[i - 1] == ':') || (c == '>' && line[i - 1] == '-')))
      {
        i -= 2;
      }
      else if (c == '>' && i + 1 < line.Length && (line[i + 1] == '(' || line[i + 1] == '.'))
      {
        // '>' counts as the end of type arguments only when '(' or '.' follows, as in
        // "Get<int>()"; otherwise it is a comparison and ends the operand.
        int open = Brackets.FindOpenAngle(line, i);
        if (open <= 0 || !IsIdentifierChar(line[open - 1]))
        {
          break;
        }
        i = open - 1;
      }
      else if ((c == '?' || c == '!') && i + 1 < line.Length && line[i + 1] == '.')
      {
        i--;
      }
      else
      {
        break;
      }
      // start always marks the leftmost character accepted so far.
      start = i + 1;
    }
    int k = SkipSpace(line, start - 1, -1);
    foreach (string word in new[] { "new", "await" })
    {
      // A preceding "new" or "await" is pulled into the operand only when it is a whole word and
      // at least one whitespace separates it from the operand, so "renew" never matches.
      if (k + 1 >= word.Length && string.CompareOrdinal(line, k + 1 - word.Length, word, 0, word.Length) == 0 && (k + 1 == word.Length || !IsIdentifierChar(line[k - word.Length])) && k < start - 1)
      {
        start = k + 1 - word.Length;
        break;
      }
    }
    if (start >= index)
    {
      return "";
    }
    return line.Substring(start, Math.Min(index, line.Length) - start);
  }

  /// <summary>
  /// Reads the operand that begins after index: optional "throw ", "await " and "new " (each at
  /// most once, in that order), unary prefixes, a literal, then a chain of names, calls, indexers,
  /// "::", "-&gt;", "?.", "!.", type arguments and a postfix ++ or --. Trailing whitespace is
  /// trimmed and an empty string means no operand.
  /// </summary>
  public static string OperandAfter(string line, int index, OperandOptions options)
  {
    if (line == null || index + 1 >= line.Length)
    {
      return "";
    }
    int i = SkipSpace(line, index + 1, 1);
    int start = i;
    foreach (string word in new[] { "throw ", "await ", "new " })
    {
      if (string.CompareOrdinal(line, i, word, 0, word.Length) == 0)
      {
        i += word.Length;
        i = SkipSpace(line, i, 1);
      }
    }
    // '-' followed by '>' is member access, not a negation, so it ends the prefix run.
    while (i < line.Length && "!-+~*&".IndexOf(line[i]) > -1 && !(line[i] == '-' && At(line, i + 1) == '>'))
    {
      i++;
    }
    if (i < line.Length && (line[i] == '"' || line[i] == '\'' || ((line[i] == '$' || line[i] == '@' || line[i] == 'L') && (At(line, i + 1) == '"' || At(line, i + 1) == '$' || At(line, i + 1) == '@' || At(line, i + 1) == '\''))))
    {
      i = SkipLiteral(line, i);
    }
    while (i < line.Length)
    {
      char c = line[i];
      if (IsIdentifierChar(c) || c == '.')
      {
        i++;
      }
      else if (c == '(' || c == '[' || (c == '{' && i > start && IsIdentifierChar(line[i - 1]) && string.CompareOrdinal(line, start, "new ", 0, 4) == 0))
      {
        int close = Brackets.FindClose(line, i);
        if (close == -1)
        {
          break;
        }
        i = close + 1;
      }
      else if ((c == ':' && At(line, i + 1) == ':') || (c == '-' && At(line, i + 1) == '>') || ((c == '?' || c == '!') && At(line, i + 1) == '.'))
      {
        i += 2;
      }
      else if (c == '<' && i > start && IsIdentifierChar(line[i - 1]))
      {
        int close = Brackets.FindCloseAngle(line, i);
        // Angle contents that are not a type list mean '<' is a comparison, ending the operand
        // there.
        if (close == -1 || !IsTypeList(line.Substring(i + 1, close - i - 1)))
        {
          break;
        }
        i = close + 1;
      }
      else if (c == '"' || c == '\'')
      {
        i = SkipLiteral(line, i);
      }
      else
      {
        break;
      }
    }
    if (i + 1 < line.Length && ((line[i] == '+' && line[i + 1] == '+') || (line[i] == '-' && line[i + 1] == '-')))
    {
      i += 2;
    }
    return i <= start ? "" : line.Substring(start, i - start).TrimEnd();
  }

  /// <summary>
  /// Accepts only identifier characters and type punctuation; anything else, such as '+' or '=',
  /// means the angle brackets enclose no type arguments.
  /// </summary>
  private static bool IsTypeList(string text)
  {
    foreach (char c in text)
    {
      if (!IsIdentifierChar(c) && ",.:<>[]?*& ()".IndexOf(c) == -1)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Classifies a line by its leading keyword: a case or default label, the while tail of a
  /// do-while, another loop or else header, or a plain statement.
  /// </summary>
  public static StatementContext GetStatementContext(string line)
  {
    string trimmed = (line ?? "").Trim();
    if (StringUtil.StartsWithToken(trimmed, 0, "case", false, true) || trimmed.StartsWith("default:") || trimmed.StartsWith("default :"))
    {
      return StatementContext.SwitchBlock;
    }
    string compact = trimmed.TrimStart('}', ' ');
    // A while after a closing brace, or one ending in ';', closes a do-while: "} while (x);" and
    // "while (x);" match, while "while (x)" falls through to OtherBlock.
    if (compact.StartsWith("while") && (trimmed.StartsWith("}") || trimmed.EndsWith(";")) && (compact.Length == 5 || !IsIdentifierChar(compact[5])))
    {
      return StatementContext.DoWhileBlock;
    }
    foreach (string keyword in new[] { "while", "for", "foreach", "else" })
    {
      // The character after the keyword must not continue an identifier, so "for" does not match
      // "foreach" or "format".
      if (trimmed.StartsWith(keyword) && (trimmed.Length == keyword.Length || !IsIdentifierChar(trimmed[keyword.Length])))
      {
        return StatementContext.OtherBlock;
      }
    }
    return StatementContext.Plain;
  }

  /// <summary>
  /// Each nonblank declaration line is trimmed, given the current line's indent and prefixed with a
  /// line break. The text is appended to output when one exists, falling back to state.Output, and
  /// otherwise prepended to line.
  /// </summary>
  public static void InsertBefore(ref string line, StatementContext context, StringBuilder output, string declaration, List<string> lines, int index, out bool inserted, MainPass state, string assignment, string extra)
  {
    inserted = false;
    if (string.IsNullOrWhiteSpace(declaration))
    {
      return;
    }
    if (output == null && state != null)
    {
      output = state.Output;
    }
    string indent = StringUtil.GetIndent(line);
    var text = new StringBuilder();
    foreach (string part in StringUtil.SplitLines(declaration.Trim()))
    {
      if (part.Trim().Length > 0)
      {
        text.Append("\r\n" + indent + part.Trim());
      }
    }
    // On a "} while" line the assignment is placed on its own line one indent unit deeper, just
    // before the closing brace, inside the loop body.
    if (context == StatementContext.DoWhileBlock && assignment.Length > 0 && line.TrimStart().StartsWith("}"))
    {
      line = indent + Preprocessor.IndentUnit + assignment.Trim() + "\r\n" + line;
    }
    if (output != null)
    {
      output.Append(text.ToString());
    }
    else
    {
      // Example: for "    } while (x > 0);" with declaration "int t;" and assignment "t = f();",
      // line becomes the declaration, then the assignment one unit deeper, then the original line.
      line = text.ToString().TrimStart('\r', '\n') + "\r\n" + line;
    }
    inserted = true;
  }

  /// <summary>
  /// Adds the declaration as a new entry right after index (clamped to the end of the list) and
  /// does nothing once inserted is already true.
  /// </summary>
  public static void InsertDeclaration(ref string line, StatementContext context, List<string> lines, int index, string declaration, ref bool inserted, bool beforeLine)
  {
    if (inserted || lines == null || string.IsNullOrWhiteSpace(declaration))
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    if (context == StatementContext.SwitchBlock)
    {
      // Under a case label the declaration is indented one unit further to sit inside the case.
      indent += Preprocessor.IndentUnit;
    }
    lines.Insert(Math.Min(index + 1, lines.Count), indent + declaration.Trim());
    inserted = true;
  }

  /// <summary>
  /// Given the index of "new", skips the type name (dots, "::", '?', type arguments) and any
  /// argument list, and returns the index of a following '{' initializer, else -1. Example: "new
  /// Foo(1) { A = 2 }" gives the index of '{', "new Foo(1)" gives -1.
  /// </summary>
  public static int FindArguments(string line, int newIndex)
  {
    if (newIndex < 0 || string.CompareOrdinal(line, newIndex, "new", 0, 3) != 0)
    {
      return -1;
    }
    int i = SkipSpace(line, newIndex + 3, 1);
    while (i < line.Length)
    {
      char c = line[i];
      if (IsIdentifierChar(c) || c == '.' || c == '?' || (c == ':' && At(line, i + 1) == ':'))
      {
        i += c == ':' ? 2 : 1;
      }
      else if (c == '<')
      {
        int close = Brackets.FindCloseAngle(line, i);
        if (close == -1)
        {
          return -1;
        }
        i = close + 1;
      }
      else
      {
        break;
      }
    }
    i = SkipSpace(line, i, 1);
    if (i < line.Length && line[i] == '(')
    {
      int close = Brackets.FindClose(line, i);
      if (close == -1)
      {
        return -1;
      }
      i = close + 1;
      i = SkipSpace(line, i, 1);
    }
    if (i < line.Length && line[i] == '{')
    {
      return i;
    }
    return -1;
  }

  /// <summary>
  /// argumentsStart must be an opening bracket. The creation's end is its close, or the close of a
  /// directly following '{' group. Returns true only when '.' or "-&gt;" follows the creation,
  /// setting chainStart and chainEnd to the parentheses that wrap it.
  /// </summary>
  public static bool FindInitializer(ref string line, ref int newIndex, ref int argumentsStart, out int chainStart, out int chainEnd)
  {
    chainStart = -1;
    chainEnd = -1;
    if (argumentsStart < 0 || argumentsStart >= line.Length)
    {
      return false;
    }
    int end = Brackets.FindClose(line, argumentsStart);
    if (end == -1)
    {
      return false;
    }
    int next = SkipSpace(line, end + 1, 1);
    if (next < line.Length && line[next] == '{')
    {
      int braceEnd = Brackets.FindClose(line, next);
      if (braceEnd == -1)
      {
        return false;
      }
      end = braceEnd;
    }
    int before = SkipSpace(line, newIndex - 1, -1);
    int after = SkipSpace(line, end + 1, 1);
    // A creation already wrapped in its own parentheses is reused and the line is left unchanged.
    if (before >= 0 && line[before] == '(' && after < line.Length && line[after] == ')' && Brackets.FindClose(line, before) == after)
    {
      if (At(line, after + 1) != '.' && !StringUtil.StartsWithToken(line, after + 1, "->", false, true))
      {
        return false;
      }
      chainStart = before;
      chainEnd = after;
      return true;
    }
    if (At(line, end + 1) != '.' && !StringUtil.StartsWithToken(line, end + 1, "->", false, true))
    {
      return false;
    }
    // Example: "new Foo(){A=1}.Bar()" with newIndex 0 becomes "(new Foo(){A=1}).Bar()". The
    // inserted '(' shifts newIndex and argumentsStart by one, and the ')' lands at end + 2.
    line = line.Insert(end + 1, ")").Insert(newIndex, "(");
    chainStart = newIndex;
    newIndex++;
    argumentsStart++;
    chainEnd = end + 2;
    return true;
  }

  public static bool IsLocalDeclaration(string line, out bool isTuple)
  {
    isTuple = false;
    string text = (line ?? "").Trim();
    bool changed = true;
    // Modifiers are stripped repeatedly so any order and combination works, as in "static readonly
    // int x;".
    while (changed)
    {
      changed = false;
      foreach (string modifier in declarationModifiers)
      {
        if (text.StartsWith(modifier))
        {
          text = text.Substring(modifier.Length).TrimStart();
          changed = true;
        }
      }
    }
    if (text.Length == 0)
    {
      return false;
    }
    if (text.StartsWith("var (") || text.StartsWith("var("))
    {
      isTuple = true;
      return true;
    }
    int i = 0;
    if (text[0] == '(')
    {
      int close = Brackets.FindClose(text, 0);
      if (close == -1)
      {
        return false;
      }
      string[] parts = StringUtil.SplitTopLevel(Brackets.Inner(text, 0, close), ',', false);
      // A tuple needs at least two top-level elements.
      if (parts.Length < 2)
      {
        return false;
      }
      string rest = text.Substring(close + 1).TrimStart();
      bool elementsNamed = true;
      foreach (string part in parts)
      {
        if (part.Trim().IndexOf(' ') == -1)
        {
          elementsNamed = false;
        }
      }
      // When every element has a space, as in "(int a, string b) = f();", the line deconstructs
      // into new variables.
      if (elementsNamed && rest.StartsWith("=") && !rest.StartsWith("=="))
      {
        isTuple = true;
        return true;
      }
      // A name after the parentheses, as in "(int, string) pair = f();", declares a tuple-typed
      // variable.
      if (rest.Length > 0 && IsIdentifierChar(rest[0]))
      {
        isTuple = true;
        return IsDeclaratorStart(rest, 0);
      }
      return false;
    }
    int typeStart = i;
    while (i < text.Length)
    {
      char c = text[i];
      if (IsIdentifierChar(c) || c == '.')
      {
        i++;
      }
      else if (c == ':' && At(text, i + 1) == ':')
      {
        i += 2;
      }
      else if (c == '<')
      {
        int close = Brackets.FindCloseAngle(text, i);
        if (close == -1 || !IsTypeList(text.Substring(i + 1, close - i - 1)))
        {
          return false;
        }
        i = close + 1;
      }
      else if (c == '[')
      {
        int close = Brackets.FindClose(text, i);
        if (close == -1)
        {
          return false;
        }
        string inner = text.Substring(i + 1, close - i - 1);
        // Only empty rank brackets such as [] or [,] belong to a type; "a[3] = 1" is indexing, not
        // a declaration.
        if (inner.Replace(",", "").Trim().Length > 0)
        {
          return false;
        }
        i = close + 1;
      }
      else if (c == '?' || c == '*')
      {
        i++;
      }
      else
      {
        break;
      }
    }
    string typeName = text.Substring(typeStart, i - typeStart);
    // Keywords, numbers and names ending in a dot cannot be types.
    if (typeName.Length == 0 || statementWords.Contains(typeName) || char.IsDigit(typeName[0]) || typeName.EndsWith("."))
    {
      return false;
    }
    // The type must be followed by whitespace, so "x=5;" is rejected here and "x = 5;" fails later
    // because '=' is no name.
    if (i >= text.Length || !char.IsWhiteSpace(text[i]))
    {
      return false;
    }
    i = SkipSpace(text, i, 1);
    return IsDeclaratorStart(text, i);
  }

  /// <summary>
  /// Checks for a name that is no keyword and does not start with a digit, followed by the end of
  /// the text, ';', ',' or '='. Example: "x = 1" is true, while "x == 1" and "x =&gt; y" are false.
  /// </summary>
  private static bool IsDeclaratorStart(string text, int i)
  {
    int nameStart = i;
    while (i < text.Length && IsIdentifierChar(text[i]))
    {
      i++;
    }
    if (i == nameStart || char.IsDigit(text[nameStart]) || statementWords.Contains(text.Substring(nameStart, i - nameStart)))
    {
      return false;
    }
    i = SkipSpace(text, i, 1);
    if (i >= text.Length)
    {
      return true;
    }
    char next = text[i];
    return next == ';' || next == ',' || (next == '=' && At(text, i + 1) != '=' && At(text, i + 1) != '>');
  }
}
