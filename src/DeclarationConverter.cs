/*
 * Rewrites single C# field and local variable declarations as C++ declarations, working on the
 * trimmed line. ParseDeclaration strips leading modifiers with LeadingModifiers and finds the end
 * of the type with ScanType. It then splits the declarators and builds the C++ type through
 * ConvertType, which recurses into generic arguments via ConvertTypeArguments. ConvertField maps
 * C# modifiers to C++ ones and puts the converted type in front of the original declarators.
 * ConvertLocal also registers each new local in SymbolTable.Current at the current block depth. A
 * line that fails to parse is returned unchanged.
 */
using System.Collections.Generic;

internal static class DeclarationConverter
{
  /// <summary>
  /// A word is removed as a modifier only if it is in this list and is followed directly by a
  /// space.
  /// </summary>
  private static readonly string[] Modifiers = { "public", "private", "protected", "internal", "static", "readonly", "volatile", "const", "new", "unsafe", "fixed", "required", "scoped" };

  public static void ConvertField(ref string line, bool isLocal)
  {
    string indent = StringUtil.GetIndent(line);
    string text = line.Trim();
    if (!ParseDeclaration(text, !isLocal, out string declarationText, out string typeName, out _, out string arraySuffix, out _, out _, out _, out _, out _, out _, out _, out _))
    {
      return;
    }
    // The modifiers are scanned again because ParseDeclaration returns only the const flag, not
    // the modifier words or the index where the type starts.
    string modifiers = LeadingModifiers(text, out int typeStart);
    string cppModifiers = "";
    foreach (string modifier in modifiers.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
    {
      switch (modifier)
      {
        case "internal":
          cppModifiers += Keywords.Public + " ";
          break;
        // For example, field `const int X` becomes `static constexpr int`, field `const string S`
        // becomes `static inline const`, and a local `const int` becomes `constexpr`.
        case "const":
          cppModifiers += (isLocal ? "" : "static ") + (IsLiteralType(typeName, arraySuffix) ? "constexpr " : isLocal ? "const " : "inline const ");
          break;
        // These modifiers have no C++ equivalent and are dropped. Any other listed modifier, such
        // as `static` or `readonly`, is copied as written.
        case "new":
        case "volatile":
        case "unsafe":
        case "required":
        case "scoped":
          break;
        default:
          cppModifiers += modifier + " ";
          break;
      }
    }
    // The C# type is skipped again so that only the declarators, initializers and trailing `;`
    // follow the converted type text.
    string rest = text.Substring(typeStart).TrimStart();
    int typeEnd = ScanType(rest, 0);
    line = indent + cppModifiers + declarationText + rest.Substring(typeEnd).TrimStart();
  }

  /// <summary>
  /// The line is parsed twice, once here to get names and initializers and once inside
  /// ConvertField. The scope of each registered name is the depth of state.BlockStack.
  /// </summary>
  public static void ConvertLocal(ref string line, MainPass state, List<string> lines, int index)
  {
    string text = line.Trim();
    if (!ParseDeclaration(text, false, out _, out string typeName, out string cppType, out string arraySuffix, out List<string> names, out _, out List<string> values, out _, out string typeArguments, out _, out _, out bool isVar))
    {
      return;
    }
    ConvertField(ref line, true);
    for (int i = 0; i < names.Count; i++)
    {
      // A name that is already known keeps its existing entry and is not registered again.
      if (SymbolTable.Current.IsKnownVariable(names[i]))
      {
        continue;
      }
      string registeredName = typeName;
      string registeredCpp = cppType;
      string registeredArguments = typeArguments;
      string registeredSuffix = arraySuffix;
      // A `var` local is stored as `auto`. If it has an initializer whose type TypeResolver can
      // infer, the inferred C# type and C++ type replace the placeholder, so later lookups see the
      // real type.
      if (isVar)
      {
        registeredCpp = "auto";
        if (values[i].Length > 0 && TypeResolver.TryGetType(values[i], out string valueType, out string valueArguments, out string valueSuffix, false, true))
        {
          registeredName = valueType;
          registeredCpp = TypeMapper.ToCpp(valueType);
          registeredArguments = valueArguments;
          registeredSuffix = valueSuffix;
        }
      }
      SymbolTable.Current.Register(names[i], registeredCpp, false, state.BlockStack.Count, false, registeredArguments, registeredSuffix, false, false, false, false, false, registeredName, false, false);
    }
  }

  /// <summary>
  /// Every out value is set to empty first, so callers get defined values on failure. For example,
  /// `int a = 1, b;` yields names [a, b], values ["1", ""] and hasInitializer true.
  /// </summary>
  public static bool ParseDeclaration(string declaration, bool isField, out string declarationText, out string typeName, out string cppType, out string arraySuffix, out List<string> names, out bool hasInitializer, out List<string> values, out bool isPointer, out string typeArguments, out string pointerSuffix, out bool isConst, out bool isVar)
  {
    declarationText = "";
    typeName = "";
    cppType = "";
    arraySuffix = "";
    names = new List<string>();
    hasInitializer = false;
    values = new List<string>();
    isPointer = false;
    typeArguments = "";
    pointerSuffix = "";
    isConst = false;
    isVar = false;
    string text = declaration.Trim().TrimEnd(';').TrimEnd();
    string modifiers = LeadingModifiers(text, out int typeStart);
    isConst = StringUtil.IndexOfWord(modifiers, Keywords.Const, 0, true) > -1;
    text = text.Substring(typeStart).TrimStart();
    // An empty remainder, or one starting with `(`, such as a tuple or parenthesised expression,
    // is rejected.
    if (text.Length == 0 || text[0] == '(')
    {
      return false;
    }
    int typeEnd = ScanType(text, 0);
    // The type must be followed by a space or end in `*`, `]` or `>`. A type that fills the whole
    // text, or is followed by another character, is rejected.
    if (typeEnd <= 0 || typeEnd >= text.Length || text[typeEnd] != ' ' && text[typeEnd - 1] != '*' && text[typeEnd - 1] != ']' && text[typeEnd - 1] != '>')
    {
      return false;
    }
    string typeText = text.Substring(0, typeEnd).Trim();
    string declarators = text.Substring(typeEnd).Trim();
    // This rejects statements like `x = 5`: ScanType ends at index 1, and the declarators begin
    // with `=`.
    if (declarators.Length == 0 || !(char.IsLetter(declarators[0]) || declarators[0] == '_' || declarators[0] == '@'))
    {
      return false;
    }
    foreach (string part in StringUtil.SplitTopLevel(declarators, ',', false))
    {
      string declarator = part.Trim();
      int equalsIndex = StringUtil.IndexOfCode(declarator, '=', 0);
      string name = (equalsIndex > -1 ? declarator.Substring(0, equalsIndex) : declarator).Trim();
      // A declarator such as `a.b` or `x[0]` is not a simple name, so the whole statement is
      // rejected.
      if (!Identifiers.IsSimpleName(name.TrimStart('@')))
      {
        return false;
      }
      names.Add(name);
      if (equalsIndex > -1)
      {
        hasInitializer = true;
        values.Add(declarator.Substring(equalsIndex + 1).Trim());
      }
      else
      {
        values.Add("");
      }
    }
    // Trailing stars are moved into pointerSuffix, so `int** p` gives typeText `int` and
    // pointerSuffix `**`.
    while (typeText.EndsWith("*"))
    {
      pointerSuffix += "*";
      typeText = typeText.Substring(0, typeText.Length - 1).TrimEnd();
    }
    isPointer = pointerSuffix.Length > 0;
    ExprUtil.SplitType(typeText, out typeName, out typeArguments, out arraySuffix);
    isVar = typeName == "var";
    if (isVar)
    {
      cppType = "auto";
      declarationText = "auto ";
      return true;
    }
    cppType = TypeMapper.ToCpp(typeName);
    declarationText = ConvertType(typeText, out string cppPointer);
    // Stars written in the source take precedence over the pointer suffix that ConvertType implies
    // for the type.
    declarationText += CppHelper.FormatPointer(isPointer ? pointerSuffix : cppPointer);
    return true;
  }

  /// <summary>
  /// The checks run in order: `var`, `void`, one trailing `?`, arrays, pointer types, then nullable
  /// value types. Arrays ignore nullability, and type parameters never get a pointer. Only a
  /// nullable type with no pointer becomes std::optional. When shared_ptr is not chosen, the
  /// pointer is returned through pointerSuffix and is not added to the name.
  /// </summary>
  internal static string ConvertType(string csType, out string pointerSuffix)
  {
    pointerSuffix = "";
    string text = csType.Trim();
    if (text == "var")
    {
      return "auto";
    }
    if (text == Keywords.Void)
    {
      return Keywords.Void;
    }
    bool isNullable = false;
    if (text.EndsWith("?"))
    {
      isNullable = true;
      text = text.Substring(0, text.Length - 1);
    }
    ExprUtil.SplitType(text, out string typeName, out string typeArguments, out string arraySuffix);
    string cppArguments = ConvertTypeArguments(typeArguments);
    // The dots in the mapped name become C++ scope separators (`::`).
    string cppName = TypeMapper.ToCpp(typeName).Replace(".", "::");
    if (arraySuffix.Length > 0)
    {
      return CppHelper.GetArrayType(cppName, arraySuffix, cppArguments, "");
    }
    string pointer = ClassContext.Current.IsTypeParameter(typeName) ? "" : CppHelper.GetPointerSuffix(cppName, false);
    if (pointer.Length > 0)
    {
      if (Options.Cpp.UseSharedPtrFor(pointer))
      {
        return "std::shared_ptr<" + cppName + cppArguments + ">";
      }
      pointerSuffix = pointer;
      return cppName + cppArguments;
    }
    if (isNullable)
    {
      return "std::optional<" + cppName + cppArguments + ">";
    }
    return cppName + cppArguments;
  }

  /// <summary>
  /// typeArguments includes its angle brackets, so a length under 2 means there is nothing to
  /// convert. For `&lt;int, List&lt;string&gt;&gt;`, each argument is converted recursively, and
  /// its pointer suffix is added inline because it must be part of the template argument.
  /// </summary>
  private static string ConvertTypeArguments(string typeArguments)
  {
    if (typeArguments.Length < 2)
    {
      return typeArguments;
    }
    string result = "";
    foreach (string argument in StringUtil.SplitTopLevel(typeArguments.Substring(1, typeArguments.Length - 2), ',', false))
    {
      if (result.Length > 0)
      {
        result += ", ";
      }
      string converted = ConvertType(argument, out string pointer);
      result += converted + pointer;
    }
    return "<" + result + ">";
  }

  /// <summary>
  /// Only letters count as a word. For `public static int x`, this returns "public static" with
  /// typeStart 13, the index just after `static`.
  /// </summary>
  internal static string LeadingModifiers(string text, out int typeStart)
  {
    string modifiers = "";
    typeStart = 0;
    while (true)
    {
      int start = ExprUtil.SkipSpaces(text, typeStart);
      int end = start;
      while (end < text.Length && char.IsLetter(text[end]))
      {
        end++;
      }
      string word = text.Substring(start, end - start);
      if (word.Length == 0 || System.Array.IndexOf(Modifiers, word) == -1 || end >= text.Length || text[end] != ' ')
      {
        return modifiers.Trim();
      }
      modifiers += word + " ";
      typeStart = end;
    }
  }

  /// <summary>
  /// Returns the index just past the type, or start if no type is found. For `Dictionary&lt;string,
  /// int&gt;[] map`, it skips the generic arguments and the `[]` and stops at the space.
  /// </summary>
  internal static int ScanType(string text, int start)
  {
    int i = start;
    if (i < text.Length && text[i] == '(')
    {
      int close = Brackets.FindClose(text, i);
      return close == -1 ? start : close + 1;
    }
    while (i < text.Length)
    {
      int nameStart = i;
      while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@'))
      {
        i++;
      }
      if (i == nameStart)
      {
        // This is reached only at the start or right after `::`, because a `.` is followed only
        // when a letter or `_` comes next.
        return nameStart == start ? start : nameStart - 1;
      }
      if (i < text.Length && text[i] == '<')
      {
        int close = Brackets.FindCloseAngle(text, i);
        if (close == -1)
        {
          return start;
        }
        i = close + 1;
      }
      if (i < text.Length && text[i] == '.' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
      {
        i++;
        continue;
      }
      if (i + 1 < text.Length && text[i] == ':' && text[i + 1] == ':')
      {
        i += 2;
        continue;
      }
      break;
    }
    while (i < text.Length && (text[i] == '?' || text[i] == '*' || text[i] == '['))
    {
      if (text[i] == '[')
      {
        int close = text.IndexOf(']', i);
        // Only rank brackets holding commas or spaces, such as `[]` or `[,]`, belong to the type.
        // `[3]` or an indexer ends the scan.
        if (close == -1 || text.Substring(i + 1, close - i - 1).Trim(',', ' ').Length > 0)
        {
          break;
        }
        i = close + 1;
      }
      else
      {
        i++;
      }
    }
    return i;
  }

  /// <summary>
  /// Only non-array built-in value types get `constexpr`; all others get a `const` form.
  /// </summary>
  private static bool IsLiteralType(string typeName, string arraySuffix)
  {
    return arraySuffix.Length == 0 && IsBuiltInValueType(typeName);
  }

  private static readonly string[] BuiltInValueTypes = { "bool", "char", "byte", "sbyte", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "nint", "nuint", "Boolean", "Char", "Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal" };

  internal static bool IsBuiltInValueType(string typeName)
  {
    // Only a leading "System." is removed, so "System.Int32" matches but "Int32?" does not.
    string name = typeName.StartsWith("System.") ? typeName.Substring("System.".Length) : typeName;
    return System.Array.IndexOf(BuiltInValueTypes, name) > -1;
  }
}
