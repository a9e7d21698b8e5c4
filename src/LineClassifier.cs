/*
 * Classifies single lines of C# source text and pulls pieces out of them, such as names,
 * modifiers, parameter ranges, accessors and generic constraints, using lexical scans rather than
 * a parser. Most methods trim the line and use GetModifiers to skip leading attribute sections and
 * modifier words. They then look at the first remaining word and at where the first '(', '=' and
 * '{' fall, as found by ParameterOpen and the StringUtil helpers. Classify is a chain of checks
 * whose order decides the result, since an earlier match always wins. Apart from the read-only
 * word tables, the only outside effects are RegisterTypeName, which records names through
 * LinePreScan, and CheckUnsupported, which adds entries to Notes.
 */
using System.Collections.Generic;

internal static class LineClassifier
{
  /// <summary>
  /// Words GetModifiers may strip from the front of a line. A word is taken only when a space
  /// follows it directly, so a call such as new(...) stays in the body.
  /// </summary>
  private static readonly string[] MemberModifiers = { "public", "private", "protected", "internal", "static", "abstract", "sealed", "partial", "readonly", "unsafe", "new", "virtual", "override", "extern", "async", "file", "required", "const", "volatile", "fixed" };
  /// <summary>
  /// GetAccessModifier returns the first of these in the line's own order, not in the order of this
  /// array.
  /// </summary>
  private static readonly string[] AccessModifiers = { "public", "private", "protected", "internal" };
  /// <summary>
  /// IsMethodHeader rejects a line whose first word after modifiers is one of these. IsDeclaration
  /// rejects them too, except "var", which can begin a local declaration.
  /// </summary>
  private static readonly string[] StatementKeywords = { "return", "throw", "goto", "yield", "await", "new", "case", "else", "using", "lock", "delete", "typeof", "sizeof", "if", "while", "for", "foreach", "switch", "do", "try", "catch", "finally", "break", "continue", "var", "default", "checked", "unchecked", "fixed", "base", "this" };
  /// <summary>
  /// ShouldSkip returns true when any of these appears in the line as a whole word.
  /// </summary>
  private static readonly string[] UnsupportedWords = { "__arglist", "__makeref", "__reftype", "__refvalue" };

  /// <summary>
  /// Returns the first kind whose check passes, so the order of the checks matters. hasBody says a
  /// block follows on later lines, which turns a bodyless signature into a method header.
  /// isTupleMember is set only for a tuple-typed field or property.
  /// </summary>
  public static LineKind Classify(string line, bool hasBody, string className, out bool isTupleMember)
  {
    isTupleMember = false;
    string text = line.Trim();
    // Blank lines, comments and preprocessor lines are settled before any keyword scanning.
    if (text.Length == 0 || text.StartsWith("//") || text.StartsWith("#"))
    {
      return LineKind.Other;
    }
    if (StringUtil.StartsWithToken(text, 0, "namespace", true, true))
    {
      return LineKind.NamespaceStatement;
    }
    // The '(' test keeps using statements such as "using (var s = Open())" out of the directive
    // kind.
    if ((StringUtil.StartsWithToken(text, 0, "using", true, true) || StringUtil.StartsWithToken(text, 0, "global using", true, true)) && text.IndexOf('(') == -1)
    {
      return LineKind.UsingDirective;
    }
    // rest points past attributes and modifiers. For "public static class Foo" the modifiers are
    // [public, static] and keyword is "class".
    List<string> modifiers = GetModifiers(text, out int rest);
    string body = text.Substring(rest);
    string keyword = Identifiers.FirstWord(body, 0);
    switch (keyword)
    {
      case "class":
        return LineKind.ClassHeader;
      case "struct":
        return LineKind.StructureHeader;
      case "interface":
        return LineKind.InterfaceHeader;
      case "enum":
        return LineKind.EnumHeader;
      case "record":
        return LineKind.RecordHeader;
      case "delegate":
        return LineKind.DelegateDeclaration;
      case "event":
        // An event counts as custom when accessors follow in a block or appear on the same line.
        // "public event EventHandler Changed;" with no body is a plain declaration.
        return hasBody || body.IndexOf('{') > -1 ? LineKind.CustomEventHeader : LineKind.EventDeclaration;
    }
    // A body that starts with '(' has a tuple type. For "(int a, int b) Get()" the name Get is
    // followed by '(' so the line is a method. For "(int, string) pair;" it is a field and
    // isTupleMember is set.
    if (body.StartsWith("("))
    {
      int tupleEnd = Brackets.FindClose(body, 0);
      // If the tuple never closes, afterTuple and memberName are empty, and the line falls through
      // to the field or property result.
      string afterTuple = tupleEnd == -1 ? "" : body.Substring(tupleEnd + 1).TrimStart();
      string memberName = Identifiers.FirstIdentifier(afterTuple, 0);
      if (memberName.Length > 0 && afterTuple.Substring(memberName.Length).TrimStart().StartsWith("("))
      {
        return hasBody ? LineKind.MethodHeader : LineKind.AbstractMethodHeader;
      }
      isTupleMember = true;
      return afterTuple.IndexOf('{') > -1 || hasBody ? LineKind.AutomaticProperty : LineKind.FieldDeclaration;
    }
    int parenIndex = ParameterOpen(body);
    int equalsIndex = StringUtil.IndexOfCode(body, '=', 0);
    int braceIndex = StringUtil.IndexOfCode(body, '{', 0);
    // An '=' followed by '>' marks an expression body rather than an initializer.
    bool isExpressionBody = equalsIndex > -1 && equalsIndex + 1 < body.Length && body[equalsIndex + 1] == '>';
    // The '(' counts as a parameter list only when it comes before any '{' and before any '=' that
    // does not begin "=>".
    if (parenIndex > -1 && (equalsIndex == -1 || parenIndex < equalsIndex || isExpressionBody) && (braceIndex == -1 || parenIndex < braceIndex))
    {
      // An extern signature with no body, such as a platform invoke, is its own kind.
      if (modifiers.Contains("extern") && !hasBody)
      {
        return LineKind.APIDeclaration;
      }
      if (hasBody || isExpressionBody)
      {
        return LineKind.MethodHeader;
      }
      // A bodyless partial signature is the defining part. The implementing part has a body and
      // was already returned as MethodHeader.
      if (modifiers.Contains("partial"))
      {
        return LineKind.PartialMethodDefinition;
      }
      // Other bodyless signatures must end with ';' to count as abstract or interface members;
      // anything else is Other.
      if (text.EndsWith(";"))
      {
        return LineKind.AbstractMethodHeader;
      }
      return LineKind.Other;
    }
    // A '{' before any '=' means accessors written on the same line.
    if (braceIndex > -1 && (equalsIndex == -1 || braceIndex < equalsIndex))
    {
      int braceEnd = Brackets.FindClose(body, braceIndex);
      // The accessor text runs from '{' to its matching '}', or to the end of the body if no match
      // is found.
      string accessors = braceEnd == -1 ? body.Substring(braceIndex) : body.Substring(braceIndex, braceEnd - braceIndex + 1);
      GetAccessors(accessors, out bool hasGetter, out bool hasSetter);
      // "int X { get; private set; }" is an automatic property. "int X { get { return x; } }" has
      // an inner '{' and becomes a MethodHeader. An abstract property is reported as
      // AbstractMethodHeader.
      if ((hasGetter || hasSetter) && accessors.IndexOf('{', 1) == -1 && StringUtil.IndexOfCode(accessors, "=>", 0, true) == -1)
      {
        return modifiers.Contains("abstract") ? LineKind.AbstractMethodHeader : LineKind.AutomaticProperty;
      }
      return LineKind.MethodHeader;
    }
    // With a block following and no parameter list, the line is a property header ending in a
    // name, or an indexer ending in ']' that contains this.
    if (hasBody && (Identifiers.LastIdentifier(body, -1).Length > 0 || body.EndsWith("]") && StringUtil.IndexOfWord(body, Keywords.This, 0, true) > -1))
    {
      return LineKind.MethodHeader;
    }
    // A field needs ScanType to read a type and leave text after it. For "int count = 0;" typeEnd
    // is 3 and the name follows.
    if (text.EndsWith(";") || equalsIndex > -1)
    {
      int typeEnd = DeclarationConverter.ScanType(body, 0);
      if (typeEnd > 0 && typeEnd < body.Length)
      {
        return LineKind.FieldDeclaration;
      }
    }
    return LineKind.Other;
  }

  /// <summary>
  /// Returns only the first access word, so "protected internal" gives "protected". It returns an
  /// empty string when the line has none.
  /// </summary>
  public static string GetAccessModifier(string line)
  {
    foreach (string modifier in GetModifiers(line.Trim(), out _))
    {
      if (System.Array.IndexOf(AccessModifiers, modifier) > -1)
      {
        return modifier;
      }
    }
    return "";
  }

  public static bool HasAccessModifier(string line)
  {
    return GetAccessModifier(line).Length > 0;
  }

  /// <summary>
  /// Besides the fixed word list, a line is skipped when its first whole-word "dynamic" is at the
  /// same index as the first "dynamic" found by IndexOfCode.
  /// </summary>
  public static bool ShouldSkip(string line)
  {
    foreach (string word in UnsupportedWords)
    {
      if (StringUtil.IndexOfWord(line, word, 0, true) > -1)
      {
        return true;
      }
    }
    int dynamic = StringUtil.IndexOfWord(line, "dynamic", 0, true);
    return dynamic > -1 && dynamic == StringUtil.IndexOfCode(line, "dynamic", 0, true);
  }

  /// <summary>
  /// Matches add or remove accessors written bare, with a block or with an expression body. It also
  /// matches an event declaration that has braces on the same line.
  /// </summary>
  public static bool IsEventAccessor(string line)
  {
    string text = line.Trim().TrimEnd(';').Trim();
    if (StringUtil.StartsWithToken(text, 0, "add", true, true) || StringUtil.StartsWithToken(text, 0, "remove", true, true))
    {
      // The offsets 3 and 6 are the lengths of "add" and "remove". The semicolon was trimmed
      // earlier, so "add;" leaves rest empty.
      string rest = text.Substring(text.StartsWith("add") ? 3 : 6).TrimStart();
      return rest.Length == 0 || rest.StartsWith("{") || rest.StartsWith("=>");
    }
    GetModifiers(text, out int start);
    return StringUtil.StartsWithToken(text.Substring(start), 0, "event", true, true) && text.IndexOf('{') > -1;
  }

  public static bool IsTypeDeclaration(LineKind kind)
  {
    return kind == LineKind.ClassHeader || kind == LineKind.StructureHeader || kind == LineKind.InterfaceHeader || kind == LineKind.EnumHeader || kind == LineKind.RecordHeader || kind == LineKind.DelegateDeclaration;
  }

  /// <summary>
  /// True when the declaration begins with a closed parenthesized group followed by an identifier,
  /// as in "(int, int) Swap(...)" or a tuple-typed field.
  /// </summary>
  public static bool ReturnsTuple(string line)
  {
    string text = line.Trim();
    GetModifiers(text, out int start);
    string body = text.Substring(start);
    if (!body.StartsWith("("))
    {
      return false;
    }
    int close = Brackets.FindClose(body, 0);
    return close > -1 && Identifiers.FirstIdentifier(body.Substring(close + 1).TrimStart(), 0).Length > 0;
  }

  /// <summary>
  /// Reports parameter lists that contain __arglist, a "delegate*" function pointer, or a parameter
  /// whose type is a tuple. For example "void F(ref (int, int) p)" returns true.
  /// </summary>
  public static bool HasUnsupportedSignature(string line)
  {
    int open = GetParameterStart(line);
    if (open == -1)
    {
      return false;
    }
    int close = Brackets.FindClose(line, open);
    string parameters = close == -1 ? line.Substring(open + 1) : line.Substring(open + 1, close - open - 1);
    if (StringUtil.IndexOfWord(parameters, "__arglist", 0, true) > -1 || parameters.Contains("delegate*"))
    {
      return true;
    }
    foreach (string parameter in StringUtil.SplitTopLevel(parameters, ',', false))
    {
      string trimmed = parameter.Trim();
      // Parameter modifiers are peeled in the listed order, each at most once, so "this ref" loses
      // both words before the '(' test.
      foreach (string modifier in new[] { "this ", "ref ", "out ", "in ", "params " })
      {
        if (trimmed.StartsWith(modifier))
        {
          trimmed = trimmed.Substring(modifier.Length).TrimStart();
        }
      }
      if (trimmed.StartsWith("("))
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Without a parameter list, as for a property or indexer, the name is the last identifier before
  /// the first '{', '=' or ';'. With one, "operator +(Vec a, Vec b)" gives "operator+", "T
  /// Get&lt;T&gt;(T x)" gives "Get" once the type arguments are cut, and "~Foo()" gives "~Foo".
  /// </summary>
  public static string GetMethodName(string line)
  {
    string text = line.Trim();
    int open = GetParameterStart(text);
    if (open == -1)
    {
      int end = text.Length;
      foreach (char stop in new[] { '{', '=', ';' })
      {
        int stopIndex = StringUtil.IndexOfCode(text, stop, 0);
        if (stopIndex > -1 && stopIndex < end)
        {
          end = stopIndex;
        }
      }
      string header = text.Substring(0, end).TrimEnd();
      // An indexer has no name of its own, so it reports the this keyword.
      if (header.EndsWith("]") && StringUtil.IndexOfWord(header, Keywords.This, 0, true) > -1)
      {
        return Keywords.This;
      }
      return Identifiers.LastIdentifier(header, -1);
    }
    string beforeParen = text.Substring(0, open).TrimEnd();
    int operatorIndex = StringUtil.IndexOfWord(beforeParen, Keywords.Operator, 0, true);
    if (operatorIndex > -1)
    {
      return Keywords.Operator + beforeParen.Substring(operatorIndex + Keywords.Operator.Length).Trim();
    }
    if (beforeParen.EndsWith(">"))
    {
      int angle = Brackets.FindOpen(beforeParen, beforeParen.Length - 1);
      // angle > 0 makes sure some name text comes before the type argument list.
      if (angle > 0)
      {
        beforeParen = beforeParen.Substring(0, angle).TrimEnd();
      }
    }
    string name = Identifiers.LastIdentifier(beforeParen, -1);
    if (beforeParen.EndsWith("~" + name))
    {
      return "~" + name;
    }
    return name;
  }

  public static string GetDelegateName(string line)
  {
    return GetMethodName(line);
  }

  public static string GetClassName(string line)
  {
    return GetTypeName(line, "class");
  }

  public static string GetStructName(string line)
  {
    return GetTypeName(line, "struct");
  }

  public static string GetInterfaceName(string line)
  {
    return GetTypeName(line, "interface");
  }

  public static string GetEnumName(string line)
  {
    return GetTypeName(line, "enum");
  }

  /// <summary>
  /// Records the type name together with its declaring keyword and the qualified name of the
  /// current enclosing class. Empty names are ignored.
  /// </summary>
  public static void RegisterTypeName(string line, string name)
  {
    if (name.Length == 0)
    {
      return;
    }
    GetModifiers(line.Trim(), out int start);
    string keyword = Identifiers.FirstWord(line.Trim().Substring(start), 0);
    LinePreScan.Register(name, keyword, ClassContext.Current.QualifiedName);
  }

  /// <summary>
  /// For "class Map&lt;TKey, TValue&gt; where TKey : notnull" this gives typeParameters [TKey,
  /// TValue] and constraints {TKey: [notnull]}. The last identifier of each entry in the angle list
  /// is kept as the name.
  /// </summary>
  public static void GetTypeParameterConstraints(string line, out List<string> typeParameters, out Dictionary<string, List<string>> constraints)
  {
    typeParameters = new List<string>();
    constraints = new Dictionary<string, List<string>>();
    string text = line.Trim();
    GetModifiers(text, out int start);
    string body = text.Substring(start);
    string keyword = Identifiers.FirstWord(body, 0);
    string afterKeyword = body.Substring(keyword.Length).TrimStart();
    string name = Identifiers.FirstIdentifier(afterKeyword, 0);
    string afterName = afterKeyword.Substring(name.Length).TrimStart();
    if (afterName.StartsWith("<"))
    {
      int close = Brackets.FindCloseAngle(afterName, 0);
      if (close > -1)
      {
        foreach (string parameter in StringUtil.SplitTopLevel(afterName.Substring(1, close - 1), ',', false))
        {
          string parameterName = Identifiers.LastIdentifier(parameter.Trim(), -1);
          if (parameterName.Length > 0)
          {
            typeParameters.Add(parameterName);
          }
        }
      }
    }
    ParseWhereClauses(text, constraints);
  }

  /// <summary>
  /// Each clause runs from just after "where" (5 characters) to the next whole-word "where", or to
  /// the end. Trailing '{', ';' and spaces are trimmed, and the clause is split at its first ':'.
  /// Clauses with no ':' are ignored, and a later clause for the same parameter replaces an earlier
  /// one.
  /// </summary>
  internal static void ParseWhereClauses(string text, Dictionary<string, List<string>> constraints)
  {
    int whereIndex = StringUtil.IndexOfWord(text, "where", 0, true);
    while (whereIndex > -1)
    {
      int nextWhere = StringUtil.IndexOfWord(text, "where", whereIndex + 5, true);
      string clause = (nextWhere == -1 ? text.Substring(whereIndex + 5) : text.Substring(whereIndex + 5, nextWhere - whereIndex - 5)).Trim().TrimEnd('{', ';', ' ');
      int colon = clause.IndexOf(':');
      if (colon > -1)
      {
        string parameter = clause.Substring(0, colon).Trim();
        var list = new List<string>();
        foreach (string constraint in StringUtil.SplitTopLevel(clause.Substring(colon + 1), ',', false))
        {
          if (constraint.Trim().Length > 0)
          {
            list.Add(constraint.Trim());
          }
        }
        constraints[parameter] = list;
      }
      whereIndex = nextWhere;
    }
  }

  /// <summary>
  /// "await foreach (" sets both results. isAwaitForEach is cleared when the line is not a foreach,
  /// so "await Task.Delay(1);" gives false for both.
  /// </summary>
  public static bool IsForEach(string line, out bool isAwaitForEach)
  {
    string text = line.Trim();
    isAwaitForEach = StringUtil.StartsWithToken(text, 0, "await", true, true);
    if (isAwaitForEach)
    {
      text = text.Substring("await".Length).TrimStart();
    }
    bool isForEach = StringUtil.StartsWithToken(text, 0, "foreach", true, true) && text.Substring("foreach".Length).TrimStart().StartsWith("(");
    isAwaitForEach &= isForEach;
    return isForEach;
  }

  /// <summary>
  /// Examines the pattern of a case label after cutting off the when guard and the label colon.
  /// "case int n:" sets isPatternVariable. "case Point(0, 0):" and "case (1, 2):" set
  /// isPositionalPattern. Empty, string and char patterns set neither flag.
  /// </summary>
  public static void CheckCasePattern(string line, out bool isPatternVariable, out bool isPositionalPattern)
  {
    isPatternVariable = false;
    isPositionalPattern = false;
    string text = line.Trim();
    if (!StringUtil.StartsWithToken(text, 0, "case", true, true))
    {
      return;
    }
    string pattern = text.Substring("case".Length).Trim();
    int whenIndex = StringUtil.IndexOfWord(pattern, "when", 0, true);
    if (whenIndex > -1)
    {
      pattern = pattern.Substring(0, whenIndex);
    }
    // Double colons are skipped so that an alias-qualified name such as global::X is not cut.
    int colon = FindLabelColon(pattern);
    if (colon > -1)
    {
      pattern = pattern.Substring(0, colon);
    }
    pattern = pattern.Trim();
    if (pattern.Length == 0 || pattern.StartsWith("\"") || pattern.StartsWith("'"))
    {
      return;
    }
    int typeEnd = DeclarationConverter.ScanType(pattern, 0);
    if (pattern.StartsWith("("))
    {
      // A parenthesized pattern counts as positional only with two or more top-level elements, so
      // "(1)" does not.
      isPositionalPattern = StringUtil.SplitTopLevel(Brackets.Inner(pattern, 0), ',', false).Length > 1;
      return;
    }
    if (typeEnd > 0 && typeEnd < pattern.Length)
    {
      string after = pattern.Substring(typeEnd).Trim();
      if (after.StartsWith("("))
      {
        isPositionalPattern = true;
      }
      else if (Identifiers.IsSimpleName(after))
      {
        isPatternVariable = true;
      }
    }
  }

  /// <summary>
  /// A stricter test than Classify. After the parameter list, only a where clause or a lone '{' may
  /// follow. A constructor matches when the text before '(' equals className. Otherwise ScanType
  /// must find a return type followed by a simple name, with type arguments removed, so
  /// "List&lt;int&gt; Build&lt;T&gt;(T x)" matches on "Build".
  /// </summary>
  public static bool IsMethodHeader(string line, string className)
  {
    string text = line.Trim();
    if (text.EndsWith(";") || text.Length == 0)
    {
      return false;
    }
    GetModifiers(text, out int start);
    string body = text.Substring(start);
    string firstWord = Identifiers.FirstWord(body, 0);
    if (System.Array.IndexOf(StatementKeywords, firstWord) > -1)
    {
      return false;
    }
    int open = ParameterOpen(body);
    if (open == -1)
    {
      return false;
    }
    int close = Brackets.FindClose(body, open);
    if (close == -1)
    {
      return false;
    }
    string after = body.Substring(close + 1).Trim();
    if (after.Length > 0 && !StringUtil.StartsWithToken(after, 0, "where", true, true) && after != "{")
    {
      return false;
    }
    string beforeParen = body.Substring(0, open).TrimEnd();
    if (className.Length > 0 && beforeParen == className)
    {
      return true;
    }
    int typeEnd = DeclarationConverter.ScanType(beforeParen, 0);
    if (typeEnd <= 0 || typeEnd >= beforeParen.Length)
    {
      return false;
    }
    string name = beforeParen.Substring(typeEnd).Trim();
    int angle = name.IndexOf('<');
    if (angle > 0)
    {
      name = name.Substring(0, angle);
    }
    return Identifiers.IsSimpleName(name);
  }

  /// <summary>
  /// Detects an event subscription (+= for AddHandlerStatement, -= otherwise). "button.Click += new
  /// EventHandler(OnClick);" returns true. "count += step;" returns false because outside designer
  /// methods the target needs a dot. In a designer method, a bare method name that is not a known
  /// variable also counts as a handler.
  /// </summary>
  public static bool IsStatementOfKind(string line, SpecialStatement kind, bool inDesignerMethod)
  {
    string operatorText = kind == SpecialStatement.AddHandlerStatement ? "+=" : "-=";
    int operatorIndex = StringUtil.IndexOfCode(line, operatorText, 0, true);
    if (operatorIndex == -1)
    {
      return false;
    }
    string target = line.Substring(0, operatorIndex).Trim();
    // Adding 2 skips either operator, since both are two characters long.
    string handler = line.Substring(operatorIndex + 2).Trim().TrimEnd(';').Trim();
    if (target.IndexOf('.') == -1 && !inDesignerMethod)
    {
      return false;
    }
    if (TextUtil.StartsWithCode(handler, Keywords.New + " "))
    {
      string created = Identifiers.FirstIdentifier(handler.Substring(Keywords.New.Length).TrimStart(), 0);
      return created.EndsWith("Handler") || created.EndsWith("EventHandler");
    }
    if (!inDesignerMethod)
    {
      return false;
    }
    string handlerName = handler.StartsWith(Keywords.This + ".") ? handler.Substring(Keywords.This.Length + 1) : handler;
    return Identifiers.IsSimpleName(handlerName) && SymbolTable.Current.FindVariable(handlerName) == null;
  }

  /// <summary>
  /// Adds one note for each kind of construct found. Several notes can come from one line.
  /// </summary>
  public static void CheckUnsupported(string line)
  {
    if (StringUtil.IndexOfWord(line, "dynamic", 0, true) > -1)
    {
      Notes.Add(NoteKind.DynamicType);
    }
    if (StringUtil.IndexOfWord(line, "goto case", 0, true) > -1 || StringUtil.IndexOfWord(line, "goto default", 0, true) > -1)
    {
      Notes.Add(NoteKind.GotoCaseStatement);
    }
    if (StringUtil.IndexOfWord(line, "checked(", 0, true) > -1 || StringUtil.IndexOfWord(line, "unchecked(", 0, true) > -1)
    {
      Notes.Add(NoteKind.CheckedExpression);
    }
  }

  /// <summary>
  /// Skips leading whitespace and any "[...]" attribute sections, so a '(' inside an attribute
  /// argument is not taken. The result is an index into the original line, or -1 if an attribute
  /// never closes.
  /// </summary>
  public static int GetParameterStart(string line)
  {
    int start = line.Length - line.TrimStart().Length;
    while (start < line.Length && line[start] == '[')
    {
      int close = Brackets.FindClose(line, start);
      if (close == -1)
      {
        return -1;
      }
      start = close + 1;
    }
    int open = ParameterOpen(line.Substring(start));
    return open == -1 ? -1 : open + start;
  }

  /// <summary>
  /// parameterEnd is the index of ')', which is exclusive. Both values are -1 when the list does
  /// not close.
  /// </summary>
  public static void GetParameterRange(string line, int openIndex, out int parameterStart, out int parameterEnd)
  {
    int close = Brackets.FindClose(line, openIndex);
    parameterStart = close == -1 ? -1 : openIndex + 1;
    parameterEnd = close;
  }

  /// <summary>
  /// An init accessor counts as a setter.
  /// </summary>
  public static void GetAccessors(string braceText, out bool hasGetter, out bool hasSetter)
  {
    hasGetter = StringUtil.IndexOfWord(braceText, Keywords.Get, 0, true) > -1;
    hasSetter = StringUtil.IndexOfWord(braceText, Keywords.Set, 0, true) > -1 || StringUtil.IndexOfWord(braceText, "init", 0, true) > -1;
  }

  /// <summary>
  /// Each flag needs an exact match of the whole trimmed line. Inside an enum the word is blanked,
  /// so only braces are recognized there. "};" also counts as a closing brace, "break;" sets
  /// isBreakOut and "continue;" sets isOther.
  /// </summary>
  public static void ClassifyBlockKeyword(string line, bool inEnum, out bool isBlockKeyword, out bool isTry, out bool isCatch, out bool isFinally, out bool isElse, out bool isDo, out bool isChecked, out bool isUnchecked, out bool isUnsafe, out bool isOpenBrace, out bool isCloseBrace, out bool isBreakOut, out bool isOther)
  {
    string text = line.Trim();
    string word = inEnum ? "" : text;
    isOpenBrace = text == "{";
    isCloseBrace = text == "}" || text == "};";
    isTry = word == "try";
    isCatch = word == "catch";
    isFinally = word == "finally";
    isElse = word == "else";
    isDo = word == "do";
    isChecked = word == "checked";
    isUnchecked = word == "unchecked";
    isUnsafe = word == "unsafe";
    isBreakOut = word == Keywords.Break + ";";
    isOther = word == Keywords.Continue + ";";
    isBlockKeyword = isOpenBrace || isCloseBrace || isTry || isCatch || isFinally || isElse || isDo || isChecked || isUnchecked || isUnsafe || isBreakOut || isOther;
  }

  /// <summary>
  /// Checks that "await" at index is a standalone operator. The character before it must not be a
  /// '.', letter, digit or '_', whitespace must follow, and an operand must start after that. "x =
  /// await Task.Delay(1)" returns true and "await;" returns false.
  /// </summary>
  public static bool IsAwaitAt(string line, int index)
  {
    if (index > 0 && (line[index - 1] == '.' || char.IsLetterOrDigit(line[index - 1]) || line[index - 1] == '_'))
    {
      return false;
    }
    int after = index + "await".Length;
    if (after >= line.Length || !char.IsWhiteSpace(line[after]))
    {
      return false;
    }
    string rest = line.Substring(after).TrimStart();
    return rest.Length > 0 && (char.IsLetter(rest[0]) || rest[0] == '_' || rest[0] == '(' || rest[0] == '@');
  }

  /// <summary>
  /// Statement keywords other than var rule the line out before the full parse is tried.
  /// </summary>
  public static bool IsDeclaration(string line)
  {
    string text = line.Trim();
    string firstWord = Identifiers.FirstWord(text, 0);
    if (System.Array.IndexOf(StatementKeywords, firstWord) > -1 && firstWord != "var")
    {
      return false;
    }
    return DeclarationConverter.ParseDeclaration(text, false, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _);
  }

  /// <summary>
  /// Returns the resolved name with its type arguments and array suffix joined, or an empty string
  /// when the type is not resolved.
  /// </summary>
  public static string GetTypeOfExpression(string expression)
  {
    if (TypeResolver.TryGetType(expression.Trim(), out string typeName, out string typeArguments, out string arraySuffix, false, true))
    {
      return typeName + typeArguments + arraySuffix;
    }
    return "";
  }

  /// <summary>
  /// "public event EventHandler&lt;Args&gt; Changed = null;" gives delegateType
  /// "EventHandler&lt;Args&gt;" and eventName "Changed". Both stay empty when the line has no event
  /// word.
  /// </summary>
  public static void ParseEvent(string line, out string eventName, out string delegateType)
  {
    eventName = "";
    delegateType = "";
    string text = line.Trim().TrimEnd(';').Trim();
    int eventIndex = StringUtil.IndexOfWord(text, "event", 0, true);
    if (eventIndex == -1)
    {
      return;
    }
    string rest = text.Substring(eventIndex + "event".Length).TrimStart();
    int typeEnd = DeclarationConverter.ScanType(rest, 0);
    delegateType = rest.Substring(0, typeEnd).Trim();
    string declarator = rest.Substring(typeEnd).Trim();
    int equalsIndex = declarator.IndexOf('=');
    eventName = (equalsIndex > -1 ? declarator.Substring(0, equalsIndex) : declarator).Trim();
  }

  /// <summary>
  /// True for var, the discard, patterns that start with one of "({[&lt;&gt;", and patterns
  /// combined with or or and. null constants return false.
  /// </summary>
  public static bool IsTypePattern(string pattern)
  {
    string text = pattern.Trim();
    if (text.Length == 0 || text == "null" || text == Keywords.Nullptr)
    {
      return false;
    }
    return text == "var" || text == "_" || "({[<>".IndexOf(text[0]) > -1 || StringUtil.IndexOfWord(text, "or", 0, true) > -1 || StringUtil.IndexOfWord(text, "and", 0, true) > -1;
  }

  /// <summary>
  /// Takes the first whole-word "in" whose preceding text has balanced brackets. So "foreach (var
  /// (a, b) in pairs)" returns "var (a, b)" and sets inIndex to that "in".
  /// </summary>
  public static string GetForEachVariable(string line, int openParen, out int inIndex)
  {
    inIndex = -1;
    if (openParen == -1)
    {
      return "";
    }
    int search = openParen;
    while ((search = StringUtil.IndexOfWord(line, "in", search + 1, true)) > -1)
    {
      string between = line.Substring(openParen + 1, search - openParen - 1);
      if (Depth(between) == 0)
      {
        inIndex = search;
        return between.Trim();
      }
    }
    return "";
  }

  /// <summary>
  /// "[Test] public async Task Run()" gives [public, async] and rest at "Task". A modifier at the
  /// very end of the text, or one not followed by a space, stops the scan. An attribute that never
  /// closes ends attribute skipping.
  /// </summary>
  internal static List<string> GetModifiers(string text, out int rest)
  {
    var modifiers = new List<string>();
    int index = 0;
    while (index < text.Length && text[index] == '[')
    {
      int close = Brackets.FindClose(text, index);
      if (close == -1)
      {
        break;
      }
      index = ExprUtil.SkipSpaces(text, close + 1);
    }
    while (true)
    {
      string word = Identifiers.FirstWord(text, index);
      int end = index + word.Length;
      if (word.Length == 0 || System.Array.IndexOf(MemberModifiers, word) == -1 || end >= text.Length || text[end] != ' ')
      {
        rest = index;
        return modifiers;
      }
      modifiers.Add(word);
      index = ExprUtil.SkipSpaces(text, end);
    }
  }

  /// <summary>
  /// Finds the first '(' outside generic angle brackets, so "Func&lt;(int, int)&gt; F(...)" returns
  /// the '(' after F. It gives -1 once a quote, '{', ';' or an assignment '=' appears. An '=' that
  /// is part of ==, !=, &lt;=, &gt;= or =&gt; does not stop the scan.
  /// </summary>
  private static int ParameterOpen(string text)
  {
    int angle = 0;
    for (int i = 0; i < text.Length; i++)
    {
      char c = text[i];
      if (c == '"' || c == '\'' || c == '=' && !(i > 0 && (text[i - 1] == '=' || text[i - 1] == '!' || text[i - 1] == '<' || text[i - 1] == '>')) && !(i + 1 < text.Length && (text[i + 1] == '=' || text[i + 1] == '>')))
      {
        return -1;
      }
      if (c == '<')
      {
        angle++;
      }
      else if (c == '>' && angle > 0)
      {
        angle--;
      }
      else if (c == '(' && angle == 0)
      {
        return i;
      }
      else if (c == '{' || c == ';')
      {
        return -1;
      }
    }
    return -1;
  }

  /// <summary>
  /// "public sealed class Foo&lt;T&gt; : Base" gives "Foo", the first identifier after the
  /// whole-word keyword.
  /// </summary>
  private static string GetTypeName(string line, string keyword)
  {
    string text = line.Trim();
    int keywordIndex = StringUtil.IndexOfWord(text, keyword, 0, true);
    if (keywordIndex == -1)
    {
      return "";
    }
    return Identifiers.FirstIdentifier(text.Substring(keywordIndex + keyword.Length).TrimStart(), 0);
  }

  private static int FindLabelColon(string text)
  {
    for (int i = 0; i < text.Length; i++)
    {
      if (text[i] == ':' && !(i + 1 < text.Length && text[i + 1] == ':') && !(i > 0 && text[i - 1] == ':'))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Net count of opening minus closing brackets of all three kinds. Zero means balanced, and the
  /// result is negative when closers outnumber openers.
  /// </summary>
  internal static int Depth(string text)
  {
    int depth = 0;
    foreach (char c in text)
    {
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}')
      {
        depth--;
      }
    }
    return depth;
  }
}
