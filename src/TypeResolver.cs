/*
 * Infers the C# type of an expression string as three parts: a bare type name, generic argument
 * text such as "<int>", and an array suffix such as "[]". TryGetType tries its cases in a fixed
 * order: literals, conditionals, comparisons, "as", arithmetic, object creation, casts and finally
 * member chains. Several of these cases call TryGetType again on sub-expressions. Variables and
 * members are resolved through AnonymousTypes and SymbolTable.Current.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class TypeResolver
{
  /// <summary>
  /// Integer names in C#, framework and C++ spellings, so an inferred type can be tested without
  /// mapping it first.
  /// </summary>
  private static readonly HashSet<string> integerTypes = new HashSet<string>
  {
    "int", "long", "short", "byte", "sbyte", "uint", "ulong", "ushort", "nint", "nuint",
    "Int32", "Int64", "Int16", "Byte", "SByte", "UInt32", "UInt64", "UInt16",
    "long long", "unsigned int", "unsigned long long", "unsigned short", "unsigned char", "signed char", "size_t", "std::size_t"
  };

  /// <summary>
  /// Ordered from narrowest to widest; arithmetic keeps the operand type with the highest index.
  /// </summary>
  private static readonly string[] numericOrder = { "sbyte", "byte", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal" };

  /// <summary>
  /// Calls to these method names are typed by the name alone, whatever the receiver.
  /// </summary>
  private static readonly HashSet<string> stringMethods = new HashSet<string>
  {
    "ToString", "Substring", "Trim", "TrimStart", "TrimEnd", "ToUpper", "ToLower", "ToUpperInvariant", "ToLowerInvariant",
    "Replace", "PadLeft", "PadRight", "Insert", "Remove", "Format", "Join", "Concat", "ReadLine", "ReadToEnd", "GetName", "Normalize"
  };

  /// <summary>
  /// Remove is also in stringMethods, which is checked first, so a Remove call is typed as string.
  /// </summary>
  private static readonly HashSet<string> boolMethods = new HashSet<string>
  {
    "Contains", "ContainsKey", "ContainsValue", "StartsWith", "EndsWith", "Equals", "IsNullOrEmpty", "IsNullOrWhiteSpace",
    "Any", "All", "TryGetValue", "TryParse", "Exists", "Remove", "Add", "IsDigit", "IsLetter", "IsLetterOrDigit", "IsWhiteSpace", "IsUpper", "IsLower"
  };

  private static readonly HashSet<string> intMethods = new HashSet<string>
  {
    "IndexOf", "LastIndexOf", "IndexOfAny", "CompareTo", "Compare", "GetHashCode", "Count", "FindIndex", "BinarySearch", "Parse", "ToInt32", "Sign"
  };

  private static readonly Regex integerLiteral = new Regex(@"^(0[xX][0-9a-fA-F_]+|0[bB][01_]+|[0-9][0-9_]*)([uU][lL]?|[lL][uU]?)?$");
  private static readonly Regex realLiteral = new Regex(@"^([0-9][0-9_]*)?(\.[0-9][0-9_]*)?([eE][+-]?[0-9]+)?([fFdDmM])?$");

  /// <summary>
  /// Drops a leading "const " and trailing '&amp;' or spaces, then compares with dots in place of
  /// "::", so "const std::wstring&amp;" counts as String.
  /// </summary>
  public static BuiltInType GetBuiltInKind(string typeName)
  {
    string name = (typeName ?? "").Trim();
    if (name.StartsWith("const "))
    {
      name = name.Substring("const ".Length).TrimStart();
    }
    name = name.TrimEnd('&', ' ');
    switch (name.Replace("::", "."))
    {
      case "string":
      case "String":
      case "System.String":
      case "std.wstring":
      case "std.string":
      case "std.u16string":
      case "std.u32string":
        return BuiltInType.String;
      case "object":
      case "Object":
      case "System.Object":
      case "dynamic":
      case "std.any":
      case "void*":
      case "void *":
        return BuiltInType.Object;
    }
    return BuiltInType.None;
  }

  /// <summary>
  /// Returns "" when no type is inferred; otherwise the bare name goes through TypeMapper.ToCpp, so
  /// "1L" gives "long long".
  /// </summary>
  public static string GetTypeName(string expression, bool withArguments)
  {
    return TryGetType(expression, out string typeName, out _, out _, false, true) ? TypeMapper.ToCpp(typeName) : "";
  }

  /// <summary>
  /// Integer arrays fail the empty-suffix test, while "int" from a literal or "UInt32" from a
  /// declaration both pass.
  /// </summary>
  public static bool IsIntegerExpression(string expression)
  {
    return TryGetType(expression, out string typeName, out _, out string arraySuffix, false, true) && arraySuffix.Length == 0 && integerTypes.Contains(typeName);
  }

  public static bool IsStringExpression(string expression)
  {
    return TryGetType(expression, out string typeName, out string typeArguments, out string arraySuffix, false, true) && arraySuffix.Length == 0 && typeArguments.Length == 0 && GetBuiltInKind(typeName) == BuiltInType.String;
  }

  public static bool TryGetType(string expression, out string typeName, out string typeArguments, out string arraySuffix, bool exactOnly, bool searchMembers)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    string text = ExprUtil.StripParentheses((expression ?? "").Trim().TrimEnd(';').Trim());
    // null, nullptr and default carry no type of their own, so inference fails for them.
    if (text.Length == 0 || text == "null" || text == "nullptr" || text == "default")
    {
      return false;
    }
    if (StringUtil.IsStringLiteral(text))
    {
      return Set("string", out typeName);
    }
    // A char literal needs at least three characters, as in 'a' or L'a'.
    if (text.Length >= 3 && (text[0] == '\'' || text.StartsWith("L'")) && text[text.Length - 1] == '\'')
    {
      return Set("char", out typeName);
    }
    if (text == "true" || text == "false")
    {
      return Set("bool", out typeName);
    }
    // Signs are stripped first, so "-5" is typed as int.
    if (TryGetLiteralType(text.TrimStart('-', '+'), out string literalType))
    {
      return Set(literalType, out typeName);
    }
    // Conditionals are checked before comparisons, so "a > b ? 1 : 2.0" takes its type from the
    // branch "1" instead of becoming bool. The last branch is tried when the first one fails.
    string branches = ConditionalBranches(text);
    if (branches.IndexOf(':') > -1)
    {
      string[] parts = StringUtil.SplitTopLevel(branches, ':', false);
      return TryGetType(parts[0], out typeName, out typeArguments, out arraySuffix, exactOnly, searchMembers) || (parts.Length > 1 && TryGetType(parts[parts.Length - 1], out typeName, out typeArguments, out arraySuffix, exactOnly, searchMembers));
    }
    // A comparison or logical operator at top level, outside round brackets, makes the expression
    // bool. "<" and ">" need spaces around them so that generic brackets do not match.
    foreach (string op in new[] { "||", "&&", "==", "!=", "<=", ">=", " < ", " > ", " is " })
    {
      if (StringUtil.IndexOfOperator(text, op, 0, true) > 0 && !Brackets.IsInside(text, StringUtil.IndexOfOperator(text, op, 0, true), BracketKind.Round))
      {
        return Set("bool", out typeName);
      }
    }
    if (text[0] == '!' && !text.StartsWith("!="))
    {
      return Set("bool", out typeName);
    }
    // With an "as" outside round brackets, the result is the type written after the last "as".
    int asIndex = StringUtil.LastIndexOfWord(text, "as", text.Length - 1, true);
    if (asIndex > 0 && !Brackets.IsInside(text, asIndex, BracketKind.Round))
    {
      ExprUtil.SplitType(text.Substring(asIndex + 2).Trim(), out typeName, out typeArguments, out arraySuffix);
      return typeName.Length > 0;
    }
    // TryGetArithmeticType returns true whenever it finds a binary operator, so an operator
    // expression with no typed operand ends here as false.
    if (TryGetArithmeticType(text, searchMembers, out typeName, out typeArguments, out arraySuffix))
    {
      return typeName.Length > 0;
    }
    if (StringUtil.StartsWithToken(text, 0, Keywords.New, false, true))
    {
      return TryGetCreationType(text.Substring(Keywords.New.Length).Trim(), out typeName, out typeArguments, out arraySuffix);
    }
    if (TryGetCastType(text, out typeName, out typeArguments, out arraySuffix))
    {
      return true;
    }
    return TryGetChainType(text, searchMembers, out typeName, out typeArguments, out arraySuffix);
  }

  private static void Clear(out string typeName, out string typeArguments, out string arraySuffix)
  {
    typeName = "";
    typeArguments = "";
    arraySuffix = "";
  }

  private static bool Set(string value, out string typeName)
  {
    typeName = value;
    return true;
  }

  /// <summary>
  /// Only text starting with a digit or with ".digit" is tried. Integer forms come first, so "0x1F"
  /// is int rather than float; "10u" is uint, "10L" long and "10UL" ulong. After that, "5f" is
  /// float, "2m" decimal, and "1.5" or "1e3" double.
  /// </summary>
  private static bool TryGetLiteralType(string text, out string type)
  {
    type = "";
    if (text.Length == 0 || !(char.IsDigit(text[0]) || (text[0] == '.' && text.Length > 1 && char.IsDigit(text[1]))))
    {
      return false;
    }
    Match integer = integerLiteral.Match(text);
    if (integer.Success)
    {
      string suffix = integer.Groups[2].Value.ToLowerInvariant();
      type = suffix.Length == 0 ? "int" : suffix.Contains("u") && suffix.Contains("l") ? "ulong" : suffix.Contains("u") ? "uint" : "long";
      return true;
    }
    Match real = realLiteral.Match(text);
    if (real.Success)
    {
      string suffix = real.Groups[4].Value.ToLowerInvariant();
      type = suffix == "f" ? "float" : suffix == "m" ? "decimal" : "double";
      return true;
    }
    return false;
  }

  /// <summary>
  /// Finds the first top-level '?' that is not part of "?.", "??" or "?[" and not inside round
  /// brackets, then returns the text after it. "ok ? x : y" gives "x : y", and "" means there is no
  /// conditional.
  /// </summary>
  private static string ConditionalBranches(string text)
  {
    int index = StringUtil.IndexOfOperator(text, "?", 0, true);
    while (index > -1 && (index + 1 < text.Length && (text[index + 1] == '.' || text[index + 1] == '?' || text[index + 1] == '[') || index > 0 && text[index - 1] == '?' || Brackets.IsInside(text, index, BracketKind.Round)))
    {
      index = StringUtil.IndexOfOperator(text, "?", index + 2, true);
    }
    return index <= 0 || index + 1 >= text.Length ? "" : text.Substring(index + 1).Trim();
  }

  /// <summary>
  /// Splits at binary + - * / % outside brackets. A sign after another operator, '(' or ',' is not
  /// a split point, and neither are doubled or compound forms such as "++", "+=" and "-&gt;" or the
  /// sign of an exponent such as "1e-5". Scanning starts at the second character, so a leading sign
  /// is never an operator.
  /// </summary>
  private static bool TryGetArithmeticType(string text, bool searchMembers, out string typeName, out string typeArguments, out string arraySuffix)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    var operands = new List<string>();
    int depth = 0;
    int start = 0;
    bool[] mask = StringUtil.CodeMask(text);
    for (int i = 1; i < text.Length; i++)
    {
      char c = text[i];
      if (!mask[i])
      {
        continue;
      }
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}')
      {
        depth--;
      }
      else if (depth == 0 && "+-*/%".IndexOf(c) > -1)
      {
        char before = text[i - 1];
        char after = i + 1 < text.Length ? text[i + 1] : '\0';
        if (after == c || after == '=' || after == '>' || before == c || "+-*/%=<>!&|^(,?:".IndexOf(before) > -1 || (c == '-' || c == '+') && (before == 'e' || before == 'E') && i > 1 && char.IsDigit(text[i - 2]))
        {
          continue;
        }
        string operand = text.Substring(start, i - start).Trim();
        // An operand ending in an operator character, as before the '-' in "a * -b", marks the
        // current sign as unary, and it stays in the next operand.
        if (operand.Length == 0 || "+-*/%=<>!&|^(,?:".IndexOf(operand[operand.Length - 1]) > -1)
        {
          continue;
        }
        operands.Add(operand);
        start = i + 1;
      }
    }
    // Without a binary operator the expression is not arithmetic, and the later cases handle it.
    if (operands.Count == 0)
    {
      return false;
    }
    operands.Add(text.Substring(start).Trim());
    string widest = "";
    foreach (string operand in operands)
    {
      if (!TryGetType(operand, out string operandType, out string operandArguments, out string operandSuffix, false, searchMembers))
      {
        // Any string operand, typed or literal, makes the whole expression a string concatenation.
        if (StringUtil.IsStringLiteral(operand))
        {
          typeName = "string";
          return true;
        }
        continue;
      }
      if (GetBuiltInKind(operandType) == BuiltInType.String && operandArguments.Length == 0 && operandSuffix.Length == 0)
      {
        typeName = "string";
        return true;
      }
      string numeric = NumericName(operandType);
      if (numeric.Length == 0)
      {
        // A non-numeric operand supplies the result only until a numeric operand appears; until
        // then each one overwrites the one before.
        if (widest.Length == 0)
        {
          typeName = operandType;
          typeArguments = operandArguments;
          arraySuffix = operandSuffix;
        }
        continue;
      }
      if (Array.IndexOf(numericOrder, numeric) > Array.IndexOf(numericOrder, widest))
      {
        widest = numeric;
      }
    }
    if (widest.Length > 0)
    {
      // Types narrower than int widen to int, as in C#: two shorts give int, while a byte plus 1L
      // gives long.
      typeName = Array.IndexOf(numericOrder, widest) < Array.IndexOf(numericOrder, "int") ? "int" : widest;
      typeArguments = "";
      arraySuffix = "";
    }
    // Still true when no operand was typed, which leaves typeName "" for the caller to treat as a
    // failure.
    return true;
  }

  /// <summary>
  /// Normalises framework and C++ spellings to C# keywords. char counts as int because it promotes
  /// to int in arithmetic.
  /// </summary>
  private static string NumericName(string typeName)
  {
    switch (typeName)
    {
      case "char":
      case "Char":
      case "wchar_t":
      case "Int32":
        return "int";
      case "Int64":
      case "long long":
        return "long";
      case "Int16":
        return "short";
      case "Byte":
      case "unsigned char":
        return "byte";
      case "UInt32":
      case "unsigned int":
        return "uint";
      case "UInt64":
      case "unsigned long long":
        return "ulong";
      case "Double":
        return "double";
      case "Single":
        return "float";
      case "Decimal":
      case "long double":
        return "decimal";
    }
    return Array.IndexOf(numericOrder, typeName) > -1 ? typeName : "";
  }

  /// <summary>
  /// After new, "[] { 1, 2 }" is an implicitly typed array: the first initializer element gives the
  /// type, and the bracket text with spaces removed is appended, giving int with "[]". Otherwise
  /// the type runs up to the first '(', '[' or '{' outside angle brackets. Each size bracket then
  /// becomes a rank by its commas, so "int[3, 4]" gives "[,]" and "int[3][]" gives "[][]".
  /// </summary>
  private static bool TryGetCreationType(string text, out string typeName, out string typeArguments, out string arraySuffix)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    if (text.StartsWith("["))
    {
      int close = Brackets.FindCloseSquare(text, 0);
      int brace = text.IndexOf('{');
      if (close == -1 || brace == -1)
      {
        return false;
      }
      string elements = Brackets.Inner(text, brace);
      if (!TryGetType(StringUtil.SplitTopLevel(elements, ',', false)[0], out typeName, out typeArguments, out arraySuffix, false, true))
      {
        return false;
      }
      arraySuffix = arraySuffix + text.Substring(0, close + 1).Replace(" ", "");
      return true;
    }
    int end = 0;
    int angleDepth = 0;
    while (end < text.Length)
    {
      char c = text[end];
      if (c == '<')
      {
        angleDepth++;
      }
      else if (c == '>')
      {
        angleDepth--;
      }
      else if (angleDepth == 0 && (c == '(' || c == '[' || c == '{'))
      {
        break;
      }
      end++;
    }
    string type = text.Substring(0, end).Trim();
    if (type.Length == 0)
    {
      return false;
    }
    if (end < text.Length && text[end] == '[')
    {
      int position = end;
      while (position < text.Length && text[position] == '[')
      {
        int close = Brackets.FindCloseSquare(text, position);
        if (close == -1)
        {
          break;
        }
        string rank = Brackets.Inner(text, position, close);
        arraySuffix += "[" + new string(',', rank.Length - rank.Replace(",", "").Length) + "]";
        position = close + 1;
        position = ExprUtil.SkipSpaces(text, position);
      }
    }
    ExprUtil.SplitType(type, out typeName, out typeArguments, out string declaredSuffix);
    // An array suffix written in the type itself comes before the ranks taken from the size
    // brackets.
    arraySuffix = declaredSuffix + arraySuffix;
    return typeName.Length > 0;
  }

  /// <summary>
  /// A parenthesised type counts as a cast only when an identifier character, '(' or a quote
  /// follows it, so "(long)count" gives long while "(a).b" is not a cast. A trailing '?' is
  /// dropped, so "(int?)x" gives int.
  /// </summary>
  private static bool TryGetCastType(string text, out string typeName, out string typeArguments, out string arraySuffix)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    if (text[0] == '(')
    {
      int close = Brackets.FindClose(text, 0);
      if (close > 0 && close + 1 < text.Length)
      {
        string inner = Brackets.Inner(text, 0, close).Trim();
        char next = text[close + 1] == ' ' ? StringUtil.CharAfter(text, close + 1) : text[close + 1];
        if (Regex.IsMatch(inner, @"^[A-Za-z_][\w.:]*(<.*>)?(\[[,\s]*\])*\??$") && (StringUtil.IsIdentifierChar(next) || next == '(' || next == '"' || next == '\''))
        {
          ExprUtil.SplitType(inner.TrimEnd('?'), out typeName, out typeArguments, out arraySuffix);
          return typeName.Length > 0;
        }
      }
    }
    return false;
  }

  private static bool TryGetChainType(string text, bool searchMembers, out string typeName, out string typeArguments, out string arraySuffix)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    // "this.items?.Count" is read as "items.Count", and a trailing null-forgiving '!' is dropped.
    text = text.Replace("->", ".").Replace("?.", ".").TrimEnd('!');
    if (text.StartsWith("this."))
    {
      text = text.Substring("this.".Length);
    }
    if (Regex.IsMatch(text, @"^@?[A-Za-z_]\w*$"))
    {
      return TryGetVariableType(text.TrimStart('@'), out typeName, out typeArguments, out arraySuffix);
    }
    // Without searchMembers the whole text is looked up directly, with no handling of indexers,
    // calls or members.
    if (!searchMembers)
    {
      return TryGetVariableType(text, out typeName, out typeArguments, out arraySuffix);
    }
    char last = text[text.Length - 1];
    // An indexer gives the element type: with int[] arr and Dictionary<string, int> map, both
    // "arr[0]" and "map[k]" give int.
    if (last == ']')
    {
      int open = Brackets.FindOpen(text, text.Length - 1);
      if (open <= 0 || !TryGetType(text.Substring(0, open), out typeName, out typeArguments, out arraySuffix, false, true))
      {
        return false;
      }
      return ElementType(ref typeName, ref typeArguments, ref arraySuffix);
    }
    if (last == ')')
    {
      int open = Brackets.FindOpen(text, text.Length - 1);
      if (open <= 0)
      {
        return false;
      }
      string callee = text.Substring(0, open).TrimEnd();
      if (callee.EndsWith(">"))
      {
        int angle = Brackets.FindOpenAngle(callee, callee.Length - 1);
        if (angle > 0)
        {
          callee = callee.Substring(0, angle);
        }
      }
      int dot = callee.LastIndexOf('.');
      string method = dot > -1 ? callee.Substring(dot + 1) : callee;
      string target = dot > -1 ? callee.Substring(0, dot) : "";
      // Only Reverse needs a receiver text. These calls keep the receiver's type, except that
      // ToList on an array gives List of its element, so int[] becomes List with "<int>".
      if (method == "ToList" || method == "ToArray" || method == "Clone" || method == "AsReadOnly" || method == "Reverse" && target.Length > 0)
      {
        if (!TryGetType(target, out typeName, out typeArguments, out arraySuffix, false, true))
        {
          return false;
        }
        if (method == "ToList" && arraySuffix.Length > 0)
        {
          ElementType(ref typeName, ref typeArguments, ref arraySuffix);
          typeArguments = "<" + typeName + typeArguments + arraySuffix + ">";
          typeName = "List";
          arraySuffix = "";
        }
        return true;
      }
      // Calls that return one element give the element type of the receiver.
      if (method == "First" || method == "Last" || method == "FirstOrDefault" || method == "LastOrDefault" || method == "ElementAt" || method == "Single" || method == "Max" || method == "Min")
      {
        return TryGetType(target, out typeName, out typeArguments, out arraySuffix, false, true) && ElementType(ref typeName, ref typeArguments, ref arraySuffix);
      }
      if (stringMethods.Contains(method))
      {
        return Set("string", out typeName);
      }
      if (boolMethods.Contains(method))
      {
        return Set("bool", out typeName);
      }
      if (intMethods.Contains(method))
      {
        return Set("int", out typeName);
      }
      // Any other call is resolved through TryGetVariableType on the callee text without its
      // arguments.
      return TryGetVariableType(callee, out typeName, out typeArguments, out arraySuffix);
    }
    int lastDot = text.LastIndexOf('.');
    if (lastDot > 0)
    {
      string member = text.Substring(lastDot + 1);
      string owner = text.Substring(0, lastDot);
      // A declared member found at that path wins over the built-in member names handled below.
      if (TryGetVariableType(text, out typeName, out typeArguments, out arraySuffix))
      {
        return true;
      }
      if (member == "Length" || member == "Count" || member == "LongLength")
      {
        return Set(member == "LongLength" ? "long" : "int", out typeName);
      }
      // Key and Value take the owner's first and second type arguments. Keys and Values give a
      // List of them, so "map.Keys" on Dictionary<string, int> gives List with "<string>".
      if ((member == "Key" || member == "Value") && TryGetType(owner, out string pairType, out string pairArguments, out _, false, true) && pairArguments.Length > 0)
      {
        ExprUtil.SplitType(GenericArgs.GetArgument(pairArguments, member == "Key" ? 0 : 1), out typeName, out typeArguments, out arraySuffix);
        return typeName.Length > 0;
      }
      if ((member == "Keys" || member == "Values") && TryGetType(owner, out string mapType, out string mapArguments, out _, false, true) && mapArguments.Length > 0)
      {
        typeName = "List";
        typeArguments = "<" + GenericArgs.GetArgument(mapArguments, member == "Keys" ? 0 : 1) + ">";
        return true;
      }
      if (member == "Empty" && GetBuiltInKind(owner) == BuiltInType.String)
      {
        return Set("string", out typeName);
      }
      // MaxValue and MinValue use the owner text as the type, so "int.MaxValue" gives int.
      if (member == "MaxValue" || member == "MinValue")
      {
        return Set(owner, out typeName);
      }
    }
    return false;
  }

  /// <summary>
  /// Anonymous types are checked first, then SymbolTable.Current. A dotted name not found there is
  /// split at its last dot. The owner's type is inferred and, when it is not an array, its
  /// TypeRecord is found by name and argument count and the member is looked up. A record's own
  /// TypeArguments and ArraySuffix, when set, win over those parsed from its type name.
  /// </summary>
  private static bool TryGetVariableType(string name, out string typeName, out string typeArguments, out string arraySuffix)
  {
    Clear(out typeName, out typeArguments, out arraySuffix);
    if (AnonymousTypes.TryGetTypeName(name, out string anonymousType))
    {
      typeName = anonymousType;
      return true;
    }
    VariableRecord variable = SymbolTable.Current.FindVariable(name);
    if (variable == null && name.IndexOf('.') > 0)
    {
      int dot = name.LastIndexOf('.');
      if (TryGetType(name.Substring(0, dot), out string ownerType, out string ownerArguments, out string ownerSuffix, false, true) && ownerSuffix.Length == 0)
      {
        TypeRecord owner = SymbolTable.Current.FindType(ownerType, GenericArgs.Count(ownerArguments));
        variable = owner == null ? null : owner.FindMember(name.Substring(dot + 1));
      }
    }
    if (variable != null && variable.TypeInfo != null)
    {
      TypeRecord info = variable.TypeInfo;
      string declared = !string.IsNullOrEmpty(info.OriginalTypeName) ? info.OriginalTypeName : info.TypeName ?? "";
      ExprUtil.SplitType(declared, out typeName, out string ownArguments, out string ownSuffix);
      typeArguments = !string.IsNullOrEmpty(info.TypeArguments) ? info.TypeArguments : ownArguments;
      arraySuffix = !string.IsNullOrEmpty(info.ArraySuffix) ? info.ArraySuffix : ownSuffix;
    }
    else
    {
      ExprUtil.SplitType(SymbolTable.Current.GetVariableType(name), out typeName, out typeArguments, out arraySuffix);
    }
    // "var" and "auto" carry no type, so such declarations count as unknown.
    if (typeName == "var" || typeName == "auto")
    {
      typeName = "";
    }
    return typeName.Length > 0;
  }

  /// <summary>
  /// Steps one level into a collection type. Arrays drop their first bracket group, so "[][]"
  /// leaves "[]" and "[,]" leaves "". A string gives char. A generic type gives its second argument
  /// when it has two or more, as Dictionary&lt;string, int&gt; gives int, and otherwise its first.
  /// A type with neither arguments nor an array suffix has no element and returns false.
  /// </summary>
  private static bool ElementType(ref string typeName, ref string typeArguments, ref string arraySuffix)
  {
    if (arraySuffix.Length > 0)
    {
      int open = arraySuffix.IndexOf('[');
      int close = arraySuffix.IndexOf(']', open);
      arraySuffix = arraySuffix.Substring(close + 1);
      return true;
    }
    if (GetBuiltInKind(typeName) == BuiltInType.String && typeArguments.Length == 0)
    {
      typeName = "char";
      return true;
    }
    if (typeArguments.Length == 0)
    {
      return false;
    }
    int count = GenericArgs.Count(typeArguments);
    string element = GenericArgs.GetArgument(typeArguments, count >= 2 ? 1 : 0);
    ExprUtil.SplitType(element, out typeName, out typeArguments, out arraySuffix);
    return typeName.Length > 0;
  }
}
