using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// What the main pass knows about names: the types declared in the file (read by BeginFile) and
/// those the project and framework loaders add (AddType), the scopes of local variables, pending
/// class members and method renames. The Convert* members rewrite a C# statement line into C++
/// with that knowledge: member access through pointers, static and enum qualification, string and
/// collection members, property getters and setters, indexers and null checks.
/// </summary>
internal sealed class SymbolTable
{
  private enum Shape
  {
    Unknown,
    String,
    List,
    Dictionary,
    Set,
    Pair,
    Array,
    Number,
    Bool,
    Char,
    Enum,
    Struct,
    Class
  }

  // A name in a member access chain such as "a.b(x)[i]->c", with the type it resolves to.
  private sealed class Link
  {
    public int Start;
    public int NameEnd;
    public int End;
    public string Name = "";
    public string Separator = "";
    public int SeparatorStart = -1;
    public int ArgsOpen = -1;
    public int ArgsClose = -1;
    public List<int[]> Indexers = new List<int[]>();
    public TypeRecord Type;
    public TypeRecord ValueType;
    public VariableRecord Symbol;
    public TypeRecord StaticType;
    public bool IsThis;
    public bool IsBase;
  }

  private static readonly HashSet<string> modifiers = new HashSet<string> { "public", "private", "protected", "internal", "static", "readonly", "const", "virtual", "override", "abstract", "sealed", "new", "extern", "unsafe", "volatile", "async", "partial", "event", "fixed", "required", "ref", "out", "in", "params", "this", "scoped" };
  private static readonly HashSet<string> numberTypes = new HashSet<string> { "int", "long", "short", "byte", "sbyte", "uint", "ulong", "ushort", "float", "double", "decimal", "Int16", "Int32", "Int64", "UInt16", "UInt32", "UInt64", "Byte", "SByte", "Single", "Double", "Decimal", "size_t", "long long", "unsigned int", "unsigned long long", "unsigned short", "unsigned char", "signed char", "std::int64_t", "std::uint64_t", "std::int8_t", "std::uint8_t", "std::int16_t", "std::uint16_t", "std::int32_t", "std::uint32_t" };
  private static readonly HashSet<string> notHeads = new HashSet<string> { "new", "return", "typeof", "sizeof", "nameof", "is", "as", "var", "auto", "if", "while", "for", "foreach", "switch", "case", "else", "throw", "await", "default", "null", "nullptr", "true", "false", "operator", "delete", "const", "static", "out", "ref", "in", "std", "template", "typename", "using", "goto", "do", "catch", "try", "lock", "checked", "unchecked", "yield", "break", "continue" };

  private readonly List<VariableRecord> locals = new List<VariableRecord>();
  private readonly List<TypeRecord> fileTypes = new List<TypeRecord>();
  private readonly List<TypeRecord> addedTypes = new List<TypeRecord>();
  // Members queued per type (by qualified name) for its opening brace. The prescan queues the
  // backing fields of the auto properties that MainPass expands into accessors.
  private readonly Dictionary<string, List<string>> pendingMembers = new Dictionary<string, List<string>>();
  private string sourceText = "";
  private readonly Dictionary<string, string> methodRenames = new Dictionary<string, string>();
  private readonly Dictionary<string, RenameKind> renameKinds = new Dictionary<string, RenameKind>();
  private readonly HashSet<string> fileWords = new HashSet<string>();
  private MainPass lastState;

  public static SymbolTable Current { get; private set; } = new SymbolTable();

  /// <summary>
  /// Starts a file: forgets the locals, types, words and pending members of the previous one
  /// (loader types and renames stay) and reads the declarations of this one.
  /// </summary>
  public void BeginFile(IList<string> lines)
  {
    locals.Clear();
    fileTypes.Clear();
    pendingMembers.Clear();
    fileWords.Clear();
    lastState = null;
    string text = string.Join("\n", lines);
    sourceText = text;
    bool[] mask = StringUtil.CodeMask(text);
    var clean = new StringBuilder(text.Length);
    for (int i = 0; i < text.Length; i++)
    {
      clean.Append(mask[i] || text[i] == '\n' ? text[i] : ' ');
    }
    // Preprocessor lines are blanked so that their words are not read as declarations.
    string[] cleanLines = clean.ToString().Split('\n');
    for (int i = 0; i < cleanLines.Length; i++)
    {
      if (cleanLines[i].TrimStart().StartsWith("#"))
      {
        cleanLines[i] = new string(' ', cleanLines[i].Length);
      }
    }
    string code = string.Join("\n", cleanLines);
    int start = 0;
    for (int i = 0; i <= code.Length; i++)
    {
      if (i == code.Length || !StringUtil.IsIdentifierChar(code[i]))
      {
        if (i > start)
        {
          fileWords.Add(code.Substring(start, i - start));
        }
        start = i + 1;
      }
    }
    ScanBlock(code, 0, code.Length, "", null);
    foreach (TypeRecord type in fileTypes)
    {
      foreach (VariableRecord member in type.Members)
      {
        FixPointer(member.TypeInfo);
        foreach (VariableRecord parameter in member.Parameters)
        {
          FixPointer(parameter.TypeInfo);
        }
      }
    }
  }

  /// <summary>
  /// Adds a type known from outside the file (project or framework). File types of the same name
  /// still win in lookups.
  /// </summary>
  public void AddType(TypeRecord type)
  {
    if (type != null)
    {
      addedTypes.Add(type);
    }
  }

  /// <summary>
  /// Plans a rename of a method of a type: its definition takes the new name through
  /// TryGetRenamedMethod and its calls through ConvertMemberCalls.
  /// </summary>
  public void AddMethodRename(string typeName, string methodName, string newName, RenameKind kind)
  {
    methodRenames[typeName + "." + methodName] = newName;
    renameKinds[typeName + "." + methodName] = kind;
  }

  public void AddPendingMember(string member)
  {
    AddPendingMember(ClassContext.Current.QualifiedName, member);
  }

  private void AddPendingMember(string typeName, string member)
  {
    if (!pendingMembers.TryGetValue(typeName, out List<string> members))
    {
      pendingMembers[typeName] = members = new List<string>();
    }
    members.Add(member);
  }

  /// <summary>
  /// The members queued for the current type.
  /// </summary>
  public IReadOnlyList<string> PendingMembers
  {
    get
    {
      return pendingMembers.TryGetValue(ClassContext.Current.QualifiedName, out List<string> members) ? members : null;
    }
  }

  public void ClearPendingMembers()
  {
    pendingMembers.Remove(ClassContext.Current.QualifiedName);
  }

  // The types the file declares, as BeginFile read them.
  public IReadOnlyList<TypeRecord> FileTypes => fileTypes;

  /// <summary>
  /// The declared type the class context is in, or null.
  /// </summary>
  public TypeRecord CurrentType
  {
    get
    {
      string qualified = ClassContext.Current.QualifiedName;
      if (qualified.Length == 0)
      {
        return null;
      }
      return FindType(qualified, -1) ?? FindType(ClassContext.Current.GetClassName(), -1);
    }
  }

  /// <summary>
  /// Finds a type by simple, nested ("Outer.Inner") or namespace-qualified name, with "::" or "."
  /// separators. A negative typeArgumentCount matches any count.
  /// </summary>
  public TypeRecord FindType(string name, int typeArgumentCount = -1)
  {
    if (string.IsNullOrEmpty(name))
    {
      return null;
    }
    name = name.Replace("::", ".").Trim();
    if (name.StartsWith("global."))
    {
      name = name.Substring("global.".Length);
    }
    TypeRecord simpleMatch = null;
    foreach (List<TypeRecord> types in new[] { fileTypes, addedTypes })
    {
      foreach (TypeRecord type in types)
      {
        if (typeArgumentCount >= 0 && type.TypeArgumentCount != typeArgumentCount)
        {
          continue;
        }
        string qualified = type.QualifiedName.Length > 0 ? type.QualifiedName : type.Name;
        if (qualified == name || (type.Namespace.Length > 0 && type.Namespace + "." + qualified == name))
        {
          return type;
        }
        if (simpleMatch == null && type.Name == name)
        {
          simpleMatch = type;
        }
      }
    }
    string kind = simpleMatch == null ? SymbolTables.Instance.GetTypeKind(typeArgumentCount > 0 ? name + "`" + typeArgumentCount : name) : "";
    if (kind.Length > 0 && TypeMapper.ToCpp(name) == name)
    {
      // A type the framework or project loaders found that has no standard C++ form.
      simpleMatch = new TypeRecord(name, "", "", name) { Kind = kind == "interface" ? TypeKind.InterfaceType : kind == "struct" || kind == "enum" ? TypeKind.DotNetStructType : TypeKind.ClassType, IsEnum = kind == "enum", IsDelegate = kind == "delegate", TypeArgumentCount = Math.Max(typeArgumentCount, 0) };
    }
    return simpleMatch;
  }

  /// <summary>
  /// Registers a local variable, parameter or (with isField) a field of the current type, and
  /// returns its record. A name that is reserved in C++ gets a new name in NewName.
  /// </summary>
  public VariableRecord Register(string name, string typeName, bool isField, int depth, bool isStatic, string typeArguments, string arraySuffix, bool isLoopVariable, bool isKeys, bool isValues, bool isConst, bool isPointer, string originalTypeName, bool isEvent, bool isDisposable)
  {
    var type = new TypeRecord(typeName, typeArguments, arraySuffix, originalTypeName);
    FixPointer(type);
    type.IsPointer |= isPointer;
    var flags = new MemberFlags { IsField = isField, IsStatic = isStatic, IsConst = isConst, IsEvent = isEvent };
    var variable = new VariableRecord(name, type, depth, flags) { IsLoopVariable = isLoopVariable, IsKeys = isKeys, IsValues = isValues, IsDisposable = isDisposable };
    if (CppKeywords.IsReserved(name))
    {
      variable.NewName = Options.Naming.Escape(name);
    }
    if (isField && CurrentType != null)
    {
      CurrentType.AddMember(variable);
    }
    else
    {
      locals.Add(variable);
    }
    return variable;
  }

  /// <summary>
  /// Finds a local (innermost first), then a member of the current type or its bases. A dotted
  /// name is resolved as a member chain.
  /// </summary>
  public VariableRecord FindVariable(string name)
  {
    name = (name ?? "").Trim();
    foreach (string prefix in new[] { "this.", "this->" })
    {
      if (name.StartsWith(prefix))
      {
        return FindMember(CurrentType, name.Substring(prefix.Length), 0);
      }
    }
    for (int i = locals.Count - 1; i >= 0; i--)
    {
      if (locals[i].Name == name || locals[i].NewName == name)
      {
        return locals[i];
      }
    }
    VariableRecord member = FindMember(CurrentType, name, 0);
    if (member != null)
    {
      return member;
    }
    if (name.IndexOf('.') == -1 && name.IndexOf("->") == -1)
    {
      return null;
    }
    List<Link> chain = SingleChain(name);
    return chain != null && chain.Count > 1 ? chain[chain.Count - 1].Symbol : null;
  }

  /// <summary>
  /// The C# type name of a variable or member chain expression, or "" when it is not known.
  /// </summary>
  public string GetVariableType(string name)
  {
    TypeRecord type = ResolveExpression(name);
    return type == null ? "" : type.OriginalTypeName;
  }

  public bool IsKnownVariable(string name)
  {
    return locals.Exists(v => v.Name == name || v.NewName == name);
  }

  // The new name of a renamed member is written elsewhere in the file, so calls need a qualifier.
  public bool _g3515(string name, string newName)
  {
    return newName != name && fileWords.Contains(newName);
  }

  // A static member named at pos without receiver and hidden by a local is reached through context.
  public void _g4588(ref string code, int pos, string context, List<string> lines, int lineIndex, ref int position, bool option, MainPass state)
  {
    if (context.Length > 0 && _g3560.Receiver(code, pos).Length == 0 && IsKnownVariable(Identifiers.FirstIdentifier(code, pos)))
    {
      code = code.Insert(pos, context + "::");
    }
  }

  public bool IsEventField(string name)
  {
    VariableRecord variable = FindVariable(name);
    return variable != null && variable.Flags.IsEvent;
  }

  /// <summary>
  /// Whether the file names any known type of the namespace. A namespace of which no type is known
  /// counts as used.
  /// </summary>
  public bool IsNamespaceUsed(string namespaceName, string fileName)
  {
    namespaceName = (namespaceName ?? "").Replace("::", ".").Trim();
    if (fileWords.Count == 0 || namespaceName.Length == 0)
    {
      return true;
    }
    bool anyKnown = false;
    foreach (List<TypeRecord> types in new[] { fileTypes, addedTypes })
    {
      foreach (TypeRecord type in types)
      {
        if (type.Namespace == namespaceName || type.Namespace.StartsWith(namespaceName + "."))
        {
          anyKnown = true;
          if (fileWords.Contains(type.Name))
          {
            return true;
          }
        }
      }
    }
    return !anyKnown || fileWords.Contains(Identifiers.LastSegment(namespaceName, -1));
  }

  /// <summary>
  /// A constant pattern: a literal, an enum member or a const member.
  /// </summary>
  public bool IsConstantPattern(string pattern)
  {
    string text = (pattern ?? "").Trim();
    if (text.Length == 0 || text == "null" || text == Keywords.Nullptr)
    {
      return false;
    }
    if (text == "true" || text == "false" || StringUtil.IsStringLiteral(text) || text[0] == '\'')
    {
      return true;
    }
    string number = text.TrimStart('-', '+');
    if (number.Length > 0 && (char.IsDigit(number[0]) || (number[0] == '.' && number.Length > 1 && char.IsDigit(number[1]))))
    {
      return true;
    }
    List<Link> chain = SingleChain(text);
    if (chain == null)
    {
      return false;
    }
    Link last = chain[chain.Count - 1];
    if (chain.Count > 1 && chain[chain.Count - 2].StaticType != null && chain[chain.Count - 2].StaticType.IsEnum)
    {
      return true;
    }
    return last.Symbol != null && last.Symbol.Flags.IsConst;
  }

  /// <summary>
  /// The planned new name of the member being converted (ClassContext's member, else the member
  /// named by the current statement).
  /// </summary>
  public bool TryGetRenamedMethod(out string renamed)
  {
    return TryGetRenamedMethod(out renamed, out _);
  }

  public bool TryGetRenamedMethod(out string renamed, out RenameKind kind)
  {
    renamed = "";
    kind = RenameKind.None;
    string method = ClassContext.Current.MemberName;
    if (method.Length == 0)
    {
      string statement = ConversionState.CurrentStatement ?? "";
      int paren = StringUtil.IndexOfCode(statement, '(', 0);
      method = paren > 0 ? Identifiers.LastIdentifier(statement, paren - 1) : "";
    }
    string key = RenameKey(CurrentType, method);
    if (method.Length == 0 || !methodRenames.TryGetValue(key, out renamed))
    {
      renamed = "";
      return false;
    }
    renameKinds.TryGetValue(key, out kind);
    return true;
  }

  /// <summary>
  /// Records that a method of the current type was renamed for the given reason, so that calls
  /// to it are renamed too.
  /// </summary>
  public void RegisterRename(string methodName, RenameKind kind)
  {
    string key = RenameKey(CurrentType, methodName);
    renameKinds[key] = kind;
    if (!methodRenames.ContainsKey(key) && ClassContext.Current.MemberName.Length > 0 && ClassContext.Current.MemberName != methodName)
    {
      methodRenames[key] = ClassContext.Current.MemberName;
    }
  }

  /// <summary>
  /// Ends the scopes at depth and deeper: their locals are cleaned up (without smart pointers)
  /// and forgotten. Locals registered outside any block (snippets) end with any scope.
  /// </summary>
  public void CloseScope(int depth, StringBuilder output)
  {
    EmitCleanup(depth, output, "", true);
    locals.RemoveAll(v => v.Depth >= depth || v.Depth <= 0);
  }

  /// <summary>
  /// Writes the cleanup of the locals that a return, throw, break or continue leaves: all locals of
  /// the method with wholeMethod, else those at depth and deeper. keptValue (the returned or thrown
  /// value) is not cleaned up.
  /// </summary>
  public void EmitScopeCleanup(int depth, StringBuilder output, bool wholeMethod, string keptValue, bool loopExit)
  {
    EmitCleanup(wholeMethod && !loopExit ? 1 : depth, output, keptValue ?? "", false);
  }

  /// <summary>
  /// The instance fields of the current type.
  /// </summary>
  public IReadOnlyList<VariableRecord> Fields
  {
    get
    {
      var fields = new List<VariableRecord>();
      if (CurrentType != null)
      {
        foreach (VariableRecord member in CurrentType.Members)
        {
          if (member.Flags.IsField && !member.Flags.IsStatic && !member.Flags.IsConst)
          {
            fields.Add(member);
          }
        }
      }
      return fields;
    }
  }

  /// <summary>
  /// "delete field;" for each instance field of the current type that holds a disposable object
  /// through a pointer.
  /// </summary>
  public IReadOnlyList<string> DisposableFields
  {
    get
    {
      var statements = new List<string>();
      foreach (VariableRecord fieldRecord in Fields)
      {
        if (NeedsCleanup(fieldRecord))
        {
          statements.Add("delete " + fieldRecord.CppName + ";");
        }
      }
      return statements;
    }
  }

  // C# zero-initializes struct fields; C++ does so only through a constructor.
  public bool NeedsDefaultConstructor
  {
    get
    {
      return CurrentType != null && CurrentType.Kind == TypeKind.DotNetStructType && Fields.Count > 0;
    }
  }

  public bool HasDefaultConstructor
  {
    get
    {
      return CurrentType != null && CurrentType.HasDefaultConstructor;
    }
  }

  /// <summary>
  /// The C# declaration of the backing field of an auto property line, with the property's
  /// initializer: "private [static] [readonly] T backingName [= value];".
  /// </summary>
  public string GetBackingField(string line, bool isReadOnly)
  {
    int brace = line.IndexOf('{');
    string header = (brace > -1 ? line.Substring(0, brace) : line).TrimEnd();
    string initializer = "";
    int braceEnd = brace > -1 ? Brackets.FindClose(line, brace) : -1;
    if (braceEnd > -1)
    {
      string rest = line.Substring(braceEnd + 1).Trim().TrimEnd(';').Trim();
      if (rest.StartsWith("="))
      {
        initializer = rest.Substring(1).Trim();
      }
    }
    SplitDeclaration(header, out string typeText, out string name, out bool isStatic, out _, out _);
    return StringUtil.GetIndent(line) + Keywords.Private + " " + (isStatic ? Keywords.Static + " " : "") + (isReadOnly ? "readonly " : "") + typeText + " " + BackingFieldName(name) + (initializer.Length > 0 ? " = " + initializer : "") + ";";
  }

  /// <summary>
  /// Registers the variables a local declaration line declares, at the current block depth. For
  /// var the type is inferred from the initializer. A declared name that had to be renamed is
  /// renamed in the line.
  /// </summary>
  public void ConvertDeclaration(ref string line, bool isLocalDeclaration)
  {
    if (!isLocalDeclaration)
    {
      return;
    }
    string text = line.Trim().TrimEnd(';').Trim();
    bool isConst = false;
    while (true)
    {
      string word = Identifiers.FirstWord(text, 0);
      if (word == "const" || word == "readonly" || word == "static" || word == "ref" || word == "scoped" || word == "unsafe")
      {
        isConst |= word == "const";
        text = text.Substring(text.IndexOf(word) + word.Length).TrimStart();
        continue;
      }
      break;
    }
    int typeEnd = TypeTextEnd(text, 0);
    if (typeEnd <= 0)
    {
      return;
    }
    string typeText = text.Substring(0, typeEnd).Trim();
    string[] declarators = StringUtil.SplitTopLevel(text.Substring(typeEnd), ',', false);
    int depth = lastState == null ? 0 : lastState.BlockStack.Count;
    foreach (string declarator in declarators)
    {
      string part = declarator.Trim();
      int equals = TopLevelAssignment(part, out _);
      string name = (equals > -1 ? part.Substring(0, equals) : part).Trim();
      string value = equals > -1 ? part.Substring(equals + 1).Trim() : "";
      if (!Identifiers.IsSimpleName(name))
      {
        continue;
      }
      string csType = typeText;
      if (typeText == "var" && value.Length > 0)
      {
        TypeRecord inferred = ResolveExpression(value);
        if (inferred != null)
        {
          csType = inferred.OriginalTypeName + inferred.TypeArguments + inferred.ArraySuffix;
        }
        else if (TypeResolver.TryGetType(value, out string valueType, out string valueArguments, out string valueSuffix, false, true))
        {
          csType = valueType + valueArguments + valueSuffix;
        }
      }
      ExprUtil.SplitType(csType.TrimEnd('?'), out string typeName, out string typeArguments, out string arraySuffix);
      VariableRecord variable = Register(name, TypeMapper.ToCpp(typeName), false, depth, false, typeArguments, arraySuffix, false, false, false, isConst, false, typeName, false, false);
      if (variable.NewName.Length > 0)
      {
        line = StringUtil.ReplaceWord(line, name, variable.NewName, false, true);
      }
    }
  }

  /// <summary>
  /// Assignments to properties become setter calls ("obj.Name = v" -> "obj.setName(v)", compound
  /// operators through the getter), to indexers of declared types "setIndexer(i, v)". A get-only
  /// auto property assigned in its own class is assigned through its backing field.
  /// </summary>
  public void ConvertAssignment(ref string line, MainPass state)
  {
    Track(state, null, -1);
    int operatorIndex = TopLevelAssignment(line, out string op);
    if (operatorIndex <= 0 || op == "??=")
    {
      return;
    }
    string target = line.Substring(0, operatorIndex).Trim();
    List<Link> chain = SingleChain(target);
    if (chain == null)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    string value = line.Substring(operatorIndex + op.Length).Trim();
    bool hasSemicolon = value.EndsWith(";");
    value = value.TrimEnd(';').TrimEnd();
    string end = hasSemicolon ? ";" : "";
    string binary = op.Substring(0, op.Length - 1);
    Link last = chain[chain.Count - 1];
    string receiver = target.Substring(0, last.Start);
    if (last.Indexers.Count == 1 && last.ArgsOpen < 0)
    {
      TypeRecord indexed = last.Type;
      VariableRecord indexer = indexed == null ? null : FindMember(FindDeclared(indexed), "this[]", 0);
      if (indexer != null)
      {
        int[] brackets = last.Indexers[0];
        string arguments = target.Substring(brackets[0] + 1, brackets[1] - brackets[0] - 1);
        string owner = target.Substring(0, brackets[0]) + (indexed.IsPointer ? "->" : ".");
        string newValue = binary.Length == 0 ? value : owner + NameMapper.GetterPrefix + "Indexer(" + arguments + ") " + binary + " " + (ExprUtil.NeedsParentheses(value) ? "(" + value + ")" : value);
        line = indent + owner + SetterPrefix + "Indexer(" + arguments + ", " + newValue + ")" + end;
      }
      return;
    }
    if (last.Symbol == null || !last.Symbol.Flags.IsProperty || last.ArgsOpen > -1 || last.Indexers.Count > 0 || op == "+=" && last.Symbol.Flags.IsEvent)
    {
      return;
    }
    if (last.Symbol.Flags.IsAutoProperty && !last.Symbol.Flags.HasSetter && (chain.Count == 1 || (chain.Count == 2 && chain[0].IsThis)))
    {
      line = indent + receiver + BackingFieldName(last.Name) + " " + op + " " + value + end;
      return;
    }
    string operand = ExprUtil.NeedsParentheses(value) ? "(" + value + ")" : value;
    string setterValue = binary.Length == 0 ? value : receiver + NameMapper.GetterPrefix + last.Name + "() " + binary + " " + operand;
    line = indent + receiver + SetterPrefix + last.Name + "(" + setterValue + ")" + end;
  }

  /// <summary>
  /// Member access by the kind of its receiver: "->" through pointers and this, "::" after type
  /// names and base; calls to renamed methods take the new name.
  /// </summary>
  public void ConvertMemberCalls(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    // Calls of the file's methods go through ConverterParameters (params arrays, out variables,
    // keyword renames); the "out" it leaves is dropped as ParameterConverter does.
    string original = line;
    foreach (TypeRecord type in fileTypes)
    {
      foreach (VariableRecord method in new HashSet<VariableRecord>(type.Members))
      {
        if (state != null && method.Flags.IsMethod && StringUtil.IndexOfWord(line, method.CppName, 0, true) > -1)
        {
          ConverterParameters parameters = ConverterParameters.FromMethod(new Copyright_Dorbevo_Software_Solutions_g4331(method, type), className, false);
          if (method.NewName.Length > 0)
          {
            parameters.SetLibrary(_g4558.CppKeyword, false);
          }
          parameters.ProcessScope(ref line, className, className, false, lines, index, ref insertIndex, state);
        }
      }
    }
    if (line != original)
    {
      ParameterConverter.Convert(ref line, isDeclaration);
    }
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      if (link.ArgsOpen > -1 && link.Symbol != null && link.Symbol.Flags.IsMethod)
      {
        TypeRecord owner = k == 0 ? CurrentType : FindDeclared(chain[k - 1].StaticType ?? chain[k - 1].ValueType);
        if (methodRenames.TryGetValue(RenameKey(owner, link.Name), out string renamed) && renamed != link.Name)
        {
          return TextUtil.ReplaceAt(text, link.Start, link.Name.Length, renamed);
        }
      }
      if (k == 0 || link.Separator != ".")
      {
        return null;
      }
      Link previous = chain[k - 1];
      // The message of a std exception is what(), a narrow string: it is widened to the string
      // type C# code expects of Message (UTF-8, as the thrown message was narrowed).
      if (link.Name == "Message" && link.ArgsOpen < 0 && previous.ValueType != null && !previous.ValueType.IsPointer && ExceptionMapper.IsStdException(previous.ValueType.TypeName))
      {
        string what = text.Substring(chain[0].Start, link.SeparatorStart - chain[0].Start) + ".what()";
        string widen = Options.Cpp.StringType == StringKind.StdWString ? "std::wstring_convert<std::codecvt_utf8<wchar_t>, wchar_t>()" : Options.Cpp.StringType == StringKind.StdU16String ? "std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>()" : Options.Cpp.StringType == StringKind.StdU32String ? "std::wstring_convert<std::codecvt_utf8<char32_t>, char32_t>()" : "";
        return TextUtil.ReplaceAt(text, chain[0].Start, link.NameEnd - chain[0].Start, widen.Length > 0 ? widen + ".from_bytes(" + what + ")" : what);
      }
      if (previous.IsBase)
      {
        TypeRecord baseType = CurrentType == null ? null : FindType(CurrentType.BaseName, -1);
        string baseName = baseType != null ? baseType.CppName : (CurrentType != null ? CurrentType.BaseName.Replace(".", "::") : "");
        return baseName.Length == 0 ? null : TextUtil.ReplaceAt(text, previous.Start, link.Start - previous.Start, baseName + "::");
      }
      if (previous.IsThis || (previous.ValueType != null && previous.ValueType.IsPointer && previous.StaticType == null))
      {
        return TextUtil.ReplaceAt(text, link.SeparatorStart, 1, "->");
      }
      if (previous.StaticType != null && previous.ArgsOpen < 0 && previous.Indexers.Count == 0 && !previous.StaticType.IsEnum)
      {
        return TextUtil.ReplaceAt(text, link.SeparatorStart, 1, "::");
      }
      return null;
    });
  }

  /// <summary>
  /// Indexing a declared type with an indexer becomes its getter ("obj->getIndexer(i)"); indexing a
  /// collection or string held through a pointer dereferences it ("(*list)[i]").
  /// </summary>
  public void ConvertIndexers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      if (link.Indexers.Count == 0 || link.Type == null)
      {
        return null;
      }
      int[] brackets = link.Indexers[0];
      if (link.IsThis && IsDeclaredName(text, link.Start))
      {
        return null;
      }
      if (FindMember(FindDeclared(link.Type), "this[]", 0) != null)
      {
        string arguments = text.Substring(brackets[0] + 1, brackets[1] - brackets[0] - 1);
        string access = (link.Type.IsPointer ? "->" : ".") + NameMapper.GetterPrefix + "Indexer(" + arguments + ")";
        return TextUtil.ReplaceAt(text, brackets[0], brackets[1] - brackets[0] + 1, access);
      }
      Shape shape = ShapeOf(link.Type);
      if (link.Type.IsPointer && (shape == Shape.List || shape == Shape.Dictionary || shape == Shape.String || shape == Shape.Array))
      {
        int start = chain[0].Start;
        string receiver = text.Substring(start, brackets[0] - start);
        return TextUtil.ReplaceAt(text, start, brackets[0] - start, "(*" + receiver + ")");
      }
      return null;
    });
  }

  /// <summary>
  /// "Enum.Value" becomes "Enum::Value", with the member name mapped when enum names are mapped.
  /// </summary>
  public void ConvertEnumAccess(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    EditLinks(ref line, (text, chain, k) =>
    {
      if (k == 0 || chain[k - 1].StaticType == null || !chain[k - 1].StaticType.IsEnum)
      {
        return null;
      }
      Link link = chain[k];
      string name = link.Name;
      if (NameMapper.EnumMode != NameMappingMode.None && chain[k - 1].StaticType.EnumMembers.Contains(name) && NameMapper.TryMapEnumMember(name, out string mapped) && mapped != name)
      {
        name = mapped;
      }
      if (link.Separator == "::" && name == link.Name)
      {
        return null;
      }
      return TextUtil.ReplaceAt(text, link.SeparatorStart, link.NameEnd - link.SeparatorStart, "::" + name);
    });
  }

  /// <summary>
  /// In an enum member line "Name = value", references to other members of the same enum take
  /// their mapped names.
  /// </summary>
  public void ConvertEnumValue(ref string line, MainPass state)
  {
    int equals = line.IndexOf('=');
    if (equals == -1 || state == null)
    {
      return;
    }
    string qualified = ClassContext.Current.QualifiedName;
    TypeRecord enumType = FindType((qualified.Length > 0 ? qualified + "." : "") + state.CurrentEnumName, -1) ?? FindType(state.CurrentEnumName, -1);
    if (enumType == null)
    {
      return;
    }
    string value = line.Substring(equals + 1);
    foreach (List<Link> chain in ParseChains(value))
    {
      Link head = chain[0];
      if (chain.Count == 1 && head.ArgsOpen < 0 && enumType.EnumMembers.Contains(head.Name) && NameMapper.TryMapEnumMember(head.Name, out string mapped) && mapped != head.Name)
      {
        value = StringUtil.ReplaceWord(value, head.Name, mapped, true, true);
      }
    }
    line = line.Substring(0, equals + 1) + value;
  }

  /// <summary>
  /// Statement forms: "P++" and "--P" on a property go through its getter and setter; a foreach
  /// variable over a dictionary's Keys or Values reads the pair's first or second; renamed locals
  /// take their new names.
  /// </summary>
  public void ConvertStatement(ref string line, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    string statement = line.Trim().TrimEnd(';').Trim();
    foreach (string step in new[] { "++", "--" })
    {
      if (statement.Length > 2 && (statement.StartsWith(step) || statement.EndsWith(step)))
      {
        string target = statement.StartsWith(step) ? statement.Substring(2).Trim() : statement.Substring(0, statement.Length - 2).Trim();
        List<Link> chain = SingleChain(target);
        Link last = chain == null ? null : chain[chain.Count - 1];
        if (last != null && last.Symbol != null && last.Symbol.Flags.IsProperty && last.ArgsOpen < 0 && last.Indexers.Count == 0)
        {
          string receiver = target.Substring(0, last.Start);
          line = StringUtil.GetIndent(line) + receiver + SetterPrefix + last.Name + "(" + receiver + NameMapper.GetterPrefix + last.Name + "() " + step[0] + " 1);";
          return;
        }
      }
    }
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      if (k > 0 || link.Symbol == null || link.Symbol.Flags.IsField || link.Symbol.Flags.IsProperty || link.Symbol.Flags.IsMethod)
      {
        return null;
      }
      if (link.Symbol.NewName.Length > 0 && link.Name == link.Symbol.Name)
      {
        return TextUtil.ReplaceAt(text, link.Start, link.Name.Length, link.Symbol.NewName);
      }
      string following = text.Substring(link.End).TrimStart();
      bool isLoopDeclaration = following.StartsWith(":") && !following.StartsWith("::");
      if ((link.Symbol.IsKeys || link.Symbol.IsValues) && !isLoopDeclaration && (chain.Count == 1 || (chain[1].Name != "first" && chain[1].Name != "second")))
      {
        return text.Insert(link.NameEnd, link.Symbol.IsKeys ? ".first" : ".second");
      }
      return null;
    });
  }

  /// <summary>
  /// Members of strings become their std::basic_string forms ("s.Length" -> "s.length()",
  /// "s.Substring(i)" -> "s.substr(i)", "s.Contains(x)" -> "(s.find(x) != std::wstring::npos)");
  /// those without one go through the StringHelper class. ToString on numbers becomes
  /// std::to_wstring.
  /// </summary>
  public void ConvertStringMembers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    string stringType = TypeMapper.ToCpp("string");
    EditLinks(ref line, (text, chain, k) =>
    {
      if (k == 0)
      {
        return null;
      }
      Link link = chain[k];
      Shape owner = ShapeOf(chain[k - 1].ValueType);
      if (owner == Shape.Unknown || chain[k - 1].StaticType != null && chain[k - 1].ArgsOpen < 0)
      {
        return null;
      }
      int start = chain[0].Start;
      string receiver = text.Substring(start, link.SeparatorStart - start);
      string arguments = link.ArgsOpen > -1 ? text.Substring(link.ArgsOpen + 1, link.ArgsClose - link.ArgsOpen - 1) : "";
      bool isCall = link.ArgsOpen > -1;
      int end = isCall ? link.ArgsClose + 1 : link.NameEnd;
      string replacement = null;
      if (link.Name == "ToString" && isCall && arguments.Length == 0 && owner != Shape.String)
      {
        if (owner == Shape.Number)
        {
          replacement = stringType == "std::wstring" ? "std::to_wstring(" + receiver + ")" : StringHelperCall("toString", receiver, "");
        }
        else if (owner == Shape.Bool)
        {
          replacement = "(" + receiver + " ? \"True\" : \"False\")";
        }
        else if (owner == Shape.Char)
        {
          replacement = stringType + "(1, " + receiver + ")";
        }
      }
      else if (owner == Shape.String)
      {
        string sep = link.Separator == "->" ? "->" : ".";
        switch (isCall ? link.Name + "()" : link.Name)
        {
          case "Length":
            replacement = receiver + sep + "length()";
            break;
          case "Substring()":
            replacement = receiver + sep + "substr(" + arguments + ")";
            break;
          case "IndexOf()":
            replacement = "static_cast<int>(" + receiver + sep + "find(" + arguments + "))";
            break;
          case "LastIndexOf()":
            replacement = "static_cast<int>(" + receiver + sep + "rfind(" + arguments + "))";
            break;
          case "Contains()":
            replacement = "(" + receiver + sep + "find(" + arguments + ") != " + stringType + "::npos)";
            break;
          case "StartsWith()":
            replacement = receiver + sep + "starts_with(" + arguments + ")";
            break;
          case "EndsWith()":
            replacement = receiver + sep + "ends_with(" + arguments + ")";
            break;
          case "CompareTo()":
            replacement = receiver + sep + "compare(" + arguments + ")";
            break;
          case "Equals()":
            replacement = "(" + receiver + " == " + arguments + ")";
            break;
          case "ToString()":
          case "Clone()":
            replacement = receiver;
            break;
          case "Insert()":
            replacement = stringType + "(" + receiver + ").insert(" + arguments + ")";
            break;
          case "Remove()":
            replacement = stringType + "(" + receiver + ").erase(" + arguments + ")";
            break;
          case "ToUpper()":
          case "ToUpperInvariant()":
            replacement = StringHelperCall("toUpper", receiver, "");
            break;
          case "ToLower()":
          case "ToLowerInvariant()":
            replacement = StringHelperCall("toLower", receiver, "");
            break;
          case "Trim()":
          case "TrimStart()":
          case "TrimEnd()":
          case "Replace()":
          case "Split()":
          case "PadLeft()":
          case "PadRight()":
            replacement = StringHelperCall(char.ToLowerInvariant(link.Name[0]) + link.Name.Substring(1), receiver, arguments);
            break;
        }
      }
      return replacement == null ? null : TextUtil.ReplaceAt(text, start, end - start, replacement);
    });
  }

  /// <summary>
  /// Members of lists, arrays, dictionaries, sets and key-value pairs become their std forms:
  /// Count/Length -> size(), Add -> push_back/emplace/insert, ContainsKey -> find(k) != end(),
  /// Key/Value -> first/second, and so on.
  /// </summary>
  public void ConvertCollectionMembers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    EditLinks(ref line, (text, chain, k) =>
    {
      if (k == 0)
      {
        return null;
      }
      Link link = chain[k];
      Shape owner = ShapeOf(chain[k - 1].ValueType);
      if (owner != Shape.List && owner != Shape.Array && owner != Shape.Dictionary && owner != Shape.Set && owner != Shape.Pair)
      {
        return null;
      }
      if (owner == Shape.Array && !Options.Cpp.UseVectorsForArrays)
      {
        return null;
      }
      int start = chain[0].Start;
      string receiver = text.Substring(start, link.SeparatorStart - start);
      string sep = link.Separator == "->" ? "->" : ".";
      string value = sep == "->" ? "(*" + receiver + ")" : receiver;
      string arguments = link.ArgsOpen > -1 ? text.Substring(link.ArgsOpen + 1, link.ArgsClose - link.ArgsOpen - 1) : "";
      string[] parts = StringUtil.SplitTopLevel(arguments, ',', false);
      bool isCall = link.ArgsOpen > -1;
      int end = isCall ? link.ArgsClose + 1 : link.NameEnd;
      string member = isCall ? link.Name + "()" : link.Name;
      string replacement = null;
      if (owner == Shape.Pair)
      {
        replacement = member == "Key" ? receiver + sep + "first" : member == "Value" ? receiver + sep + "second" : null;
      }
      else if ((member == "Count" || member == "Length" || member == "LongLength") || (member == "Count()" && arguments.Length == 0))
      {
        replacement = receiver + sep + "size()";
      }
      else if (member == "Clear()")
      {
        replacement = receiver + sep + "clear()";
      }
      else if (member == "Any()" && arguments.Length == 0)
      {
        replacement = "!" + receiver + sep + "empty()";
      }
      else if (owner == Shape.Dictionary)
      {
        if (member == "ContainsKey()")
        {
          replacement = "(" + receiver + sep + "find(" + arguments + ") != " + value + ".end())";
        }
        else if (member == "Add()" && parts.Length == 2)
        {
          replacement = receiver + sep + "emplace(" + arguments + ")";
        }
        else if (member == "Remove()" && parts.Length == 1)
        {
          replacement = receiver + sep + "erase(" + arguments + ")";
        }
      }
      else if (owner == Shape.Set)
      {
        if (member == "Add()")
        {
          replacement = receiver + sep + "insert(" + arguments + ")";
        }
        else if (member == "Contains()")
        {
          replacement = "(" + receiver + sep + "find(" + arguments + ") != " + value + ".end())";
        }
        else if (member == "Remove()")
        {
          replacement = receiver + sep + "erase(" + arguments + ")";
        }
      }
      else
      {
        switch (member)
        {
          case "Add()":
            replacement = receiver + sep + "push_back(" + arguments + ")";
            break;
          case "AddRange()":
            replacement = receiver + sep + "insert(" + value + ".end(), " + arguments + ".begin(), " + arguments + ".end())";
            break;
          case "Insert()":
            replacement = parts.Length == 2 ? receiver + sep + "insert(" + value + ".begin() + " + parts[0].Trim() + ", " + parts[1].Trim() + ")" : null;
            break;
          case "RemoveAt()":
            replacement = receiver + sep + "erase(" + value + ".begin() + " + arguments + ")";
            break;
          case "Remove()":
            replacement = receiver + sep + "erase(std::remove(" + value + ".begin(), " + value + ".end(), " + arguments + "), " + value + ".end())";
            break;
          case "Contains()":
            replacement = "(std::find(" + value + ".begin(), " + value + ".end(), " + arguments + ") != " + value + ".end())";
            break;
          case "Sort()":
            replacement = arguments.Length == 0 ? "std::sort(" + value + ".begin(), " + value + ".end())" : null;
            break;
          case "Reverse()":
            replacement = arguments.Length == 0 ? "std::reverse(" + value + ".begin(), " + value + ".end())" : null;
            break;
          case "First()":
            replacement = arguments.Length == 0 ? receiver + sep + "front()" : null;
            break;
          case "Last()":
            replacement = arguments.Length == 0 ? receiver + sep + "back()" : null;
            break;
          case "ToList()":
          case "ToArray()":
            replacement = value;
            break;
        }
      }
      return replacement == null ? null : TextUtil.ReplaceAt(text, start, end - start, replacement);
    });
  }

  /// <summary>
  /// Reads of properties go through their getters: "obj.Name" -> "obj.getName()", and "Name" in
  /// its own class -> "getName()".
  /// </summary>
  public void ConvertPropertyAccess(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      if (link.Symbol == null || !link.Symbol.Flags.IsProperty || link.ArgsOpen > -1)
      {
        return null;
      }
      if (k == 0 && IsKnownVariable(link.Name))
      {
        return null;
      }
      int after = link.NameEnd;
      while (after < text.Length && text[after] == ' ')
      {
        after++;
      }
      if (after < text.Length && text[after] == '=' && (after + 1 >= text.Length || text[after + 1] != '='))
      {
        return null;
      }
      // A property named like its type ("Color Color"): a name followed by a name ("Color c") is
      // the type of a declaration.
      if (k == 0 && chain.Count == 1 && after < text.Length && (char.IsLetter(text[after]) || text[after] == '_') && FindType(link.Name, -1) != null && Array.IndexOf(new[] { "is", "as", "in", "and", "or", "not", "when", "switch", "with" }, Identifiers.FirstWord(text, after)) == -1)
      {
        return null;
      }
      return TextUtil.ReplaceAt(text, link.Start, link.NameEnd - link.Start, NameMapper.GetterPrefix + link.Name + "()");
    });
  }

  /// <summary>
  /// Comparisons with null: strings and collections (values in C++) test empty(), everything else
  /// compares with nullptr.
  /// </summary>
  public void ConvertNullChecks(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    Track(state, lines, index);
    for (int guard = 0; guard < 50; guard++)
    {
      bool changed = false;
      bool[] mask = StringUtil.CodeMask(line);
      for (int i = 0; i + 1 < line.Length && !changed; i++)
      {
        if (!mask[i] || (line[i] != '=' && line[i] != '!') || line[i + 1] != '=' || (i > 0 && "=!<>".IndexOf(line[i - 1]) > -1) || (i + 2 < line.Length && line[i + 2] == '='))
        {
          continue;
        }
        bool negated = line[i] == '!';
        string left = ExprUtil.OperandBefore(line, i, OperandOptions.None).Trim();
        string right = ExprUtil.OperandAfter(line, i + 1, OperandOptions.None).Trim();
        bool nullRight = right == "null" || right == Keywords.Nullptr;
        bool nullLeft = left == "null" || left == Keywords.Nullptr;
        if (nullRight == nullLeft)
        {
          continue;
        }
        string operand = nullRight ? left : right;
        Shape shape = ShapeOf(ResolveExpression(operand));
        int leftStart = TextUtil.LastIndexOfBefore(line, left, i);
        int rightStart = TextUtil.IndexOfText(line, right, i + 2);
        if (leftStart < 0 || rightStart < 0)
        {
          continue;
        }
        if (shape == Shape.String || shape == Shape.List || shape == Shape.Dictionary || shape == Shape.Set)
        {
          line = TextUtil.ReplaceAt(line, leftStart, rightStart + right.Length - leftStart, (negated ? "!" : "") + operand + ".empty()");
          changed = true;
        }
        else if (nullRight && right == "null")
        {
          line = TextUtil.ReplaceAt(line, rightStart, right.Length, Keywords.Nullptr);
          changed = true;
        }
        else if (nullLeft && left == "null")
        {
          line = TextUtil.ReplaceAt(line, leftStart, left.Length, Keywords.Nullptr);
          changed = true;
        }
      }
      if (!changed)
      {
        return;
      }
    }
  }

  // Remembers the converting state, whose block depth places the locals ConvertDeclaration
  // registers.
  private void Track(MainPass state, List<string> lines, int index)
  {
    if (state != null)
    {
      lastState = state;
    }
  }

  private void EmitCleanup(int depth, StringBuilder output, string keptValue, bool closing)
  {
    if (Options.Cpp.UseSmartPointers || output == null)
    {
      return;
    }
    // The statements take the indent of the last line written, one level deeper after an opening
    // brace. A scope whose last statement returns or throws needs no cleanup at its end.
    string text = output.ToString();
    int lineStart = text.LastIndexOf('\n') + 1;
    string lastLine = text.Substring(lineStart);
    string lastStatement = lastLine.Trim();
    if (closing && (StringUtil.StartsWithToken(lastStatement, 0, "return", false, true) || StringUtil.StartsWithToken(lastStatement, 0, Keywords.Throw, false, true)))
    {
      return;
    }
    string indent = StringUtil.GetIndent(lastLine) + (lastStatement.EndsWith("{") ? Preprocessor.IndentUnit : "");
    for (int i = locals.Count - 1; i >= 0; i--)
    {
      VariableRecord local = locals[i];
      if (local.Depth >= depth && !local.IsLoopVariable && local.CppName != keptValue.Trim() && NeedsCleanup(local))
      {
        output.Append("\r\n" + indent + "delete " + local.CppName + ";");
      }
    }
  }

  private bool NeedsCleanup(VariableRecord variable)
  {
    if (variable.IsDisposable)
    {
      return true;
    }
    TypeRecord declared = FindDeclared(variable.TypeInfo);
    return variable.TypeInfo.IsPointer && declared != null && declared.IsDisposable;
  }

  private static string RenameKey(TypeRecord type, string method)
  {
    return (type == null ? ClassContext.Current.QualifiedName : type.QualifiedName) + "." + method;
  }

  // The setter prefix follows the getter prefix of the naming convention ("get" -> "set").
  private static string SetterPrefix
  {
    get
    {
      return NameMapper.GetterPrefix.Replace("Get", "Set").Replace(Keywords.Get, Keywords.Set);
    }
  }

  private static string StringHelperCall(string function, string receiver, string arguments)
  {
    HelperRegistry.Require(HelperKind.StringHelper);
    return "StringHelper::" + function + "(" + receiver + (arguments.Trim().Length > 0 ? ", " + arguments.Trim() : "") + ")";
  }

  // Mirrors the backing field name ExpandAutoProperty gives an auto property.
  private static string BackingFieldName(string propertyName)
  {
    if (propertyName.IndexOf('.') > -1)
    {
      propertyName = Identifiers.LastSegment(propertyName, -1);
    }
    if (NameMapper.TryMapBackingField(propertyName, true, out string mapped))
    {
      return mapped;
    }
    string bare = propertyName.TrimStart('@');
    if (propertyName.StartsWith("@") && CppKeywords.IsReserved(bare))
    {
      return MainPass.TempPrivatePrefix + Options.Naming.Escape(bare);
    }
    return MainPass.TempPrivatePrefix + bare;
  }

  // Whether the name at start follows a type, as in "int this[int i]", rather than starting an
  // expression.
  private static bool IsDeclaredName(string text, int start)
  {
    string before = text.Substring(0, start).TrimEnd();
    if (before.Length == 0 || !(StringUtil.IsIdentifierChar(before[before.Length - 1]) || before.EndsWith(">")))
    {
      return false;
    }
    string word = Identifiers.LastIdentifier(before, -1);
    return Array.IndexOf(new[] { "return", "throw", "case", "else", "await", "in", "yield", "do" }, word) == -1;
  }

  // Applies one edit at a time, reparsing after each, until the edit function has nothing left
  // to change. Each edit must turn its match into text that no longer matches.
  private void EditLinks(ref string line, Func<string, List<Link>, int, string> edit)
  {
    for (int guard = 0; guard < 100; guard++)
    {
      string edited = null;
      foreach (List<Link> chain in ParseChains(line))
      {
        for (int k = 0; k < chain.Count && edited == null; k++)
        {
          edited = edit(line, chain, k);
        }
        if (edited != null)
        {
          break;
        }
      }
      if (edited == null || edited == line)
      {
        return;
      }
      line = edited;
    }
  }

  private List<Link> SingleChain(string text)
  {
    text = (text ?? "").Trim();
    List<List<Link>> chains = ParseChains(text);
    if (chains.Count == 0 || chains[0][0].Start != 0)
    {
      return null;
    }
    List<Link> chain = chains[0];
    return chain[chain.Count - 1].End == text.Length ? chain : null;
  }

  // The type of a literal, a creation ("new T(...)") or a member chain; null when not known.
  private TypeRecord ResolveExpression(string expression)
  {
    string text = ExprUtil.StripParentheses((expression ?? "").Trim());
    if (text.Length == 0)
    {
      return null;
    }
    if (StringUtil.IsStringLiteral(text) || text.StartsWith("$\"") || text.StartsWith("@\""))
    {
      return MakeType("string");
    }
    if (text == "true" || text == "false")
    {
      return MakeType("bool");
    }
    if (text[0] == '\'')
    {
      return MakeType("char");
    }
    if (char.IsDigit(text[0]))
    {
      bool isReal = text.IndexOf('.') > -1 || text.EndsWith("f") || text.EndsWith("d") || text.EndsWith("m");
      return MakeType(text.StartsWith("0x") ? "int" : isReal ? (text.EndsWith("f") ? "float" : "double") : text.EndsWith("L") ? "long" : "int");
    }
    if (StringUtil.StartsWithToken(text, 0, "new ", false, true))
    {
      string created = text.Substring(4).TrimStart();
      int end = TypeTextEnd(created, 0);
      if (end > 0)
      {
        string typeText = created.Substring(0, end).Trim();
        string rest = created.Substring(end).TrimStart();
        if (rest.StartsWith("["))
        {
          typeText += "[]";
        }
        return MakeType(typeText);
      }
    }
    List<Link> chain = SingleChain(text);
    return chain == null ? null : chain[chain.Count - 1].ValueType;
  }

  private TypeRecord MakeType(string csType)
  {
    ExprUtil.SplitType((csType ?? "").Trim().TrimEnd('?'), out string name, out string arguments, out string suffix);
    var type = new TypeRecord(TypeMapper.ToCpp(name), arguments, suffix, name);
    FixPointer(type);
    return type;
  }

  private TypeRecord InstanceOf(TypeRecord declared)
  {
    var type = new TypeRecord(declared.CppName, "", "", declared.QualifiedName.Length > 0 ? declared.QualifiedName : declared.Name);
    type.IsPointer = !declared.IsEnum && declared.Kind != TypeKind.DotNetStructType;
    return type;
  }

  // Class and interface instances are held through pointers; value types, strings and collections
  // are not. Unknown types follow CppHelper's rule.
  private void FixPointer(TypeRecord type)
  {
    if (type == null)
    {
      return;
    }
    string name = type.OriginalTypeName;
    if (type.ArraySuffix.Length > 0 || name == "var" || name == "auto" || name.Length == 0)
    {
      type.IsPointer = false;
      return;
    }
    TypeRecord declared = FindDeclared(type);
    if (declared != null)
    {
      type.IsPointer = !declared.IsEnum && declared.Kind != TypeKind.DotNetStructType;
      return;
    }
    Shape shape = ShapeOf(type);
    if (shape != Shape.Unknown)
    {
      type.IsPointer = false;
      return;
    }
    if (ClassContext.Current.IsTypeParameter(name))
    {
      type.IsPointer = false;
      return;
    }
    type.IsPointer = CppHelper.GetPointerSuffix(type.TypeName, false).Length > 0;
  }

  private TypeRecord FindDeclared(TypeRecord type)
  {
    if (type == null)
    {
      return null;
    }
    if (type.Members != null && (type.QualifiedName.Length > 0 || type.EnumMembers.Count > 0))
    {
      return type;
    }
    int count = type.TypeArguments.Length > 0 ? GenericArgs.Count(type.TypeArguments) : -1;
    return FindType(type.OriginalTypeName, count) ?? FindType(type.OriginalTypeName, -1) ?? FindType(type.TypeName, -1);
  }

  private VariableRecord FindMember(TypeRecord type, string name, int depth)
  {
    if (type == null || depth > 10)
    {
      return null;
    }
    VariableRecord member = type.FindMember(name);
    // A property read already rewritten into its getter call ("getX()") still stands for the
    // property, so the rest of its chain resolves.
    if (member == null && name.Length > NameMapper.GetterPrefix.Length && name.StartsWith(NameMapper.GetterPrefix))
    {
      member = type.FindMember(name.Substring(NameMapper.GetterPrefix.Length));
      member = member != null && member.Flags.IsProperty ? member : null;
    }
    if (member != null)
    {
      return member;
    }
    foreach (string baseName in type.BaseTypes)
    {
      ExprUtil.SplitBaseType(baseName, out string simpleName, out string arguments);
      TypeRecord baseType = FindType(simpleName, arguments.Length > 0 ? GenericArgs.Count(arguments) : -1);
      member = baseType == type ? null : FindMember(baseType, name, depth + 1);
      if (member != null)
      {
        return member;
      }
    }
    return null;
  }

  private static string BareName(string name)
  {
    name = (name ?? "").Trim();
    foreach (string prefix in new[] { "global::", "System.Collections.Generic.", "System.Collections.", "System.", "std::" })
    {
      if (name.StartsWith(prefix) && !(prefix == "std::"))
      {
        name = name.Substring(prefix.Length);
      }
    }
    return name;
  }

  private Shape ShapeOf(TypeRecord type)
  {
    if (type == null)
    {
      return Shape.Unknown;
    }
    if (type.ArraySuffix.Length > 0)
    {
      return Shape.Array;
    }
    string name = BareName(type.OriginalTypeName);
    string cpp = type.TypeName;
    if (name == "string" || name == "String" || cpp == "std::wstring" || cpp == "std::string" || cpp == "std::u16string" || cpp == "std::u32string")
    {
      return Shape.String;
    }
    switch (name)
    {
      case "List":
      case "IList":
      case "ICollection":
      case "IReadOnlyList":
      case "IReadOnlyCollection":
      case "Collection":
      case "IEnumerable":
      case "std::vector":
        return Shape.List;
      case "Dictionary":
      case "IDictionary":
      case "IReadOnlyDictionary":
      case "SortedDictionary":
      case "SortedList":
      case "ConcurrentDictionary":
      case "std::unordered_map":
      case "std::map":
        return Shape.Dictionary;
      case "HashSet":
      case "ISet":
      case "SortedSet":
      case "std::unordered_set":
      case "std::set":
        return Shape.Set;
      case "KeyValuePair":
      case "std::pair":
        return Shape.Pair;
      case "bool":
      case "Boolean":
        return Shape.Bool;
      case "char":
      case "Char":
      case "wchar_t":
        return Shape.Char;
    }
    if (cpp == "std::vector")
    {
      return Shape.List;
    }
    if (cpp == "std::unordered_map" || cpp == "std::map")
    {
      return Shape.Dictionary;
    }
    if (numberTypes.Contains(name) || numberTypes.Contains(cpp))
    {
      return Shape.Number;
    }
    TypeRecord declared = FindDeclared(type);
    if (declared != null)
    {
      return declared.IsEnum ? Shape.Enum : declared.Kind == TypeKind.DotNetStructType ? Shape.Struct : Shape.Class;
    }
    return Shape.Unknown;
  }

  private TypeRecord TypeArgument(TypeRecord type, int position)
  {
    if (type == null || type.TypeArguments.Length < 2)
    {
      return null;
    }
    string[] arguments = StringUtil.SplitTopLevel(type.TypeArguments.Substring(1, type.TypeArguments.Length - 2), ',', false);
    return position < arguments.Length ? MakeType(arguments[position]) : null;
  }

  // The type of value[i].
  private TypeRecord ElementOf(TypeRecord type)
  {
    if (type == null)
    {
      return null;
    }
    if (type.ArraySuffix.Length > 0)
    {
      int open = type.ArraySuffix.LastIndexOf('[');
      var element = new TypeRecord(type.TypeName, type.TypeArguments, type.ArraySuffix.Substring(0, open), type.OriginalTypeName);
      FixPointer(element);
      return element;
    }
    switch (ShapeOf(type))
    {
      case Shape.String:
        return MakeType("char");
      case Shape.List:
        return TypeArgument(type, 0);
      case Shape.Dictionary:
        return TypeArgument(type, 1);
    }
    VariableRecord indexer = FindMember(FindDeclared(type), "this[]", 0);
    return indexer == null ? null : indexer.TypeInfo;
  }

  // The type of the framework member of a string, collection or pair.
  private TypeRecord BuiltInMemberType(TypeRecord owner, string member, bool isCall)
  {
    Shape shape = ShapeOf(owner);
    switch (member)
    {
      case "Length":
      case "Count":
      case "IndexOf":
      case "LastIndexOf":
      case "CompareTo":
        return shape == Shape.Unknown ? null : MakeType("int");
      case "ToString":
        return isCall ? MakeType("string") : null;
      case "Contains":
      case "ContainsKey":
      case "StartsWith":
      case "EndsWith":
      case "Equals":
      case "Any":
        return shape == Shape.Unknown ? null : MakeType("bool");
    }
    if (shape == Shape.String)
    {
      return member == "Split" ? MakeType("string[]") : MakeType("string");
    }
    if (shape == Shape.Pair)
    {
      return member == "Key" ? TypeArgument(owner, 0) : member == "Value" ? TypeArgument(owner, 1) : null;
    }
    if (shape == Shape.Dictionary && (member == "Keys" || member == "Values"))
    {
      TypeRecord part = TypeArgument(owner, member == "Keys" ? 0 : 1);
      return part == null ? null : MakeType("List<" + part.OriginalTypeName + part.TypeArguments + part.ArraySuffix + ">");
    }
    if ((shape == Shape.List || shape == Shape.Array) && (member == "First" || member == "Last" || member == "ElementAt"))
    {
      return ElementOf(owner);
    }
    if ((shape == Shape.List || shape == Shape.Array) && (member == "ToList" || member == "ToArray"))
    {
      return owner;
    }
    return null;
  }

  // Finds the member access chains of a line, outermost first in text order; names inside call
  // arguments and indexers start chains of their own.
  private List<List<Link>> ParseChains(string line)
  {
    var chains = new List<List<Link>>();
    bool[] mask = StringUtil.CodeMask(line);
    int i = 0;
    while (i < line.Length)
    {
      char c = line[i];
      if (!mask[i] || !(char.IsLetter(c) || c == '_' || c == '@') || (i > 0 && (StringUtil.IsIdentifierChar(line[i - 1]) || line[i - 1] == '@')))
      {
        i++;
        continue;
      }
      int before = i - 1;
      while (before >= 0 && line[before] == ' ')
      {
        before--;
      }
      bool isMember = before >= 0 && (line[before] == '.' || (before > 0 && line[before] == '>' && line[before - 1] == '-') || (before > 0 && line[before] == ':' && line[before - 1] == ':'));
      bool afterNew = before >= 2 && line.Substring(0, before + 1).EndsWith("new") && (before < 3 || !StringUtil.IsIdentifierChar(line[before - 3]));
      List<Link> chain = ReadChain(line, mask, i);
      if (!isMember && !afterNew && chain.Count > 0 && !notHeads.Contains(chain[0].Name))
      {
        ResolveChain(chain);
        chains.Add(chain);
      }
      i = chain.Count > 0 ? chain[0].NameEnd : i + 1;
    }
    return chains;
  }

  private static List<Link> ReadChain(string line, bool[] mask, int start)
  {
    var chain = new List<Link>();
    int i = start;
    string separator = "";
    int separatorStart = -1;
    while (i < line.Length)
    {
      int nameStart = i;
      if (line[i] == '@')
      {
        i++;
      }
      while (i < line.Length && StringUtil.IsIdentifierChar(line[i]))
      {
        i++;
      }
      if (i == nameStart || (i == nameStart + 1 && line[nameStart] == '@'))
      {
        break;
      }
      var link = new Link { Start = nameStart, Name = line.Substring(nameStart, i - nameStart).TrimStart('@'), Separator = separator, SeparatorStart = separatorStart };
      if (i < line.Length && line[i] == '<')
      {
        int close = GenericEnd(line, i);
        if (close > -1 && (close + 1 == line.Length || "(.:".IndexOf(line[close + 1]) > -1 || (close + 2 < line.Length && line[close + 1] == '-' && line[close + 2] == '>')))
        {
          i = close + 1;
        }
      }
      link.NameEnd = i;
      if (i < line.Length && line[i] == '(' && mask[i])
      {
        int close = Brackets.FindClose(line, i);
        if (close == -1)
        {
          link.End = i;
          chain.Add(link);
          break;
        }
        link.ArgsOpen = i;
        link.ArgsClose = close;
        i = close + 1;
      }
      while (i < line.Length && line[i] == '[' && mask[i])
      {
        int close = Brackets.FindCloseSquare(line, i);
        if (close == -1)
        {
          break;
        }
        link.Indexers.Add(new[] { i, close });
        i = close + 1;
      }
      link.End = i;
      chain.Add(link);
      if (i + 1 < line.Length && line[i] == '.' && mask[i] && (char.IsLetter(line[i + 1]) || line[i + 1] == '_' || line[i + 1] == '@'))
      {
        separator = ".";
        separatorStart = i;
        i++;
      }
      else if (i + 2 < line.Length && ((line[i] == '-' && line[i + 1] == '>') || (line[i] == ':' && line[i + 1] == ':')) && (char.IsLetter(line[i + 2]) || line[i + 2] == '_'))
      {
        separator = line.Substring(i, 2);
        separatorStart = i;
        i += 2;
      }
      else
      {
        break;
      }
    }
    return chain;
  }

  // The closing '>' of type arguments starting at open, or -1 when the '<' is an operator.
  private static int GenericEnd(string line, int open)
  {
    int depth = 0;
    for (int i = open; i < line.Length; i++)
    {
      char c = line[i];
      if (c == '<')
      {
        depth++;
      }
      else if (c == '>')
      {
        if (--depth == 0)
        {
          return i;
        }
      }
      else if (!(StringUtil.IsIdentifierChar(c) || " ,.:[]*&?".IndexOf(c) > -1))
      {
        return -1;
      }
    }
    return -1;
  }

  private void ResolveChain(List<Link> chain)
  {
    string prefix = "";
    for (int k = 0; k < chain.Count; k++)
    {
      Link link = chain[k];
      bool isCall = link.ArgsOpen > -1;
      if (k == 0)
      {
        if (link.Name == "this")
        {
          link.IsThis = true;
          link.Type = CurrentType == null ? null : InstanceOf(CurrentType);
        }
        else if (link.Name == "base")
        {
          link.IsBase = true;
        }
        else
        {
          link.Symbol = FindVariable(link.Name);
          TypeRecord namedType = FindType(link.Name, -1);
          // A member named like its type ("Kind Kind") is the type when the next name is one of
          // the type's static members or enum values.
          if (link.Symbol != null && namedType != null && chain.Count > 1 && link.ArgsOpen < 0 && link.Indexers.Count == 0)
          {
            VariableRecord next = namedType.FindMember(chain[1].Name);
            if (namedType.EnumMembers.Contains(chain[1].Name) || (next != null && next.Flags.IsStatic))
            {
              link.Symbol = null;
            }
          }
          if (link.Symbol == null)
          {
            link.StaticType = namedType;
          }
        }
      }
      else
      {
        Link previous = chain[k - 1];
        TypeRecord owner = previous.ValueType;
        if (previous.IsBase)
        {
          link.Symbol = CurrentType == null ? null : FindMember(FindType(CurrentType.BaseName, -1), link.Name, 0);
        }
        else if (previous.StaticType != null && !(previous.ArgsOpen > -1))
        {
          link.Symbol = FindMember(previous.StaticType, link.Name, 0);
          if (link.Symbol == null && previous.StaticType.IsEnum && previous.StaticType.EnumMembers.Contains(link.Name))
          {
            link.Type = InstanceOf(previous.StaticType);
          }
          else if (link.Symbol == null)
          {
            link.StaticType = FindType((previous.StaticType.QualifiedName.Length > 0 ? previous.StaticType.QualifiedName : previous.StaticType.Name) + "." + link.Name, -1);
          }
        }
        else if (owner != null)
        {
          link.Symbol = FindMember(FindDeclared(owner), link.Name, 0);
          if (link.Symbol == null)
          {
            link.Type = BuiltInMemberType(owner, link.Name, isCall);
          }
        }
        else if (prefix.Length > 0)
        {
          // An unresolved head may be a namespace: "Geometry.Color".
          link.StaticType = FindType(prefix + "." + link.Name, -1);
        }
      }
      if (link.Symbol != null)
      {
        link.Type = link.Symbol.Flags.IsMethod && !isCall ? null : link.Symbol.TypeInfo;
      }
      else if (link.StaticType != null && isCall)
      {
        link.Type = InstanceOf(link.StaticType);
      }
      TypeRecord value = link.Type;
      foreach (int[] indexer in link.Indexers)
      {
        value = ElementOf(value);
      }
      link.ValueType = value;
      bool resolved = link.Type != null || link.StaticType != null || link.IsThis || link.IsBase || link.Symbol != null;
      prefix = !resolved && !isCall && link.Indexers.Count == 0 && (k == 0 || prefix.Length > 0) ? (prefix.Length > 0 ? prefix + "." : "") + link.Name : "";
    }
  }

  // The end of a type at position start of text ("List<int>[] x" -> 9), or -1.
  private static int TypeTextEnd(string text, int start)
  {
    int i = start;
    while (i < text.Length && (StringUtil.IsIdentifierChar(text[i]) || text[i] == '.' || text[i] == '@' || (text[i] == ':' && i + 1 < text.Length && text[i + 1] == ':')))
    {
      i += text[i] == ':' ? 2 : 1;
    }
    if (i == start)
    {
      return -1;
    }
    if (i < text.Length && text[i] == '<')
    {
      int close = GenericEnd(text, i);
      if (close == -1)
      {
        return -1;
      }
      i = close + 1;
    }
    while (i < text.Length && (text[i] == '?' || text[i] == '*'))
    {
      i++;
    }
    while (i < text.Length && text[i] == '[')
    {
      int close = text.IndexOf(']', i);
      if (close == -1 || text.Substring(i + 1, close - i - 1).Trim(',', ' ').Length > 0)
      {
        break;
      }
      i = close + 1;
    }
    if (i >= text.Length || text[i] != ' ')
    {
      return -1;
    }
    return i;
  }

  // The index of the first assignment operator outside brackets (=, +=, <<=, ??=, ...), or -1.
  private static int TopLevelAssignment(string text, out string op)
  {
    op = "";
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
        char next = i + 1 < text.Length ? text[i + 1] : ' ';
        char previous = i > 0 ? text[i - 1] : ' ';
        if (next == '=' || next == '>' || previous == '=' || previous == '!')
        {
          i++;
          continue;
        }
        int start = i;
        if (previous == '<' || previous == '>')
        {
          // "<=" and ">=" compare; "<<=" and ">>=" assign.
          if (i < 2 || text[i - 2] != previous)
          {
            continue;
          }
          start = i - 2;
        }
        else if ("+-*/%&|^".IndexOf(previous) > -1)
        {
          start = i - 1;
        }
        else if (previous == '?' && i >= 2 && text[i - 2] == '?')
        {
          start = i - 2;
        }
        op = text.Substring(start, i - start + 1);
        return start;
      }
    }
    return -1;
  }

  // Splits "modifiers Type name" into its type text and name.
  private static void SplitDeclaration(string header, out string typeText, out string name, out bool isStatic, out bool isConst, out bool isReadOnly)
  {
    isStatic = false;
    isConst = false;
    isReadOnly = false;
    string text = header.Trim();
    while (true)
    {
      string word = Identifiers.FirstWord(text, 0);
      if (word.Length == 0 || !modifiers.Contains(word) || word == "this")
      {
        break;
      }
      isStatic |= word == "static" || word == "const";
      isConst |= word == "const";
      isReadOnly |= word == "readonly";
      text = text.Substring(text.IndexOf(word) + word.Length).TrimStart();
    }
    int nameStart = text.Length;
    while (nameStart > 0 && (StringUtil.IsIdentifierChar(text[nameStart - 1]) || text[nameStart - 1] == '@' || text[nameStart - 1] == '.'))
    {
      nameStart--;
    }
    name = text.Substring(nameStart).Trim();
    typeText = text.Substring(0, nameStart).Trim();
  }

  private List<VariableRecord> ParseParameters(string text)
  {
    var parameters = new List<VariableRecord>();
    if (text.Trim().Length == 0)
    {
      return parameters;
    }
    foreach (string part in StringUtil.SplitTopLevel(text, ',', false))
    {
      string parameter = part.Trim();
      while (parameter.StartsWith("["))
      {
        int close = Brackets.FindCloseSquare(parameter, 0);
        parameter = close == -1 ? "" : parameter.Substring(close + 1).Trim();
      }
      int equals = TopLevelAssignment(parameter, out _);
      if (equals > -1)
      {
        parameter = parameter.Substring(0, equals).Trim();
      }
      SplitDeclaration(parameter, out string typeText, out string name, out _, out _, out _);
      if (name.Length > 0 && typeText.Length > 0)
      {
        parameters.Add(new VariableRecord(name, MakeType(typeText), 0, new MemberFlags { IsParams = parameter.StartsWith("params ") }));
      }
    }
    return parameters;
  }

  // Reads the declarations between pos and end of comment- and string-free code: namespaces,
  // types (with their members) and enum members.
  private void ScanBlock(string code, int pos, int end, string namespaceName, TypeRecord owner)
  {
    while (pos < end)
    {
      while (pos < end && char.IsWhiteSpace(code[pos]))
      {
        pos++;
      }
      if (pos >= end)
      {
        return;
      }
      if (code[pos] == '[')
      {
        int close = MatchClose(code, pos, end);
        pos = close == -1 ? end : close + 1;
        continue;
      }
      if (code[pos] == ';' || code[pos] == '}')
      {
        pos++;
        continue;
      }
      int stop = HeaderEnd(code, pos, end, out char terminator);
      string header = code.Substring(pos, stop - pos).Trim();
      int bodyEnd = stop;
      if (terminator == '{')
      {
        bodyEnd = MatchClose(code, stop, end);
        if (bodyEnd == -1)
        {
          bodyEnd = end;
        }
      }
      int parenIndex = TopLevelParen(header);
      string typeKeyword = TypeKeyword(header, parenIndex);
      if (StringUtil.IndexOfWord(header, "namespace", 0, true) == 0)
      {
        string name = header.Substring("namespace".Length).Trim();
        string full = namespaceName.Length > 0 ? namespaceName + "." + name : name;
        if (terminator == '{')
        {
          ScanBlock(code, stop + 1, bodyEnd, full, null);
        }
        else
        {
          namespaceName = full;
        }
      }
      else if (typeKeyword.Length > 0 && terminator != '>')
      {
        TypeRecord type = ReadTypeHeader(header, typeKeyword, namespaceName, owner);
        if (terminator == '{' && type != null)
        {
          string body = code.Substring(stop + 1, Math.Max(0, bodyEnd - stop - 1));
          type.UsesLock = UsesLock(body);
          if (type.IsEnum)
          {
            foreach (string member in StringUtil.SplitTopLevel(body, ',', false))
            {
              string memberText = member.Trim();
              while (memberText.StartsWith("["))
              {
                int close = Brackets.FindCloseSquare(memberText, 0);
                memberText = close == -1 ? "" : memberText.Substring(close + 1).Trim();
              }
              string memberName = Identifiers.FirstIdentifier(memberText, 0);
              if (memberName.Length > 0)
              {
                type.EnumMembers.Add(memberName);
              }
            }
          }
          else
          {
            ScanBlock(code, stop + 1, bodyEnd, namespaceName, type);
          }
        }
      }
      else if (StringUtil.IndexOfWord(header, "delegate", 0, true) > -1 && parenIndex > -1 && terminator == ';')
      {
        ReadDelegate(header, parenIndex, namespaceName, owner);
      }
      else if (owner != null && header.Length > 0)
      {
        ReadMember(header, parenIndex, terminator, code, stop, bodyEnd, owner);
      }
      if (terminator == '{')
      {
        pos = bodyEnd + 1;
        // A property initializer follows its accessor block: "{ get; set; } = value;".
        int next = pos;
        while (next < end && char.IsWhiteSpace(code[next]))
        {
          next++;
        }
        if (next < end && code[next] == '=' && owner != null)
        {
          pos = HeaderEnd(code, next + 1, end, out _) + 1;
        }
      }
      else
      {
        pos = terminator == '>' ? HeaderEnd(code, stop + 2, end, out _) + 1 : stop + 1;
      }
    }
  }

  // The end of a declaration header: the index of its '{', ';' or "=>" at the top level. After a
  // top-level '=' (an initializer) braces nest and only ';' ends it.
  private static int HeaderEnd(string code, int pos, int end, out char terminator)
  {
    int depth = 0;
    bool inInitializer = false;
    for (int i = pos; i < end; i++)
    {
      char c = code[i];
      if (c == '(' || c == '[' || (c == '{' && inInitializer))
      {
        depth++;
      }
      else if (c == ')' || c == ']' || (c == '}' && inInitializer && depth > 0))
      {
        depth--;
      }
      else if (depth == 0)
      {
        if (c == ';')
        {
          terminator = ';';
          return i;
        }
        if (c == '=' && i + 1 < end && code[i + 1] == '>' && !inInitializer)
        {
          terminator = '>';
          return i;
        }
        if (c == '{' || c == '}')
        {
          terminator = c == '{' ? '{' : ';';
          return i;
        }
        if (c == '=' && i + 1 < end && code[i + 1] != '=' && "=!<>".IndexOf(code[i - 1]) == -1)
        {
          inInitializer = true;
        }
      }
    }
    terminator = ';';
    return end;
  }

  // A lock statement: the word "lock" followed by '('.
  private static bool UsesLock(string body)
  {
    int at = -1;
    while ((at = StringUtil.IndexOfWord(body, "lock", at + 1, true)) > -1)
    {
      int next = at + "lock".Length;
      while (next < body.Length && char.IsWhiteSpace(body[next]))
      {
        next++;
      }
      if (next < body.Length && body[next] == '(')
      {
        return true;
      }
    }
    return false;
  }

  private static int MatchClose(string code, int open, int end)
  {
    char openChar = code[open];
    char closeChar = openChar == '{' ? '}' : openChar == '(' ? ')' : ']';
    int depth = 0;
    for (int i = open; i < end; i++)
    {
      if (code[i] == openChar)
      {
        depth++;
      }
      else if (code[i] == closeChar && --depth == 0)
      {
        return i;
      }
    }
    return -1;
  }

  private static int TopLevelParen(string header)
  {
    int equals = TopLevelAssignment(header, out _);
    int paren = header.IndexOf('(');
    return equals > -1 && (paren == -1 || equals < paren) ? -1 : paren;
  }

  private static string TypeKeyword(string header, int parenIndex)
  {
    string head = parenIndex > -1 ? header.Substring(0, parenIndex) : header;
    int equals = TopLevelAssignment(head, out _);
    if (equals > -1)
    {
      return "";
    }
    foreach (string keyword in new[] { "class", "struct", "interface", "enum", "record" })
    {
      int at = StringUtil.IndexOfWord(head, keyword, 0, true);
      int angle = head.IndexOf('<');
      int colon = head.IndexOf(':');
      if (at > -1 && (angle == -1 || at < angle) && (colon == -1 || at < colon))
      {
        return keyword;
      }
    }
    return "";
  }

  private TypeRecord ReadTypeHeader(string header, string keyword, string namespaceName, TypeRecord owner)
  {
    int at = StringUtil.IndexOfWord(header, keyword, 0, true);
    string rest = header.Substring(at + keyword.Length).Trim();
    if (keyword == "record" && (rest.StartsWith("struct ") || rest.StartsWith("class ")))
    {
      rest = rest.Substring(rest.IndexOf(' ') + 1).Trim();
    }
    string name = Identifiers.FirstIdentifier(rest, 0);
    if (name.Length == 0)
    {
      return null;
    }
    string modifiersText = header.Substring(0, at);
    var type = new TypeRecord(name, "", "", name)
    {
      Namespace = namespaceName,
      QualifiedName = owner != null ? owner.QualifiedName + "." + name : name,
      Kind = keyword == "struct" || header.Contains("record struct") ? TypeKind.DotNetStructType : keyword == "interface" ? TypeKind.InterfaceType : TypeKind.ClassType,
      IsEnum = keyword == "enum",
      IsStatic = StringUtil.IndexOfWord(modifiersText, "static", 0, true) > -1
    };
    int afterName = rest.IndexOf(name) + name.Length;
    if (afterName < rest.Length && rest[afterName] == '<')
    {
      int close = GenericEnd(rest, afterName);
      if (close > -1)
      {
        foreach (string parameter in StringUtil.SplitTopLevel(rest.Substring(afterName + 1, close - afterName - 1), ',', false))
        {
          type.TypeParameters.Add(Identifiers.LastIdentifier(parameter.Trim(), -1));
        }
        type.TypeArgumentCount = type.TypeParameters.Count;
        afterName = close + 1;
      }
    }
    string bases = rest.Substring(Math.Min(afterName, rest.Length)).Trim();
    int paren = bases.StartsWith("(") ? Brackets.FindClose(bases, 0) : -1;
    if (paren > -1)
    {
      bases = bases.Substring(paren + 1).Trim();
    }
    int where = StringUtil.IndexOfWord(bases, "where", 0, true);
    if (where > -1)
    {
      bases = bases.Substring(0, where);
    }
    if (bases.StartsWith(":") && !type.IsEnum)
    {
      foreach (string baseText in StringUtil.SplitTopLevel(bases.Substring(1), ',', false))
      {
        string baseName = baseText.Trim();
        int argumentsParen = baseName.IndexOf('(');
        baseName = argumentsParen > -1 ? baseName.Substring(0, argumentsParen).Trim() : baseName;
        type.BaseTypes.Add(baseName);
        if (baseName == "IDisposable" || baseName == "System.IDisposable")
        {
          type.IsDisposable = true;
        }
      }
      // The first base of a class names its base class unless it is an interface ("IName").
      string first = type.BaseTypes.Count > 0 ? type.BaseTypes[0] : "";
      ExprUtil.SplitBaseType(first, out string firstName, out _);
      string simple = Identifiers.LastSegment(firstName, -1);
      TypeRecord known = FindType(firstName, -1);
      bool isInterface = known != null ? known.Kind == TypeKind.InterfaceType : simple.Length > 1 && simple[0] == 'I' && char.IsUpper(simple[1]);
      if (type.Kind == TypeKind.ClassType && !isInterface)
      {
        type.BaseName = firstName;
      }
    }
    fileTypes.Add(type);
    return type;
  }

  // A member whose name is reserved in C++ is found under its escaped name too. Its modifiers
  // are read from its header; a virtual or abstract member counts as bound by overriding too.
  private static void AddMember(TypeRecord owner, VariableRecord member, string header)
  {
    Func<string, bool> has = word => StringUtil.IndexOfWord(header, word, 0, true) > -1;
    bool inInterface = owner.Kind == TypeKind.InterfaceType;
    member.IsPrivate = !inInterface && !has("public") && !has("protected") && !has("internal");
    member.IsOverride = has("override") || has("virtual") || has("abstract");
    member.IsVirtual = has("virtual");
    member.IsAbstract = inInterface || has("abstract");
    member.IsExtern = has("extern");
    if (CppKeywords.IsReserved(member.Name))
    {
      member.NewName = Options.Naming.Escape(member.Name);
    }
    owner.AddMember(member);
  }

  private void ReadDelegate(string header, int parenIndex, string namespaceName, TypeRecord owner)
  {
    string beforeParen = header.Substring(0, parenIndex).TrimEnd();
    int count = 0;
    if (beforeParen.EndsWith(">"))
    {
      int open = beforeParen.LastIndexOf('<');
      count = open > -1 ? StringUtil.SplitTopLevel(beforeParen.Substring(open + 1, beforeParen.Length - open - 2), ',', false).Length : 0;
      beforeParen = open > -1 ? beforeParen.Substring(0, open) : beforeParen;
    }
    string name = Identifiers.LastIdentifier(beforeParen, -1);
    if (name.Length > 0)
    {
      fileTypes.Add(new TypeRecord(name, "", "", name) { Namespace = namespaceName, QualifiedName = owner != null ? owner.QualifiedName + "." + name : name, IsDelegate = true, TypeArgumentCount = count });
    }
  }

  private void ReadMember(string header, int parenIndex, char terminator, string code, int stop, int bodyEnd, TypeRecord owner)
  {
    header = header.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
    while (header.StartsWith("["))
    {
      int close = Brackets.FindCloseSquare(header, 0);
      header = close == -1 ? "" : header.Substring(close + 1).Trim();
    }
    if (header.Length == 0 || StringUtil.IndexOfWord(header, "operator", 0, true) > -1 || header.StartsWith("~") || StringUtil.IndexOfWord(header, "delegate", 0, true) > -1)
    {
      return;
    }
    bool isEvent = StringUtil.IndexOfWord(header, "event", 0, true) > -1;
    int thisIndex = StringUtil.IndexOfWord(header, "this", 0, true);
    if (thisIndex > -1 && header.IndexOf('[', thisIndex) > -1 && (parenIndex == -1 || parenIndex > thisIndex))
    {
      SplitDeclaration(header.Substring(0, thisIndex) + "Item", out string indexerType, out _, out bool indexerStatic, out _, out _);
      var indexerFlags = new MemberFlags { IsIndexer = true, IsProperty = false, IsStatic = indexerStatic, HasGetter = true, HasSetter = terminator == '{' && StringUtil.IndexOfWord(code.Substring(stop, bodyEnd - stop), "set", 0, true) > -1 };
      AddMember(owner, new VariableRecord("this[]", MakeType(indexerType), 0, indexerFlags), header);
      return;
    }
    if (parenIndex > -1 && !isEvent)
    {
      string beforeParen = header.Substring(0, parenIndex).TrimEnd();
      if (beforeParen.EndsWith(">"))
      {
        int open = beforeParen.LastIndexOf('<');
        beforeParen = open > -1 ? beforeParen.Substring(0, open) : beforeParen;
      }
      SplitDeclaration(beforeParen, out string returnType, out string methodName, out bool isStaticMethod, out _, out _);
      int close = Brackets.FindClose(header, parenIndex);
      string parameterText = close > -1 ? header.Substring(parenIndex + 1, close - parenIndex - 1) : "";
      bool isConstructor = methodName == owner.Name && returnType.Length == 0;
      if (methodName.IndexOf('.') > -1)
      {
        methodName = Identifiers.LastSegment(methodName, -1);
      }
      var method = new VariableRecord(methodName, returnType.Length == 0 ? null : MakeType(returnType), 0, new MemberFlags { IsMethod = !isConstructor, IsConstructor = isConstructor, IsStatic = isStaticMethod });
      method.Parameters.AddRange(ParseParameters(parameterText));
      method.Flags.ParameterCount = method.Parameters.Count;
      if (isConstructor)
      {
        owner.HasConstructor |= !isStaticMethod;
        owner.HasDefaultConstructor |= !isStaticMethod && method.Parameters.Count == 0;
      }
      else if (methodName.Length > 0)
      {
        AddMember(owner, method, header);
      }
      return;
    }
    if (terminator == '{' || terminator == '>')
    {
      SplitDeclaration(header, out string propertyType, out string propertyName, out bool isStaticProperty, out _, out _);
      if (propertyName.IndexOf('.') > -1)
      {
        propertyName = Identifiers.LastSegment(propertyName, -1);
      }
      string body = terminator == '{' ? code.Substring(stop + 1, Math.Max(0, bodyEnd - stop - 1)) : "";
      bool hasGetter = terminator == '>' || StringUtil.IndexOfWord(body, "get", 0, true) > -1;
      bool hasSetter = StringUtil.IndexOfWord(body, "set", 0, true) > -1 || StringUtil.IndexOfWord(body, "init", 0, true) > -1;
      string compact = body.Replace(" ", "").Replace("\n", "");
      bool isAuto = terminator == '{' && !body.Contains("{") && !body.Contains("=>") && hasGetter && owner.Kind != TypeKind.InterfaceType && StringUtil.IndexOfWord(header, "abstract", 0, true) == -1;
      // Auto properties without private accessors become plain fields when the option is on.
      // As PropertyConverter.ConvertToField decides: virtual, override and explicit interface
      // properties stay properties.
      bool asField = isAuto && Options.General.ConvertAutoProperties && !compact.Contains("privateset") && !compact.Contains("privateget") && StringUtil.IndexOfWord(header, "virtual", 0, true) == -1 && StringUtil.IndexOfWord(header, "override", 0, true) == -1 && Identifiers.LastIdentifier(header, -1).IndexOf('.') == -1;
      var flags = new MemberFlags { IsProperty = !isEvent && !asField, IsField = asField, IsEvent = isEvent, IsStatic = isStaticProperty, HasGetter = hasGetter, HasSetter = hasSetter, IsAutoProperty = isAuto && !asField };
      if (propertyName.Length > 0)
      {
        AddMember(owner, new VariableRecord(propertyName, MakeType(propertyType), 0, flags), header);
      }
      // MainPass's ExpandAutoProperty reads and writes the backing field; inside a type the field
      // comes through PendingMembers, declared from the original text (with any initializer).
      if (flags.IsAutoProperty)
      {
        int next = bodyEnd + 1;
        while (next < code.Length && char.IsWhiteSpace(code[next]))
        {
          next++;
        }
        int statementEnd = next < code.Length && code[next] == '=' ? HeaderEnd(code, next + 1, code.Length, out _) : bodyEnd;
        int lineStart = sourceText.LastIndexOf('\n', stop) + 1;
        string indent = StringUtil.GetIndent(sourceText.Substring(lineStart, stop - lineStart));
        AddPendingMember(owner.QualifiedName, GetBackingField(indent + header + " " + sourceText.Substring(stop, Math.Min(sourceText.Length, statementEnd + 1) - stop), hasGetter && !hasSetter));
      }
      return;
    }
    string[] declarators = StringUtil.SplitTopLevel(header, ',', false);
    int firstEquals = TopLevelAssignment(declarators[0], out _);
    SplitDeclaration(firstEquals > -1 ? declarators[0].Substring(0, firstEquals) : declarators[0], out string fieldType, out string firstName, out bool isStaticField, out bool isConstField, out bool isReadOnlyField);
    for (int i = 0; i < declarators.Length; i++)
    {
      string declarator = declarators[i];
      int equals = TopLevelAssignment(declarator, out _);
      string nameText = (equals > -1 ? declarator.Substring(0, equals) : declarator).Trim();
      string fieldName = i == 0 ? firstName : Identifiers.LastIdentifier(nameText, -1);
      if (fieldName.Length == 0 || fieldType.Length == 0)
      {
        continue;
      }
      var flags = new MemberFlags { IsField = !isEvent, IsEvent = isEvent, IsStatic = isStaticField, IsConst = isConstField, IsReadOnly = isReadOnlyField };
      AddMember(owner, new VariableRecord(fieldName, MakeType(fieldType), 0, flags), header);
    }
  }
}
