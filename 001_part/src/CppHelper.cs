using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The C++ side of the main pass: access sections, pointer marks and smart pointers, default
/// values, parameter passing, arrays and vectors, wide string literals, static members and the
/// statement rewrites only C++ needs.
/// </summary>
internal static class CppHelper
{
  private static readonly HashSet<string> primitiveTypes = new HashSet<string>
  {
    "bool", "byte", "sbyte", "char", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "nint", "nuint",
    "Boolean", "Byte", "SByte", "Char", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal", "IntPtr", "UIntPtr",
    "wchar_t", "char16_t", "char32_t", "char8_t", "signed char", "unsigned char", "unsigned short", "unsigned int", "unsigned long", "long long",
    "unsigned long long", "long double", "unsigned", "signed", "size_t", "ptrdiff_t", "intptr_t", "uintptr_t", "int8_t", "int16_t", "int32_t",
    "int64_t", "uint8_t", "uint16_t", "uint32_t", "uint64_t"
  };
  // Framework structs and C++ library types that hold a value, not an object reference.
  private static readonly HashSet<string> knownValueTypes = new HashSet<string>
  {
    "DateTime", "TimeSpan", "DateTimeOffset", "Guid", "KeyValuePair", "Nullable", "ValueTuple", "CancellationToken", "Span", "ReadOnlySpan",
    "Point", "PointF", "Size", "SizeF", "Rectangle", "RectangleF", "Color", "Vector2", "Vector3", "Complex", "BigInteger",
    "std::pair", "std::tuple", "std::optional", "std::complex", "std::chrono::duration", "std::chrono::system_clock::time_point"
  };
  private static readonly string[] gcCalls = { "GC.", "System.GC." };
  // Kept per file (cleared by NeedsSharedFromThis, which runs once at the start of a top-level run).
  private static readonly Dictionary<string, string> lockFields = new Dictionary<string, string>();
  private static readonly HashSet<string> valueTypeNames = new HashSet<string>();
  private static readonly HashSet<string> disposableLocals = new HashSet<string>();
  private static readonly List<int> gotoSwitches = new List<int>();
  private static string currentTypeName = "";
  private static bool pendingInlineStatic;

  /// <summary>
  /// The std::mutex member of the current type that lock(this) locks, or "" when the type has
  /// none yet. A type declared in several parts keeps the field of its first part.
  /// </summary>
  public static string LockFieldName
  {
    get
    {
      return lockFields.TryGetValue(LockKey, out string lockField) ? lockField : "";
    }
  }

  /// <summary>
  /// True when the current type holds fields that its Dispose() must delete.
  /// </summary>
  public static bool HasDisposableFields
  {
    get
    {
      IReadOnlyList<string> fields = SymbolTable.Current.DisposableFields;
      return fields != null && fields.Count > 0;
    }
  }

  /// <summary>
  /// With raw pointers a disposable type owns its pointer fields, so its Dispose() deletes them
  /// (as a destructor would). Smart pointers release them by themselves.
  /// </summary>
  public static bool GeneratesDestructor
  {
    get
    {
      if (Options.Cpp.UseSmartPointers)
      {
        return false;
      }
      TypeRecord current = SymbolTable.Current.CurrentType;
      return current != null && current.IsDisposable;
    }
  }

  private static string LockKey
  {
    get
    {
      string qualified = ClassContext.Current.QualifiedName;
      return qualified.Length > 0 ? qualified : currentTypeName;
    }
  }

  /// <summary>
  /// True when some line passes "this" on as a value (an argument, an assigned or returned value),
  /// which needs shared_from_this with smart pointers. Called once at the start of every top-level
  /// run, it also clears what is kept per file.
  /// </summary>
  public static bool NeedsSharedFromThis(List<string> lines)
  {
    lockFields.Clear();
    valueTypeNames.Clear();
    disposableLocals.Clear();
    gotoSwitches.Clear();
    currentTypeName = "";
    pendingInlineStatic = false;
    if (lines == null)
    {
      return false;
    }
    foreach (string line in lines)
    {
      if (ThisValueIndexes(line).Count > 0)
      {
        return true;
      }
    }
    return false;
  }

  public static void SetCurrentTypeName(string typeName)
  {
    currentTypeName = (typeName ?? "").Trim();
  }

  /// <summary>
  /// Records a local declared by a using statement; the object it holds is disposed when the
  /// using scope closes.
  /// </summary>
  public static void RegisterDisposableLocal(string variableName)
  {
    if (!string.IsNullOrEmpty(variableName))
    {
      disposableLocals.Add(variableName.Trim());
    }
  }

  /// <summary>
  /// True once for a local registered by RegisterDisposableLocal: the declaration that registers
  /// the variable claims it, so that the variable is marked disposable (and cleaned up when its
  /// scope closes) while a later variable of the same name is not.
  /// </summary>
  internal static bool ClaimDisposableLocal(string variableName)
  {
    return variableName != null && disposableLocals.Remove(variableName.Trim());
  }

  /// <summary>
  /// A nested type cannot derive from its enclosing type in C++, since that type is still
  /// incomplete where the nested type is defined.
  /// </summary>
  public static void ConvertBaseInitializer(ref string trailingComment)
  {
    Notes.Add(NoteKind.NestedTypeDerivesFromEnclosingType);
    const string hint = " define this type after its enclosing type";
    trailingComment = trailingComment.Trim().Length == 0 ? hint : trailingComment.TrimEnd() + ";" + hint;
  }

  /// <summary>
  /// Joins an initializer list that continues on the following lines ("= {", "new T[]" followed
  /// by a "{" line, object and collection initializers) into this line, so that it is converted
  /// as one statement; the joined lines become "ignore". Index initializers ("[k] = v") become
  /// pairs ("{k, v}") and collection expressions ("= [a, b]") braced lists.
  /// </summary>
  public static void ConvertInitializers(ref string line, List<string> lines, int index)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    if (lines != null && index > -1)
    {
      JoinInitializerLines(ref line, lines, index);
    }
    ConvertIndexInitializers(ref line);
    ConvertCollectionExpressions(ref line);
  }

  /// <summary>
  /// Prepares a static field. A declaration of several fields is split, the first one staying on
  /// the line and the others inserted after insertIndex as their own declarations. A field with
  /// an initializer is marked so that FinishDeclaration makes it "inline static" (C++17), which
  /// lets the initializer stay in the class.
  /// </summary>
  public static void ConvertStaticField(ref string line, ref int insertIndex, List<string> lines)
  {
    string code = line.TrimEnd();
    if (!TextUtil.EndsWithChar(code, ';'))
    {
      return;
    }
    string[] parts = StringUtil.SplitTopLevel(code.Substring(0, code.Length - 1), ',', true);
    if (parts.Length > 1 && lines != null)
    {
      int nameStart = DeclaratorStart(parts[0]);
      if (nameStart > 0)
      {
        string prefix = parts[0].Substring(0, nameStart);
        line = parts[0].TrimEnd() + ";";
        for (int i = 1; i < parts.Length; i++)
        {
          insertIndex++;
          lines.Insert(insertIndex, prefix + parts[i].Trim() + ";");
        }
      }
    }
    pendingInlineStatic = FieldInitializerIndex(line) > -1;
  }

  public static void GetWhileCondition(string line, out string condition)
  {
    condition = "";
    int whileIndex = StringUtil.IndexOfWord(line, Keywords.While, 0, true);
    if (whileIndex == -1)
    {
      return;
    }
    int openParen = StringUtil.IndexOfCode(line, '(', whileIndex);
    if (openParen > -1)
    {
      condition = Brackets.Inner(line, openParen).Trim();
    }
  }

  /// <summary>
  /// C++ has no "goto case X;". In the switch around the case line, each such statement becomes
  /// "goto case_X;", and a label "case_X:" is inserted as a source line after the case label it
  /// names (after insertIndex for the current one). Sections that need braces are left to
  /// Block.HandleCase.
  /// </summary>
  public static void ConvertCase(string line, List<string> lines, int index, ref int insertIndex)
  {
    if (lines == null || index < 0 || index >= lines.Count)
    {
      return;
    }
    int switchOpen = EnclosingSwitchBrace(lines, index);
    int switchEnd = switchOpen == -1 ? -1 : BlockScanner.FindBlockEnd(lines, switchOpen);
    if (switchEnd == -1)
    {
      return;
    }
    var labels = new Dictionary<string, string>();
    for (int i = switchOpen + 1; i < switchEnd; i++)
    {
      string text = lines[i].Trim();
      if (StringUtil.StartsWithToken(text, 0, Keywords.Switch, false, true))
      {
        // A nested switch owns its own goto statements.
        int nestedEnd = BlockScanner.FindBlockEnd(lines, i);
        i = nestedEnd > i ? nestedEnd : i;
        continue;
      }
      if (!StringUtil.StartsWithToken(text, 0, "goto case ", false, true) || !TextUtil.EndsWithChar(text, ';'))
      {
        continue;
      }
      string value = text.Substring("goto case ".Length).TrimEnd(';', ' ');
      if (!labels.TryGetValue(value, out string label))
      {
        label = CaseLabelName(value, switchOpen);
        labels[value] = label;
      }
      lines[i] = StringUtil.GetIndent(lines[i]) + "goto " + label + ";";
    }
    if (labels.Count == 0)
    {
      return;
    }
    for (int i = switchEnd - 1; i >= index; i--)
    {
      if (!IsCaseLabel(lines[i]) || !labels.TryGetValue(CaseValue(lines[i]), out string label))
      {
        continue;
      }
      string labelLine = StringUtil.GetIndent(lines[i]) + Preprocessor.IndentUnit + label + ":";
      if (i == index)
      {
        insertIndex = Math.Max(index, insertIndex) + 1;
        lines.Insert(insertIndex, labelLine);
      }
      else
      {
        lines.Insert(i + 1, labelLine);
      }
    }
  }

  /// <summary>
  /// In a static class, "TypeName.Member" names a static member, which C++ reaches with "::".
  /// </summary>
  public static void ConvertStaticMembers(ref string line)
  {
    string typeName = ClassContext.Current.GetClassName();
    if (typeName.Length == 0 || line.IndexOf('.') == -1)
    {
      return;
    }
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, typeName, index + 1, true)) > -1)
    {
      int dot = index + typeName.Length;
      if (dot + 1 < line.Length && line[dot] == '.' && IsNameStart(line[dot + 1]) && StringUtil.CharBefore(line, index - 1) != '.')
      {
        line = line.Substring(0, dot) + "::" + line.Substring(dot + 1);
      }
    }
  }

  /// <summary>
  /// Statements that have no meaning in C++, such as calls to the garbage collector, are commented
  /// out with a note. Returns true when the line is finished.
  /// </summary>
  public static bool TryConvertSpecialStatement(ref string line)
  {
    string statement = line.Trim();
    foreach (string prefix in gcCalls)
    {
      if (statement.StartsWith(prefix, StringComparison.Ordinal) && TextUtil.EndsWithChar(statement, ';'))
      {
        Notes.Add(NoteKind.GarbageCollectorCall);
        line = Comments.CommentOut(line);
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// With smart pointers, a pointer to a class type ("Foo*" or "Foo *") becomes
  /// std::shared_ptr&lt;Foo&gt;. A C# pointer declaration of several variables ("int* a, b") gets
  /// the pointer mark on each name, since in C++ it binds to the name.
  /// </summary>
  public static void ConvertPointers(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('*') == -1)
    {
      return;
    }
    if (Options.Cpp.UseSmartPointers)
    {
      ConvertClassPointers(ref line);
    }
    SplitPointerDeclarators(ref line);
  }

  /// <summary>
  /// Member access through a pointer takes "->": on this, on variables held through a pointer and
  /// on expressions whose type is a class type. base.Member becomes Base::Member, and names that
  /// start with a type or namespace take "::".
  /// </summary>
  public static void ConvertMemberAccess(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('.') == -1)
    {
      return;
    }
    TypeNameConverter.ConvertDottedNames(ref line);
    Rewriter.RewriteMemberAccess(ref line);
    Rewriter.RewriteThisAccess(ref line);
    bool[] mask = StringUtil.CodeMask(line);
    for (int i = 1; i < line.Length - 1; i++)
    {
      if (line[i] != '.' || !mask[i] || !IsNameStart(line[i + 1]) || line[i - 1] == '.' || line[i - 1] == '?')
      {
        continue;
      }
      string left = ExprUtil.OperandBefore(line, i, OperandOptions.None);
      if (left.Length == 0 || left.Length != left.TrimEnd().Length || MemberOperator(left) == null)
      {
        continue;
      }
      line = line.Substring(0, i) + "->" + line.Substring(i + 1);
      i++;
      mask = StringUtil.CodeMask(line);
    }
  }

  /// <summary>
  /// String literals become literals of the C++ string type (L"..." for std::wstring), also those
  /// that the steps after Rewriter.RewriteStringLiterals wrote. The message given to a std
  /// exception stays a narrow literal, since those take char strings.
  /// </summary>
  public static void ConvertStrings(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('"') == -1)
    {
      return;
    }
    Rewriter.RewriteStringLiterals(ref line);
    string prefix = StringPrefix + "\"";
    int quote = -1;
    while ((quote = line.IndexOf(prefix, quote + 1, StringComparison.Ordinal)) > -1)
    {
      if (quote > 0 && StringUtil.IsIdentifierChar(line[quote - 1]))
      {
        continue;
      }
      int end = LiteralEnd(line, quote + prefix.Length - 1);
      string literal = line.Substring(quote + prefix.Length - 1, end - quote - prefix.Length + 1);
      if (IsNarrowArgument(line, quote) && IsAscii(literal))
      {
        line = line.Remove(quote, prefix.Length - 1);
      }
    }
  }

  /// <summary>
  /// "this" passed on as a value: a struct passes a copy, "*this"; with smart pointers a class
  /// passes shared_from_this(), except in a constructor, which cannot call shared_from_this, so
  /// there "this" is kept with a note. Class returns are left to ConvertReturnWithSmartPointers.
  /// </summary>
  public static void ConvertConstructorCall(ref string line, bool isConstructor)
  {
    if (ThisValueIndexes(line).Count == 0)
    {
      return;
    }
    if (ClassContext.Current.CurrentKind == TypeKind.DotNetStructType)
    {
      ReplaceThisValues(ref line, "*" + Keywords.This);
      return;
    }
    if (!Options.Cpp.UseSmartPointers || StringUtil.StartsWithToken(line, 0, Keywords.Return, true, true))
    {
      return;
    }
    if (isConstructor)
    {
      Notes.Add(NoteKind.SharedFromThisInConstructor);
      return;
    }
    ReplaceThisValues(ref line, "shared_from_this()");
  }

  /// <summary>
  /// "return this" returns shared_from_this() when smart pointers are used (a copy, "*this", in a
  /// struct).
  /// </summary>
  public static void ConvertReturnWithSmartPointers(ref string line, IncludeTracker includes)
  {
    if (!StringUtil.StartsWithToken(line, 0, Keywords.Return, true, true) || ThisValueIndexes(line).Count == 0)
    {
      return;
    }
    if (ClassContext.Current.CurrentKind == TypeKind.DotNetStructType)
    {
      ReplaceThisValues(ref line, "*" + Keywords.This);
      return;
    }
    ReplaceThisValues(ref line, "shared_from_this()");
    if (includes != null)
    {
      includes.AddMemory();
    }
  }

  /// <summary>
  /// The last touches of a converted line: a cast of a std::any value (a C# object) becomes
  /// std::any_cast, nameof(x) becomes the literal of the name, and a doubled ';' at the end is
  /// dropped.
  /// </summary>
  public static void FinishLine(ref string line)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    line = line.TrimEnd();
    if (Options.Cpp.UseStdAny && line.IndexOf("cast<", StringComparison.Ordinal) > -1)
    {
      ConvertAnyCasts(ref line, "static_cast<", false);
      ConvertAnyCasts(ref line, "std::static_pointer_cast<", true);
    }
    int nameofIndex = -1;
    while ((nameofIndex = StringUtil.IndexOfWord(line, "nameof", nameofIndex + 1, true)) > -1)
    {
      int openParen = nameofIndex + "nameof".Length;
      if (openParen >= line.Length || line[openParen] != '(')
      {
        continue;
      }
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        break;
      }
      string name = Brackets.Inner(line, openParen, closeParen).Replace("->", ".").Replace("::", ".").Trim();
      int angle = name.IndexOf('<');
      if (angle > 0)
      {
        name = name.Substring(0, angle);
      }
      name = Identifiers.LastSegment(name, -1);
      line = line.Substring(0, nameofIndex) + StringPrefix + "\"" + name + "\"" + line.Substring(closeParen + 1);
    }
    if (line.EndsWith(";;", StringComparison.Ordinal) && StringUtil.IndexOfWord(line, Keywords.For, 0, true) == -1)
    {
      line = line.Substring(0, line.Length - 1);
    }
  }

  /// <summary>
  /// Moves a method body line from its place in the class to the indent of a definition outside
  /// the class: the part of its indent beyond methodIndent is kept.
  /// </summary>
  public static void ReindentForDefinition(ref string line, string methodIndent)
  {
    string indent = StringUtil.GetIndent(line);
    string target = TemplateHelper.TemplatePrefix;
    if (methodIndent.Length > 0 && indent.StartsWith(methodIndent, StringComparison.Ordinal))
    {
      line = target + line.Substring(methodIndent.Length);
    }
    else if (indent.Length < methodIndent.Length)
    {
      line = target + line.TrimStart();
    }
    else
    {
      line = target + line;
    }
  }

  /// <summary>
  /// Finishes a declaration line. Its access modifier is removed and, inside a type, written as
  /// an access section ("public:") when it differs from the current one. A type header writes the
  /// section in its enclosing type but leaves currentAccessModifier to the new type. A static field
  /// with an initializer becomes "inline static", and a std::mutex field is remembered as the lock
  /// field of its type.
  /// </summary>
  public static void FinishDeclaration(ref string line, bool isTypeDeclaration, bool isTypeHeader, bool isDelegate, bool isAccessor, bool isLocal, StringBuilder output, ref string currentAccessModifier)
  {
    bool inlineStatic = pendingInlineStatic;
    pendingInlineStatic = false;
    if (isLocal || string.IsNullOrEmpty(line))
    {
      return;
    }
    string access = "";
    int segmentStart = 0;
    while (segmentStart < line.Length)
    {
      int segmentEnd = line.IndexOf('\n', segmentStart);
      string segment = segmentEnd == -1 ? line.Substring(segmentStart) : line.Substring(segmentStart, segmentEnd - segmentStart);
      string trimmed = segment.TrimStart();
      access = ReadAccess(trimmed, out int length);
      if (length > 0)
      {
        int keywordStart = segmentStart + (segment.Length - trimmed.Length);
        int keywordEnd = keywordStart + length;
        while (keywordEnd < line.Length && line[keywordEnd] == ' ')
        {
          keywordEnd++;
        }
        line = line.Remove(keywordStart, keywordEnd - keywordStart);
        break;
      }
      if (segmentEnd == -1)
      {
        break;
      }
      segmentStart = segmentEnd + 1;
    }
    string declaration = line.Trim();
    if (inlineStatic && TextUtil.StartsWithCode(declaration, Keywords.Static + " ") && FieldInitializerIndex(declaration) > -1)
    {
      int staticIndex = StringUtil.IndexOfWord(line, Keywords.Static, 0, true);
      line = line.Insert(staticIndex, "inline ");
    }
    RecordDeclaredType(declaration, isTypeDeclaration, isTypeHeader);
    if (TextUtil.StartsWithCode(declaration, "std::mutex ") && TextUtil.EndsWithChar(declaration, ';'))
    {
      lockFields[LockKey] = declaration.Substring("std::mutex ".Length).TrimEnd(';', ' ');
    }
    if (access.Length == 0)
    {
      return;
    }
    bool opensType = isTypeHeader || (isTypeDeclaration && !isDelegate && !declaration.StartsWith("enum", StringComparison.Ordinal));
    string enclosingType = opensType ? ClassContext.Current.OuterClassName : ClassContext.Current.GetClassName();
    if (enclosingType.Length == 0 || output == null)
    {
      return;
    }
    if (opensType)
    {
      AppendSection(output, StringUtil.GetIndent(line), access);
    }
    else if (access != currentAccessModifier)
    {
      AppendSection(output, StringUtil.GetIndent(line), access);
      currentAccessModifier = access;
    }
  }

  /// <summary>
  /// Opens the first access section of a type with "public:" (so that members the converter
  /// generates, such as a default constructor, are reachable) unless public is current already.
  /// indent is the indent of the members. Returns whether a section was written.
  /// </summary>
  public static bool WriteAccessModifier(StringBuilder output, ref string currentAccessModifier, string indent)
  {
    if (output == null || currentAccessModifier == Keywords.Public)
    {
      return false;
    }
    AppendSection(output, indent, Keywords.Public);
    currentAccessModifier = Keywords.Public;
    return true;
  }

  /// <summary>
  /// The C++ access of the modifier that starts the line ("internal" is public, "protected
  /// internal" and "private protected" are protected), or "".
  /// </summary>
  public static string GetAccessModifier(string line)
  {
    return ReadAccess((line ?? "").TrimStart(), out _);
  }

  /// <summary>
  /// Removes from a definition header written outside its class the access modifier and the
  /// other specifiers only a declaration in the class may carry: virtual and explicit before it,
  /// override and final after the parameter list.
  /// </summary>
  public static void StripAccessModifier(ref string line)
  {
    string indent = StringUtil.GetIndent(line);
    string text = line.TrimStart();
    bool changed = true;
    while (changed)
    {
      ReadAccess(text, out int length);
      foreach (string specifier in new[] { Keywords.Virtual, "explicit" })
      {
        if (length == 0 && StringUtil.StartsWithToken(text, 0, specifier + " ", false, true))
        {
          length = specifier.Length;
        }
      }
      changed = length > 0;
      text = text.Substring(length).TrimStart();
    }
    int openParen = StringUtil.IndexOfCode(text, '(', 0);
    int closeParen = openParen == -1 ? -1 : Brackets.FindClose(text, openParen);
    if (closeParen > -1)
    {
      string tail = StringUtil.ReplaceWord(text.Substring(closeParen + 1), Keywords.Override, "", true, true);
      tail = StringUtil.ReplaceWord(tail, Keywords.Final, "", true, true);
      text = text.Substring(0, closeParen + 1) + (tail.Trim().Length == 0 ? "" : " " + tail.Trim());
    }
    line = indent + text;
  }

  /// <summary>
  /// Removes the default values of the parameters, which C++ allows only on the declaration.
  /// </summary>
  public static void StripDefaultValues(ref string line)
  {
    int openParen = StringUtil.IndexOfCode(line, '(', 0);
    int closeParen = Brackets.FindClose(line, openParen);
    if (openParen == -1 || closeParen == -1 || StringUtil.IndexOfCode(line, "=", openParen, true) == -1)
    {
      return;
    }
    string[] parameters = StringUtil.SplitTopLevel(Brackets.Inner(line, openParen, closeParen), ',', false);
    bool changed = false;
    for (int i = 0; i < parameters.Length; i++)
    {
      int equalsIndex = TopLevelAssignment(parameters[i]);
      if (equalsIndex > -1)
      {
        parameters[i] = parameters[i].Substring(0, equalsIndex).TrimEnd();
        changed = true;
      }
      parameters[i] = parameters[i].Trim();
    }
    if (changed)
    {
      line = line.Substring(0, openParen + 1) + string.Join(", ", parameters) + line.Substring(closeParen);
    }
  }

  /// <summary>
  /// Moves the assignments to fields that open a constructor body ("x = value;" or
  /// "this.x = value;") into the member initializer list ("x(value)"), as far as the values do not
  /// read other fields. The moved lines become "ignore".
  /// </summary>
  public static void ExtractMemberInitializers(ref string line, List<string> lines, int start, int blockEnd, out string fieldInitializers)
  {
    fieldInitializers = "";
    var fieldNames = new HashSet<string>();
    var fields = SymbolTable.Current.Fields;
    if (fields != null)
    {
      foreach (var field in fields)
      {
        fieldNames.Add(field.Name);
      }
    }
    int braceLine = BlockScanner.NextCodeLine(lines, start);
    if (fieldNames.Count == 0 || braceLine == -1 || braceLine >= blockEnd || lines[braceLine].Trim() != "{")
    {
      return;
    }
    var parameterNames = new HashSet<string>();
    int openParen = StringUtil.IndexOfCode(line, '(', 0);
    foreach (string parameter in StringUtil.SplitTopLevel(Brackets.Inner(line, openParen), ',', true))
    {
      int equalsIndex = TopLevelAssignment(parameter);
      parameterNames.Add(Identifiers.LastIdentifier((equalsIndex > -1 ? parameter.Substring(0, equalsIndex) : parameter).Trim(), -1));
    }
    var initializers = new List<string>();
    for (int i = braceLine + 1; i < blockEnd; i++)
    {
      string text = lines[i].Trim();
      if (text.Length == 0 || text == "ignore")
      {
        continue;
      }
      if (!TextUtil.EndsWithChar(text, ';') || StringUtil.IndexOfCode(text.Substring(0, text.Length - 1), ';', 0) > -1)
      {
        break;
      }
      string statement = text.Substring(0, text.Length - 1);
      int equalsIndex = TopLevelAssignment(statement);
      if (equalsIndex == -1)
      {
        break;
      }
      string target = statement.Substring(0, equalsIndex).Trim();
      string value = statement.Substring(equalsIndex + 1).Trim();
      if (target.StartsWith(Keywords.This + ".", StringComparison.Ordinal))
      {
        target = target.Substring(Keywords.This.Length + 1);
      }
      if (!fieldNames.Contains(target) || target.IndexOf('.') > -1 || value.Length == 0 || ReadsMembers(value, fieldNames, parameterNames))
      {
        break;
      }
      string converted = MainPass.ConvertSnippet(target + " = " + value + ";", true, null, false).Trim();
      int convertedEquals = TopLevelAssignment(converted);
      if (converted.IndexOf('\n') > -1 || convertedEquals == -1)
      {
        break;
      }
      initializers.Add(target + "(" + converted.Substring(convertedEquals + 1).Trim().TrimEnd(';').TrimEnd() + ")");
      lines[i] = "ignore";
    }
    fieldInitializers = string.Join(", ", initializers);
  }

  /// <summary>
  /// C++ has no static constructor. Its body becomes the constructor of a nested class
  /// StaticConstructor, of which the type holds one static instance; the new lines are inserted
  /// into the source in place of the static constructor and converted in turn.
  /// </summary>
  public static void ConvertStaticConstructor(string line, List<string> lines, int index)
  {
    int braceLine = BlockScanner.NextCodeLine(lines, index + 1);
    if (braceLine == -1 || !lines[braceLine].Trim().StartsWith("{"))
    {
      return;
    }
    int blockEnd = BlockScanner.FindBlockEnd(lines, braceLine);
    if (blockEnd == -1)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    string unit = Preprocessor.IndentUnit;
    for (int i = braceLine; i <= blockEnd; i++)
    {
      if (lines[i].Trim().Length > 0 && lines[i] != "ignore")
      {
        lines[i] = unit + lines[i];
      }
    }
    lines.Insert(blockEnd + 1, indent + "}");
    lines.Insert(blockEnd + 2, indent + "private static StaticConstructor staticConstructor = new StaticConstructor();");
    lines.Insert(braceLine, indent + unit + "public StaticConstructor()");
    lines.Insert(braceLine, indent + "{");
    lines.Insert(braceLine, indent + "private class StaticConstructor");
  }

  /// <summary>
  /// With vectors for arrays, an array return type "T[]" becomes std::vector&lt;T&gt; (nested for
  /// each further dimension): typeName and typeArguments take the vector, rank becomes "".
  /// </summary>
  public static void AdjustArrayType(ref string rank, ref string typeName, ref string typeArguments)
  {
    int dimensions = CountDimensions(rank);
    if (dimensions == 0)
    {
      return;
    }
    string inner = ElementType(typeName, typeArguments, "");
    for (int i = 1; i < dimensions; i++)
    {
      inner = "std::vector<" + inner + ">";
    }
    typeName = "std::vector";
    typeArguments = "<" + inner + ">";
    rank = "";
  }

  /// <summary>
  /// The C++ type of an array: a std::vector of the element type, nested once per dimension
  /// ("[,]" and "[][]" both give two). The element keeps its pointer suffix, or takes the one its
  /// type needs when pointerSuffix is "".
  /// </summary>
  public static string GetArrayType(string typeName, string rank, string typeArguments, string pointerSuffix)
  {
    string result = ElementType(typeName, typeArguments, pointerSuffix);
    int dimensions = Math.Max(CountDimensions(rank), 1);
    for (int i = 0; i < dimensions; i++)
    {
      result = "std::vector<" + result + ">";
    }
    return result;
  }

  /// <summary>
  /// "new T[n]" as a C++ array creation: the element type with its pointer ("new Foo*[n]" or
  /// "new std::shared_ptr&lt;Foo&gt;[n]"), rank as given (it may be inferred from the
  /// initializer), and "()" so that the elements start zeroed as in C#.
  /// </summary>
  public static void ConvertArrayCreation(ref string line, int newIndex, string rank, int squareIndex, int squareEnd, string typeName, string typeArguments)
  {
    if (newIndex < 0 || squareEnd < newIndex || squareEnd >= line.Length)
    {
      return;
    }
    string creation = Keywords.New + " " + ElementType(typeName, typeArguments, "") + rank;
    int rankEnd = RankEnd(line, squareIndex, squareEnd);
    if (StringUtil.CharAfter(line, rankEnd + 1) != '{')
    {
      creation += "()";
    }
    line = TextUtil.ReplaceAt(line, newIndex, 1 + rankEnd - newIndex, creation);
  }

  /// <summary>
  /// "new T[a][b]" (or "new T[a, b]") with vectors: nested std::vector values sized per
  /// dimension, "std::vector&lt;std::vector&lt;T&gt;&gt;(a, std::vector&lt;T&gt;(b))", which a
  /// std::vector declaration takes as it is. An empty dimension (a jagged array) leaves its
  /// vectors empty.
  /// </summary>
  public static void ConvertArrayCreationToVector(ref string line, int newIndex, string rank, int squareIndex, int squareEnd, string typeName, string typeArguments)
  {
    if (newIndex < 0 || squareEnd < newIndex || squareEnd >= line.Length)
    {
      return;
    }
    List<string> sizes = DimensionSizes(rank);
    if (sizes.Count == 0)
    {
      return;
    }
    string element = ElementType(typeName, typeArguments, "");
    var types = new string[sizes.Count];
    string type = element;
    for (int i = sizes.Count - 1; i >= 0; i--)
    {
      type = "std::vector<" + type + ">";
      types[i] = type;
    }
    string value = "";
    for (int i = sizes.Count - 1; i >= 0; i--)
    {
      if (sizes[i].Length == 0)
      {
        value = i == 0 ? types[0] + "()" : "";
        continue;
      }
      value = types[i] + "(" + sizes[i] + (value.Length > 0 ? ", " + value : "") + ")";
    }
    int rankEnd = RankEnd(line, squareIndex, squareEnd);
    line = TextUtil.ReplaceAt(line, newIndex, 1 + rankEnd - newIndex, value);
  }

  /// <summary>
  /// The rank "[n]" of "new T[] { ... }", n being the number of elements of the initializer.
  /// </summary>
  public static string InferArrayDimension(string line, int braceIndex)
  {
    int braceEnd = Brackets.FindClose(line, braceIndex);
    if (braceEnd == -1)
    {
      return "[]";
    }
    string elements = Brackets.Inner(line, braceIndex, braceEnd);
    return "[" + StringUtil.SplitTopLevel(elements, ',', true).Length + "]";
  }

  /// <summary>
  /// True when "new" at newIndex creates a value: a struct, enum, primitive, string or a C++
  /// library value type. Such a creation loses its "new".
  /// </summary>
  public static bool IsValueTypeCreation(string line, int newIndex)
  {
    int i = newIndex + Keywords.New.Length;
    while (i < line.Length && char.IsWhiteSpace(line[i]))
    {
      i++;
    }
    int nameStart = i;
    while (i < line.Length && (StringUtil.IsIdentifierChar(line[i]) || line[i] == '.' || line[i] == ':'))
    {
      i++;
    }
    string typeName = line.Substring(nameStart, i - nameStart);
    if (typeName.Length == 0)
    {
      return false;
    }
    bool hasTypeArguments = i < line.Length && line[i] == '<';
    if (ExceptionMapper.IsStdException(typeName))
    {
      return false;
    }
    if (IsStringType(typeName) || IsValueType(typeName, hasTypeArguments))
    {
      return true;
    }
    return typeName.StartsWith("std::", StringComparison.Ordinal) && !TypeMapper.IsCollection(typeName) && typeName != "std::shared_ptr";
  }

  /// <summary>
  /// Without smart pointers, an object created with new as a call argument is owned by no one;
  /// its type is written in C++ form and a note says that it is not deleted.
  /// </summary>
  public static void ConvertTemporaryCreation(ref string line, ref int newIndex, string cppType, string typeArguments, int parenIndex, int argumentsEnd)
  {
    if (newIndex < 0 || parenIndex <= newIndex || parenIndex >= line.Length)
    {
      return;
    }
    string creation = Keywords.New + " " + cppType.Replace(".", "::") + typeArguments;
    line = line.Substring(0, newIndex) + creation + line.Substring(parenIndex);
    Notes.Add(NoteKind.TemporaryObjectNotDeleted);
    // newIndex stays on the "new", so that creations nested in the arguments are still found.
    newIndex = Math.Min(newIndex, line.Length - 1);
  }

  /// <summary>
  /// The C++ type to cast to: class types their smart pointer (std::shared_ptr&lt;Foo&gt;, which
  /// Rewriter.RewriteCasts turns into the pointer casts) or pointer ("Foo*"), value types stay as
  /// they are, arrays become their vector type, and "T?" a std::optional.
  /// </summary>
  public static string GetCastType(string typeName)
  {
    string text = (typeName ?? "").Trim();
    bool isNullable = text.EndsWith("?", StringComparison.Ordinal);
    ExprUtil.SplitType(text.TrimEnd('?'), out string name, out string typeArguments, out string arraySuffix);
    string cppArguments = typeArguments;
    if (cppArguments.Length > 0)
    {
      TypeNameConverter.ConvertTypes(ref cppArguments);
    }
    if (arraySuffix.Length > 0)
    {
      return GetArrayType(name, arraySuffix, cppArguments, "");
    }
    if (ClassContext.Current.IsTypeParameter(name))
    {
      return name;
    }
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    if (isNullable && IsValueType(name, typeArguments.Length > 0))
    {
      return "std::optional<" + cppName + cppArguments + ">";
    }
    string pointerSuffix = GetPointerSuffix(cppName, false);
    if (Options.Cpp.UseSharedPtrFor(pointerSuffix))
    {
      return "std::shared_ptr<" + cppName + cppArguments + ">";
    }
    return cppName + cppArguments + pointerSuffix;
  }

  /// <summary>
  /// "*" for a type that C++ holds through a pointer (classes, interfaces, object without
  /// std::any), "" for values (primitives, enums, structs, strings, collections, delegates and
  /// other library types). A type parameter takes a pointer only when typeParametersArePointers.
  /// </summary>
  public static string GetPointerSuffix(string cppType, bool typeParametersArePointers)
  {
    string text = (cppType ?? "").Trim();
    if (text.Length == 0 || text.EndsWith("*", StringComparison.Ordinal) || text.EndsWith("&", StringComparison.Ordinal) || text.EndsWith("]", StringComparison.Ordinal) || text.EndsWith("?", StringComparison.Ordinal))
    {
      return "";
    }
    ExprUtil.SplitBaseType(text, out string name, out string typeArguments);
    switch (name)
    {
      case "auto":
      case "var":
      case "void":
      case "dynamic":
        return "";
    }
    if (ClassContext.Current.IsTypeParameter(name))
    {
      return typeParametersArePointers ? "*" : "";
    }
    if (TypeResolver.GetBuiltInKind(name) == BuiltInType.Object)
    {
      return Options.Cpp.UseStdAny ? "" : "*";
    }
    if (IsStringType(name) || name.StartsWith("std::", StringComparison.Ordinal) || TypeMapper.IsCollection(name) || IsValueType(name, typeArguments.Length > 0))
    {
      return "";
    }
    int argumentCount = typeArguments.Length == 0 ? 0 : StringUtil.SplitTopLevel(typeArguments.Substring(1, typeArguments.Length - 2), ',', false).Length;
    if (TypeMapper.IsDelegateType(name, argumentCount))
    {
      return "";
    }
    return "*";
  }

  /// <summary>
  /// The text between a type and a declared name: the pointer or reference mark bound to the
  /// name ("Foo *x", "const T &x"), or a plain space.
  /// </summary>
  public static string FormatPointer(string pointerMark)
  {
    string mark = (pointerMark ?? "").Trim();
    return mark.Length == 0 ? " " : " " + mark;
  }

  /// <summary>
  /// True for a C# value type: primitives, enums, structs (of the project, the symbol table or the
  /// framework), nullable types and C++ value templates such as std::pair.
  /// </summary>
  public static bool IsValueType(string typeName, bool hasTypeArguments)
  {
    string text = (typeName ?? "").Trim();
    if (text.EndsWith("?", StringComparison.Ordinal))
    {
      return true;
    }
    ExprUtil.SplitBaseType(text, out string name, out string typeArguments);
    hasTypeArguments |= typeArguments.Length > 0;
    if (name.Length == 0 || name.EndsWith("*", StringComparison.Ordinal) || name.EndsWith("]", StringComparison.Ordinal))
    {
      return false;
    }
    if (name.StartsWith("System.", StringComparison.Ordinal))
    {
      name = name.Substring("System.".Length);
    }
    if (IsPrimitive(name))
    {
      return true;
    }
    TypeRecord record = FindTypeRecord(name, hasTypeArguments);
    if (record != null)
    {
      return record.IsEnum || record.Kind == TypeKind.DotNetStructType;
    }
    string simpleName = name.Substring(Math.Max(name.LastIndexOf(':'), name.LastIndexOf('.')) + 1);
    if (valueTypeNames.Contains(name) || valueTypeNames.Contains(simpleName) || knownValueTypes.Contains(name) || name.StartsWith("std::chrono::", StringComparison.Ordinal))
    {
      return true;
    }
    return name == ClassContext.Current.GetClassName() && ClassContext.Current.CurrentKind == TypeKind.DotNetStructType;
  }

  /// <summary>
  /// How a parameter is passed: ref and out by reference; strings, params lists and values that
  /// C++ holds by value though C# holds them by reference (collections, delegates, std::any) by
  /// const reference when they are input; primitives, enums and structs by value (as C# copies
  /// them); class types through their pointer.
  /// </summary>
  public static void GetParameterPassing(string typeName, bool isString, bool isValueType, bool isRef, bool isOut, bool isInput, bool isParams, out bool passConst, out bool passByReference)
  {
    passConst = false;
    passByReference = false;
    if (isRef || isOut)
    {
      passByReference = true;
      return;
    }
    if (!isInput || isValueType)
    {
      return;
    }
    if (isString || isParams)
    {
      passConst = true;
      passByReference = true;
      return;
    }
    string name = (typeName ?? "").Trim();
    if (name.Length == 0 || ClassContext.Current.IsTypeParameter(name) || IsPrimitive(name))
    {
      return;
    }
    if (GetPointerSuffix(name, false).Length == 0)
    {
      passConst = true;
      passByReference = true;
    }
  }

  /// <summary>
  /// The C++ default value of a type: false, 0, a zero character, an empty string literal, a
  /// value-initialised struct, enum, collection or type parameter ("T()"), std::nullopt for "T?",
  /// and nullptr for class types (or when isPointer).
  /// </summary>
  public static string GetDefaultValue(string typeName, string typeArguments, bool isPointer)
  {
    string text = (typeName ?? "").Trim();
    string arguments = (typeArguments ?? "").Trim();
    if (isPointer || text.Length == 0 || text.EndsWith("*", StringComparison.Ordinal) || text.EndsWith("]", StringComparison.Ordinal))
    {
      return Keywords.Nullptr;
    }
    if (text.EndsWith("?", StringComparison.Ordinal))
    {
      return "std::nullopt";
    }
    if (arguments.Length == 0)
    {
      ExprUtil.SplitBaseType(text, out text, out arguments);
    }
    string name = text.StartsWith("System.", StringComparison.Ordinal) ? text.Substring("System.".Length) : text;
    switch (name)
    {
      case "bool":
      case "Boolean":
        return "false";
      case "float":
      case "Single":
        return "0.0f";
      case "double":
      case "Double":
      case "long double":
        return "0.0";
      case "char":
      case "Char":
      case "wchar_t":
      case "char16_t":
      case "char32_t":
        return StringPrefix + "'\\0'";
    }
    if (IsStringType(name))
    {
      return StringPrefix + "\"\"";
    }
    if (IsPrimitive(name))
    {
      return "0";
    }
    if (ClassContext.Current.IsTypeParameter(name))
    {
      return name + "()";
    }
    if (TypeResolver.GetBuiltInKind(name) == BuiltInType.Object)
    {
      return Options.Cpp.UseStdAny ? "std::any()" : Keywords.Nullptr;
    }
    if (name == "std::shared_ptr" || name == "std::unique_ptr" || name == "std::weak_ptr" || name == "std::function")
    {
      return Keywords.Nullptr;
    }
    string cppArguments = arguments;
    if (cppArguments.Length > 0)
    {
      TypeNameConverter.ConvertTypes(ref cppArguments);
    }
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    if (IsValueType(name, arguments.Length > 0) || GetPointerSuffix(cppName + cppArguments, false).Length == 0)
    {
      return cppName + cppArguments + "()";
    }
    return Keywords.Nullptr;
  }

  /// <summary>
  /// A class that derives from a base holding enable_shared_from_this gets a shared_from_this that
  /// returns its own type, when its body passes "this" on as a value. The helper is written before
  /// the closing brace at index.
  /// </summary>
  public static void WriteSharedFromThisHelper(string indent, StringBuilder output, string className, string baseClass, List<string> lines, int index)
  {
    if (output == null || string.IsNullOrEmpty(className) || lines == null || index < 0 || index >= lines.Count)
    {
      return;
    }
    int depth = 0;
    int bodyStart = -1;
    for (int i = index; i >= 0 && bodyStart == -1; i--)
    {
      string code = IncludeTracker.CodeOnly(lines[i]);
      for (int j = code.Length - 1; j >= 0; j--)
      {
        if (code[j] == '}')
        {
          depth++;
        }
        else if (code[j] == '{' && --depth == 0)
        {
          bodyStart = i;
          break;
        }
      }
    }
    bool passesThis = false;
    for (int i = Math.Max(bodyStart, 0); i <= index && !passesThis; i++)
    {
      passesThis = ThisValueIndexes(lines[i]).Count > 0;
    }
    if (!passesThis)
    {
      return;
    }
    string baseName = (baseClass ?? "").Trim().TrimEnd('*', ' ');
    if (baseName.StartsWith("std::shared_ptr<", StringComparison.Ordinal) && baseName.EndsWith(">", StringComparison.Ordinal))
    {
      baseName = baseName.Substring("std::shared_ptr<".Length, baseName.Length - "std::shared_ptr<".Length - 1).Trim();
    }
    baseName = baseName.Replace(".", "::");
    string unit = Preprocessor.IndentUnit;
    string member = indent + unit;
    output.Append("\r\n\r\n" + indent + Keywords.Public + ":");
    output.Append("\r\n" + member + "std::shared_ptr<" + className + "> shared_from_this()");
    output.Append("\r\n" + member + "{");
    output.Append("\r\n" + member + unit + "return std::static_pointer_cast<" + className + ">(" + baseName + "::shared_from_this());");
    output.Append("\r\n" + member + "}");
  }

  private static string StringPrefix
  {
    get
    {
      switch (Options.Cpp.StringType)
      {
        case StringKind.StdU16String:
          return "u";
        case StringKind.StdU32String:
          return "U";
        default:
          return "L";
      }
    }
  }

  private static bool IsNameStart(char c)
  {
    return char.IsLetter(c) || c == '_' || c == '~';
  }

  private static bool IsStringType(string name)
  {
    return TypeResolver.GetBuiltInKind(name) == BuiltInType.String || name == "wstring";
  }

  private static bool IsPrimitive(string name)
  {
    string text = (name ?? "").Trim();
    if (text.StartsWith("std::", StringComparison.Ordinal))
    {
      text = text.Substring("std::".Length);
    }
    return primitiveTypes.Contains(text) || text.StartsWith("DorbevoCoreTemp", StringComparison.Ordinal);
  }

  private static TypeRecord FindTypeRecord(string name, bool hasTypeArguments)
  {
    string dotted = name.Replace("::", ".");
    if (!hasTypeArguments)
    {
      return SymbolTable.Current.FindType(dotted, 0);
    }
    for (int count = 1; count <= 4; count++)
    {
      TypeRecord record = SymbolTable.Current.FindType(dotted, count);
      if (record != null)
      {
        return record;
      }
    }
    return null;
  }

  // The element type of an array or vector: class types as std::shared_ptr<T> or T*.
  private static string ElementType(string typeName, string typeArguments, string pointerSuffix)
  {
    string name = (typeName ?? "").Trim();
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    string suffix = (pointerSuffix ?? "").Trim();
    if (suffix.Length == 0)
    {
      suffix = GetPointerSuffix(cppName + typeArguments, false);
    }
    if (Options.Cpp.UseSharedPtrFor(suffix))
    {
      return "std::shared_ptr<" + cppName + typeArguments + ">";
    }
    return cppName + typeArguments + suffix;
  }

  // The end of the rank groups ("[3][4]") that start at squareIndex; squareEnd closes the first.
  private static int RankEnd(string line, int squareIndex, int squareEnd)
  {
    int end = squareEnd;
    while (end > -1 && end + 1 < line.Length && StringUtil.CharAfter(line, end + 1) == '[')
    {
      int close = Brackets.FindClose(line, line.IndexOf('[', end + 1));
      if (close == -1)
      {
        break;
      }
      end = close;
    }
    return end;
  }

  // "[]" is 1, "[,]" and "[][]" are 2, "[5]" is 1.
  private static int CountDimensions(string rank)
  {
    return DimensionSizes(rank).Count;
  }

  private static List<string> DimensionSizes(string rank)
  {
    var sizes = new List<string>();
    string text = rank ?? "";
    int open = text.IndexOf('[');
    while (open > -1)
    {
      int close = Brackets.FindClose(text, open);
      if (close == -1)
      {
        break;
      }
      foreach (string size in StringUtil.SplitTopLevel(Brackets.Inner(text, open, close), ',', false))
      {
        sizes.Add(size.Trim());
      }
      open = text.IndexOf('[', close + 1);
    }
    return sizes;
  }

  // The access keyword(s) at the start of the text as C++ access, with the length they take.
  private static string ReadAccess(string text, out int length)
  {
    length = 0;
    string[] forms = { "protected internal", "internal protected", "private protected", "public", "private", "protected", "internal" };
    foreach (string form in forms)
    {
      if (StringUtil.StartsWithToken(text, 0, form, false, true) && (text.Length == form.Length || !StringUtil.IsIdentifierChar(text[form.Length])))
      {
        length = form.Length;
        switch (form)
        {
          case "public":
          case "internal":
            return Keywords.Public;
          case "private":
            return Keywords.Private;
          default:
            return Keywords.Protected;
        }
      }
    }
    return "";
  }

  // Writes "access:" one level left of the members. A section left empty just before is replaced.
  private static void AppendSection(StringBuilder output, string memberIndent, string access)
  {
    string text = output.ToString().TrimEnd();
    int lineStart = text.LastIndexOf('\n') + 1;
    string lastLine = text.Substring(lineStart).Trim();
    if (lastLine == Keywords.Public + ":" || lastLine == Keywords.Private + ":" || lastLine == Keywords.Protected + ":")
    {
      int cut = lineStart == 0 ? 0 : lineStart - 1;
      if (cut > 0 && text[cut - 1] == '\r')
      {
        cut--;
      }
      output.Length = cut;
    }
    output.Append("\r\n" + SectionIndent(memberIndent) + access + ":");
  }

  private static string SectionIndent(string memberIndent)
  {
    string unit = Preprocessor.IndentUnit;
    if (unit.Length > 0 && memberIndent.EndsWith(unit, StringComparison.Ordinal))
    {
      return memberIndent.Substring(0, memberIndent.Length - unit.Length);
    }
    return memberIndent.Length > 0 ? memberIndent.Substring(0, memberIndent.Length - 1) : "";
  }

  // Remembers the structs and enums of the file, which are value types.
  private static void RecordDeclaredType(string declaration, bool isTypeDeclaration, bool isTypeHeader)
  {
    if (!isTypeDeclaration && !isTypeHeader)
    {
      return;
    }
    string text = declaration;
    foreach (string keyword in new[] { "struct ", "enum class ", "enum struct ", "enum " })
    {
      if (text.StartsWith(keyword, StringComparison.Ordinal))
      {
        string name = Identifiers.FirstIdentifier(text.Substring(keyword.Length), 0);
        if (name.Length > 0)
        {
          valueTypeNames.Add(name);
        }
        return;
      }
    }
  }

  // The index of the '=' of a plain assignment at the top level of the text, or -1.
  private static int TopLevelAssignment(string text)
  {
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      char c = text[i];
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}')
      {
        depth--;
      }
      else if (c == '=' && depth == 0)
      {
        char before = i > 0 ? text[i - 1] : ' ';
        char after = i + 1 < text.Length ? text[i + 1] : ' ';
        if (after != '=' && after != '>' && "=!<>+-*/%&|^?".IndexOf(before) == -1)
        {
          return i;
        }
      }
    }
    return -1;
  }

  // The '=' of a field initializer: an assignment before any parameter list.
  private static int FieldInitializerIndex(string declaration)
  {
    int equalsIndex = TopLevelAssignment(declaration);
    int parenIndex = StringUtil.IndexOfCode(declaration, '(', 0);
    return equalsIndex > -1 && (parenIndex == -1 || equalsIndex < parenIndex) ? equalsIndex : -1;
  }

  // Where the declared name of "modifiers Type name [= value]" starts.
  private static int DeclaratorStart(string declarator)
  {
    int equalsIndex = TopLevelAssignment(declarator);
    string left = (equalsIndex > -1 ? declarator.Substring(0, equalsIndex) : declarator).TrimEnd();
    int start = left.Length;
    while (start > 0 && StringUtil.IsIdentifierChar(left[start - 1]))
    {
      start--;
    }
    return start == left.Length ? -1 : start;
  }

  // The line of the '{' that opens the switch block enclosing line index, or -1.
  private static int EnclosingSwitchBrace(List<string> lines, int index)
  {
    int depth = 0;
    for (int i = index - 1; i >= 0; i--)
    {
      if (lines[i] == "ignore")
      {
        continue;
      }
      depth += BlockScanner.BraceBalance(lines[i]);
      if (depth > 0)
      {
        if (StringUtil.StartsWithToken(lines[i], 0, Keywords.Switch, true, true))
        {
          return i;
        }
        int header = i - 1;
        while (header >= 0 && (lines[header].Trim().Length == 0 || lines[header] == "ignore" || lines[header].Trim().StartsWith("//")))
        {
          header--;
        }
        return header >= 0 && StringUtil.StartsWithToken(lines[header], 0, Keywords.Switch, true, true) ? i : -1;
      }
    }
    return -1;
  }

  // The value of "case value:" (up to the first ':' that is not part of "::").
  private static string CaseValue(string line)
  {
    string text = line.Trim().Substring(Keywords.Case.Length);
    bool[] mask = StringUtil.CodeMask(text);
    for (int i = 0; i < text.Length; i++)
    {
      if (mask[i] && text[i] == ':' && (i + 1 >= text.Length || text[i + 1] != ':') && (i == 0 || text[i - 1] != ':'))
      {
        return text.Substring(0, i).Trim();
      }
    }
    return text.Trim();
  }

  // "case_" and the value spelled as an identifier; a switch other than the first one of the
  // file to use goto case adds its line number, so that labels in one method stay distinct.
  private static string CaseLabelName(string value, int switchLine)
  {
    var name = new StringBuilder("case_");
    foreach (char c in value)
    {
      name.Append(StringUtil.IsIdentifierChar(c) ? c : '_');
    }
    if (!gotoSwitches.Contains(switchLine))
    {
      gotoSwitches.Add(switchLine);
    }
    int position = gotoSwitches.IndexOf(switchLine);
    return position == 0 ? name.ToString() : name + "_" + (position + 1);
  }

  private static bool IsCaseLabel(string line)
  {
    string text = line.Trim();
    return StringUtil.StartsWithToken(text, 0, Keywords.Case, false, true) || TextUtil.RemoveWhitespace(text).StartsWith(Keywords.Default + ":", StringComparison.Ordinal);
  }

  // True when the value names a field other than a parameter of the same name, or this.
  private static bool ReadsMembers(string value, HashSet<string> fieldNames, HashSet<string> parameterNames)
  {
    bool[] mask = StringUtil.CodeMask(value);
    int i = 0;
    while (i < value.Length)
    {
      if (!mask[i] || !IsNameStart(value[i]) || (i > 0 && (StringUtil.IsIdentifierChar(value[i - 1]) || value[i - 1] == '.')))
      {
        i++;
        continue;
      }
      int end = i;
      while (end < value.Length && StringUtil.IsIdentifierChar(value[end]))
      {
        end++;
      }
      string word = value.Substring(i, end - i);
      if (word == Keywords.This || word == Keywords.Base || (fieldNames.Contains(word) && !parameterNames.Contains(word)))
      {
        return true;
      }
      i = end;
    }
    return false;
  }

  // The indexes of "this" used as a value: followed by ')', ',', ';', ':', '}' or the end.
  private static List<int> ThisValueIndexes(string line)
  {
    var found = new List<int>();
    if (string.IsNullOrEmpty(line) || line.IndexOf(Keywords.This, StringComparison.Ordinal) == -1)
    {
      return found;
    }
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, Keywords.This, index + 1, true)) > -1)
    {
      if (index > 0 && StringUtil.CharBefore(line, index - 1) == '*')
      {
        continue;
      }
      char next = StringUtil.CharAfter(line, index + Keywords.This.Length);
      if (next == ')' || next == ',' || next == ';' || next == ':' || next == '}' || next == '\0')
      {
        found.Add(index);
      }
    }
    return found;
  }

  private static void ReplaceThisValues(ref string line, string replacement)
  {
    List<int> indexes = ThisValueIndexes(line);
    for (int i = indexes.Count - 1; i >= 0; i--)
    {
      line = TextUtil.ReplaceAt(line, indexes[i], Keywords.This.Length, replacement);
    }
  }

  // "->" when the expression before a '.' is held through a pointer, or null to keep the '.'.
  private static string MemberOperator(string expression)
  {
    if (char.IsDigit(expression[0]) || expression[expression.Length - 1] == '"' || expression[expression.Length - 1] == '\'')
    {
      return null;
    }
    string dotted = expression.Replace("->", ".").Replace("::", ".");
    if (dotted.StartsWith(Keywords.This + ".", StringComparison.Ordinal))
    {
      dotted = dotted.Substring(Keywords.This.Length + 1);
    }
    if (Identifiers.IsSimpleName(dotted) && dotted.IndexOf('.') == -1)
    {
      VariableRecord variable = SymbolTable.Current.FindVariable(dotted);
      if (variable != null)
      {
        return variable.TypeInfo != null && variable.TypeInfo.IsPointer ? "->" : null;
      }
      return null;
    }
    if (TypeResolver.TryGetType(dotted, out string typeName, out string typeArguments, out string arraySuffix, false, true) && arraySuffix.Length == 0)
    {
      if (typeName.StartsWith("std::shared_ptr", StringComparison.Ordinal) || typeName.StartsWith("std::unique_ptr", StringComparison.Ordinal))
      {
        return "->";
      }
      string cppName = TypeMapper.ToCpp(typeName);
      if (!ClassContext.Current.IsTypeParameter(typeName) && GetPointerSuffix(cppName + typeArguments, false).Length > 0)
      {
        return "->";
      }
    }
    return null;
  }

  // static_cast<T>(o) and std::static_pointer_cast<T>(o) of a std::any o become std::any_cast.
  private static void ConvertAnyCasts(ref string line, string cast, bool isPointerCast)
  {
    int castIndex = -1;
    while ((castIndex = StringUtil.IndexOfCode(line, cast, castIndex + 1, true)) > -1)
    {
      if (castIndex > 0 && (StringUtil.IsIdentifierChar(line[castIndex - 1]) || line[castIndex - 1] == ':'))
      {
        continue;
      }
      int angleStart = castIndex + cast.Length - 1;
      int angleEnd = Brackets.FindCloseAngle(line, angleStart);
      if (angleEnd == -1 || angleEnd + 1 >= line.Length || line[angleEnd + 1] != '(')
      {
        continue;
      }
      int closeParen = Brackets.FindClose(line, angleEnd + 1);
      string operand = Brackets.Inner(line, angleEnd + 1, closeParen).Trim();
      if (closeParen == -1 || !Identifiers.IsSimpleName(operand) || TypeResolver.GetBuiltInKind(SymbolTable.Current.GetVariableType(operand)) != BuiltInType.Object)
      {
        continue;
      }
      string target = Brackets.Inner(line, angleStart, angleEnd).Trim();
      if (isPointerCast)
      {
        target = "std::shared_ptr<" + target + ">";
      }
      line = line.Substring(0, castIndex) + "std::any_cast<" + target + ">(" + operand + ")" + line.Substring(closeParen + 1);
    }
  }

  private static bool IsAscii(string text)
  {
    foreach (char c in text)
    {
      if (c > 127)
      {
        return false;
      }
    }
    return true;
  }

  // The index after the string or character literal whose quote is at start.
  private static int LiteralEnd(string line, int start)
  {
    char quote = line[start];
    bool verbatim = start > 0 && line[start - 1] == '@';
    int i = start + 1;
    while (i < line.Length)
    {
      if (!verbatim && line[i] == '\\')
      {
        i += 2;
        continue;
      }
      if (line[i] == quote)
      {
        if (verbatim && i + 1 < line.Length && line[i + 1] == quote)
        {
          i += 2;
          continue;
        }
        return i + 1;
      }
      i++;
    }
    return line.Length;
  }

  // A literal that is the argument of a std exception constructor (or of extern "C") stays narrow.
  private static bool IsNarrowArgument(string line, int quoteIndex)
  {
    string before = line.Substring(0, quoteIndex).TrimEnd();
    if (before.EndsWith(Keywords.Extern, StringComparison.Ordinal))
    {
      return true;
    }
    if (!before.EndsWith("(", StringComparison.Ordinal))
    {
      return false;
    }
    before = before.Substring(0, before.Length - 1).TrimEnd();
    int start = before.Length;
    while (start > 0 && (StringUtil.IsIdentifierChar(before[start - 1]) || before[start - 1] == ':'))
    {
      start--;
    }
    string called = before.Substring(start);
    return called.Length > 0 && (ExceptionMapper.IsStdException(called) || (called.StartsWith("std::", StringComparison.Ordinal) && (called.EndsWith("_error", StringComparison.Ordinal) || called.EndsWith("exception", StringComparison.Ordinal) || called == "std::invalid_argument" || called == "std::out_of_range" || called == "std::length_error" || called == "std::domain_error")));
  }

  private static void ConvertClassPointers(ref string line)
  {
    bool[] mask = StringUtil.CodeMask(line);
    for (int star = line.Length - 1; star > 0; star--)
    {
      if (line[star] != '*' || !mask[star] || line[star - 1] == '*' || (star + 1 < line.Length && (line[star + 1] == '*' || line[star + 1] == '=')))
      {
        continue;
      }
      char next = StringUtil.CharAfter(line, star + 1);
      if (!(IsNameStart(next) || next == '>' || next == ',' || next == ')' || next == '&' || next == '\0'))
      {
        continue;
      }
      int typeEnd = star;
      while (typeEnd > 0 && line[typeEnd - 1] == ' ')
      {
        typeEnd--;
      }
      int typeStart = typeEnd;
      if (typeStart > 0 && line[typeStart - 1] == '>')
      {
        typeStart = Brackets.FindOpenAngle(line, typeStart - 1);
        if (typeStart <= 0)
        {
          continue;
        }
      }
      while (typeStart > 0 && (StringUtil.IsIdentifierChar(line[typeStart - 1]) || line[typeStart - 1] == ':'))
      {
        typeStart--;
      }
      if (typeStart == typeEnd || !IsNameStart(line[typeStart]))
      {
        continue;
      }
      string type = line.Substring(typeStart, typeEnd - typeStart);
      ExprUtil.SplitBaseType(type, out string name, out _);
      string before = line.Substring(0, typeStart).TrimEnd();
      if (before.EndsWith(Keywords.New, StringComparison.Ordinal) || before.EndsWith("_cast<", StringComparison.Ordinal) || SymbolTable.Current.FindVariable(name) != null)
      {
        continue;
      }
      if (!ClassContext.Current.IsKnownType(name) || GetPointerSuffix(name, false) != "*")
      {
        continue;
      }
      string replacement = "std::shared_ptr<" + type.Replace(".", "::") + ">" + (IsNameStart(next) ? " " : "");
      int replaceEnd = star + 1;
      while (replaceEnd < line.Length && line[replaceEnd] == ' ' && IsNameStart(next))
      {
        replaceEnd++;
      }
      line = line.Substring(0, typeStart) + replacement + line.Substring(replaceEnd);
      mask = StringUtil.CodeMask(line);
      star = typeStart;
    }
  }

  // "int* a, b;" declares two pointers in C#: "int *a, *b;".
  private static void SplitPointerDeclarators(ref string line)
  {
    string text = line.Trim();
    if (!TextUtil.EndsWithChar(text, ';') || !ExprUtil.IsLocalDeclaration(text, out bool isTuple) || isTuple)
    {
      return;
    }
    int star = StringUtil.IndexOfCode(text, '*', 0);
    int equalsIndex = TopLevelAssignment(text);
    if (star == -1 || (equalsIndex > -1 && star > equalsIndex))
    {
      return;
    }
    string[] declarators = StringUtil.SplitTopLevel(text.Substring(star + 1, text.Length - star - 2), ',', false);
    if (declarators.Length < 2)
    {
      return;
    }
    var result = new StringBuilder(StringUtil.GetIndent(line) + text.Substring(0, star).TrimEnd() + FormatPointer("*") + declarators[0].Trim());
    for (int i = 1; i < declarators.Length; i++)
    {
      string declarator = declarators[i].Trim();
      result.Append(", " + (declarator.StartsWith("*", StringComparison.Ordinal) ? "" : "*") + declarator);
    }
    line = result.Append(';').ToString();
  }

  private static void JoinInitializerLines(ref string line, List<string> lines, int index)
  {
    string code = line.TrimEnd();
    bool braceOnNextLine = false;
    if (OpenInitializerBrace(code) == -1)
    {
      if (code.Length == 0 || TextUtil.EndsWithChar(code, ';') || TextUtil.EndsWithChar(code, '{') || TextUtil.EndsWithChar(code, '}'))
      {
        return;
      }
      int next = BlockScanner.NextCodeLine(lines, index + 1);
      if (next == -1 || !lines[next].Trim().StartsWith("{") || OpenInitializerBrace(code + " {") == -1)
      {
        return;
      }
      braceOnNextLine = true;
    }
    // The lines are joined only when the braces close before a preprocessor line.
    int balance = braceOnNextLine ? 0 : BlockScanner.BraceBalance(code);
    var pieces = new List<string>();
    int last = -1;
    for (int i = index + 1; i < lines.Count && i < index + 500; i++)
    {
      string piece = lines[i];
      if (piece == "ignore")
      {
        continue;
      }
      if (piece.Trim().StartsWith("#"))
      {
        return;
      }
      Comments.ExtractTrailingComment(ref piece, out _);
      piece = piece.Trim();
      if (piece.Length == 0 || piece.StartsWith("//"))
      {
        continue;
      }
      pieces.Add(piece);
      balance += BlockScanner.BraceBalance(piece);
      if (balance <= 0)
      {
        last = i;
        break;
      }
    }
    if (last == -1)
    {
      return;
    }
    // A statement that goes on after its closing brace ("}", then ");") takes those lines too.
    string joined = code + " " + string.Join(" ", pieces);
    int tail = BlockScanner.NextCodeLine(lines, last + 1);
    while (!TextUtil.EndsWithChar(joined, ';') && tail > -1 && ");,.".IndexOf(lines[tail].Trim()[0]) > -1 && !lines[tail].Trim().StartsWith("#"))
    {
      string piece = lines[tail];
      Comments.ExtractTrailingComment(ref piece, out _);
      joined += piece.Trim().StartsWith(".") || piece.Trim().StartsWith(")") || piece.Trim().StartsWith(";") || piece.Trim().StartsWith(",") ? piece.Trim() : " " + piece.Trim();
      last = tail;
      tail = BlockScanner.NextCodeLine(lines, last + 1);
    }
    for (int i = index + 1; i <= last; i++)
    {
      if (lines[i].Trim().Length > 0)
      {
        lines[i] = "ignore";
      }
    }
    line = joined;
  }

  // The outermost '{' left open on the line, when it opens an initializer; otherwise -1.
  private static int OpenInitializerBrace(string code)
  {
    bool[] mask = StringUtil.CodeMask(code);
    var open = new Stack<int>();
    for (int i = 0; i < code.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      if (code[i] == '{')
      {
        open.Push(i);
      }
      else if (code[i] == '}' && open.Count > 0)
      {
        open.Pop();
      }
    }
    if (open.Count == 0)
    {
      return -1;
    }
    int[] unclosed = open.ToArray();
    int brace = unclosed[unclosed.Length - 1];
    string before = code.Substring(0, brace).TrimEnd();
    if (before.Length == 0 || before.EndsWith("=>", StringComparison.Ordinal))
    {
      return -1;
    }
    if (before.EndsWith("=", StringComparison.Ordinal))
    {
      char previous = before.Length > 1 ? before[before.Length - 2] : ' ';
      return "=!<>".IndexOf(previous) == -1 ? brace : -1;
    }
    if (before == Keywords.Return || before.EndsWith(" " + Keywords.Return, StringComparison.Ordinal))
    {
      return brace;
    }
    int newIndex = StringUtil.LastIndexOfWord(before, Keywords.New, before.Length - 1, true);
    return newIndex > -1 && IsCreationTail(before.Substring(newIndex + Keywords.New.Length)) ? brace : -1;
  }

  // True for the rest of "new Type<Args>(arguments)[rank]": its parentheses balance, and outside
  // them there is nothing but the type and its rank.
  private static bool IsCreationTail(string text)
  {
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = 0; i < text.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      char c = text[i];
      if (c == '(')
      {
        depth++;
      }
      else if (c == ')')
      {
        if (--depth < 0)
        {
          return false;
        }
      }
      else if (depth == 0 && !(StringUtil.IsIdentifierChar(c) || char.IsWhiteSpace(c) || ".:<>,[]?".IndexOf(c) > -1))
      {
        return false;
      }
    }
    return depth == 0;
  }

  private static void ConvertIndexInitializers(ref string line)
  {
    if (line.IndexOf('[') == -1 || line.IndexOf('{') == -1)
    {
      return;
    }
    int brace = -1;
    while ((brace = StringUtil.IndexOfCode(line, '{', brace + 1)) > -1)
    {
      int close = Brackets.FindClose(line, brace);
      if (close == -1)
      {
        return;
      }
      string[] items = StringUtil.SplitTopLevel(Brackets.Inner(line, brace, close), ',', true);
      var pairs = new List<string>();
      foreach (string item in items)
      {
        string text = item.Trim();
        int squareEnd = text.StartsWith("[") ? Brackets.FindClose(text, 0) : -1;
        string rest = squareEnd == -1 ? "" : text.Substring(squareEnd + 1).TrimStart();
        if (!rest.StartsWith("=") || rest.StartsWith("=="))
        {
          pairs.Clear();
          break;
        }
        pairs.Add("{" + Brackets.Inner(text, 0, squareEnd).Trim() + ", " + rest.Substring(1).Trim() + "}");
      }
      if (pairs.Count > 0)
      {
        line = line.Substring(0, brace + 1) + " " + string.Join(", ", pairs) + " " + line.Substring(close);
      }
    }
  }

  // "x = [a, b]" and "return [a, b]" (C# collection expressions) become braced lists.
  private static void ConvertCollectionExpressions(ref string line)
  {
    int square = -1;
    while ((square = StringUtil.IndexOfCode(line, '[', square + 1)) > -1)
    {
      string before = line.Substring(0, square).TrimEnd();
      bool afterAssignment = before.EndsWith("=", StringComparison.Ordinal) && "=!<>".IndexOf(before.Length > 1 ? before[before.Length - 2] : ' ') == -1;
      bool afterReturn = before == Keywords.Return || before.EndsWith(" " + Keywords.Return, StringComparison.Ordinal);
      if (!afterAssignment && !afterReturn)
      {
        continue;
      }
      int close = Brackets.FindClose(line, square);
      if (close == -1 || Brackets.Inner(line, square, close).Contains(".."))
      {
        continue;
      }
      line = line.Substring(0, square) + "{" + line.Substring(square + 1, close - square - 1) + "}" + line.Substring(close + 1);
    }
  }
}
