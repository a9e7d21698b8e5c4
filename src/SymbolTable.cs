/*
 * A per-file symbol model used while converting C# lines into C++. BeginFile scans a whole file
 * once and records every type with its members, bases, enum values and auto-property backing
 * fields; AddType brings in types from other files. Locals are registered as declarations are
 * converted and dropped by CloseScope. Each Convert method then takes one line: ParseChains splits
 * it into access chains such as a.b(c)[d].e, ResolveChain types each link, and EditLinks applies
 * one rewrite per round until the line stops changing. ClassContext.Current supplies the enclosing
 * type and member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class SymbolTable
{
  /// <summary>
  /// BuiltInMember tests the range List through Array, and the static constructor maps group index
  /// i to (Shape)i, so the order matters.
  /// </summary>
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

  /// <summary>
  /// One name in a chain, with offsets into the line. Start is at the name, NameEnd after any
  /// generic arguments, and End after call arguments and indexers. SeparatorStart is where the
  /// preceding ".", "-&gt;" or "::" begins, or -1 for the head. Type is the value of the name or
  /// call; ValueType is that value after its indexers. StaticType is set when the name denotes a
  /// type rather than a value.
  /// </summary>
  private sealed class Link
  {
    public int Start;
    public int NameEnd;
    public int End;
    public string Name = "";
    public string Generic = "";
    public string Separator = "";
    public int SeparatorStart = -1;
    public int ArgsOpen = -1;
    public int ArgsClose = -1;
    /// <summary>
    /// Each entry holds the indexes of a '[' and its ']'.
    /// </summary>
    public List<int[]> Indexers = new List<int[]>();
    public TypeRecord Type;
    public TypeRecord ValueType;
    public VariableRecord Symbol;
    public TypeRecord StaticType;
    public bool IsThis;
    public bool IsBase;
  }

  /// <summary>
  /// Words SplitDeclaration strips from the front of a header. Its loop stops at "this", so that
  /// word stays in the text.
  /// </summary>
  private static readonly HashSet<string> modifiers = new HashSet<string>("public private protected internal static readonly const virtual override abstract sealed new extern unsafe volatile async partial event fixed required ref out in params this scoped".Split(' '));
  private static readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();
  /// <summary>
  /// Words that never head a chain. ParseChains drops such a head, but names after it still start
  /// chains of their own.
  /// </summary>
  private static readonly HashSet<string> notHeads = new HashSet<string>("new return typeof sizeof nameof is as var auto if while for foreach switch case else throw await default null nullptr true false operator delete const static out ref in std template typename using goto do catch try lock checked unchecked yield break continue".Split(' '));
  /// <summary>
  /// Keys are a shape letter plus the member name, "()" for calls and an optional "#n" argument
  /// count.
  /// </summary>
  private static readonly Dictionary<string, string> memberTemplates = new Dictionary<string, string>();
  /// <summary>
  /// Kept in declaration order; lookups take the last match, so an inner declaration shadows an
  /// outer one.
  /// </summary>
  private readonly List<VariableRecord> locals = new List<VariableRecord>();
  private readonly List<TypeRecord> fileTypes = new List<TypeRecord>();
  /// <summary>
  /// Unlike fileTypes, these survive BeginFile; only ClearAddedTypes empties them.
  /// </summary>
  private readonly List<TypeRecord> addedTypes = new List<TypeRecord>();
  /// <summary>
  /// Backing-field declarations waiting for their owner, keyed by qualified type name.
  /// </summary>
  private readonly Dictionary<string, List<string>> pendingMembers = new Dictionary<string, List<string>>();
  /// <summary>
  /// The file joined with '\n'. Masking keeps lengths unchanged, so offsets into the scanned code
  /// also index this text, which still holds the literal contents.
  /// </summary>
  private string sourceText = "";
  /// <summary>
  /// Keyed "QualifiedType.method"; renameKinds uses the same keys.
  /// </summary>
  private readonly Dictionary<string, string> methodRenames = new Dictionary<string, string>();
  private readonly Dictionary<string, RenameKind> renameKinds = new Dictionary<string, RenameKind>();
  /// <summary>
  /// Every word in the file's code, for clash tests and namespace-use tests.
  /// </summary>
  private readonly HashSet<string> fileWords = new HashSet<string>();
  /// <summary>
  /// The latest MainPass passed to a Convert method; its BlockStack depth becomes the depth of new
  /// locals.
  /// </summary>
  private MainPass lastState;

  public static SymbolTable Current { get; private set; } = new SymbolTable();

  /// <summary>
  /// An empty group name leaves Unknown and Array without any type names.
  /// </summary>
  static SymbolTable()
  {
    string[] groups = { "", "string|String|std::wstring|std::string|std::u16string|std::u32string", "List|IList|ICollection|IReadOnlyList|IReadOnlyCollection|Collection|IEnumerable|std::vector", "Dictionary|IDictionary|IReadOnlyDictionary|SortedDictionary|SortedList|ConcurrentDictionary|std::unordered_map|std::map", "HashSet|ISet|SortedSet|std::unordered_set|std::set", "KeyValuePair|std::pair", "", "int|long|short|byte|sbyte|uint|ulong|ushort|float|double|decimal|Int16|Int32|Int64|UInt16|UInt32|UInt64|Byte|SByte|Single|Double|Decimal|size_t|long long|unsigned int|unsigned long long|unsigned short|unsigned char|signed char|std::int64_t|std::uint64_t|std::int8_t|std::uint8_t|std::int16_t|std::uint16_t|std::int32_t|std::uint32_t", "bool|Boolean", "char|Char|wchar_t" };
    for (int i = 0; i < groups.Length; i++)
    {
      foreach (string name in groups[i].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
      {
        shapes[name] = (Shape)i;
      }
    }
    // Keys: "T" string, "D" dictionary, "S" set, "P" pair, "L" list, "*" any collection; "#n" the argument
    // count. Templates: {0} receiver, {1} "." or "->", {2} arguments, {3} collection value, {4} {5} first
    // and second argument, {6} string type; "#f" calls StringHelper::f, "#" the member's own name.
    foreach (string entry in "NumberToString() #toString|BoolToString() ({0} ? \"True\" : \"False\")|CharToString() {6}(1, {0})|TLength {0}{1}length()|TSubstring() {0}{1}substr({2})|TIndexOf() static_cast<int>({0}{1}find({2}))|TLastIndexOf() static_cast<int>({0}{1}rfind({2}))|TContains() ({0}{1}find({2}) != {6}::npos)|TStartsWith() {0}{1}starts_with({2})|TEndsWith() {0}{1}ends_with({2})|TCompareTo() {0}{1}compare({2})|TEquals() ({0} == {2})|TToString() {0}|TClone() {0}|TInsert() {6}({0}).insert({2})|TRemove() {6}({0}).erase({2})|TToUpper() #toUpper|TToUpperInvariant() #toUpper|TToLower() #toLower|TToLowerInvariant() #toLower|TTrim() #|TTrimStart() #|TTrimEnd() #|TReplace() #|TSplit() #|TPadLeft() #|TPadRight() #|PKey {0}{1}first|PValue {0}{1}second|*Count {0}{1}size()|*Length {0}{1}size()|*LongLength {0}{1}size()|*Count()#0 {0}{1}size()|*Clear() {0}{1}clear()|*Any()#0 !{0}{1}empty()|DContainsKey() ({0}{1}find({2}) != {3}.end())|DAdd()#2 {0}{1}emplace({2})|DRemove()#1 {0}{1}erase({2})|SAdd() {0}{1}insert({2})|SContains() ({0}{1}find({2}) != {3}.end())|SRemove() {0}{1}erase({2})|LAdd() {0}{1}push_back({2})|LAddRange() {0}{1}insert({3}.end(), {2}.begin(), {2}.end())|LInsert()#2 {0}{1}insert({3}.begin() + {4}, {5})|LRemoveAt() {0}{1}erase({3}.begin() + {2})|LRemove() {0}{1}erase(std::remove({3}.begin(), {3}.end(), {2}), {3}.end())|LContains() (std::find({3}.begin(), {3}.end(), {2}) != {3}.end())|LSort()#0 std::sort({3}.begin(), {3}.end())|LReverse()#0 std::reverse({3}.begin(), {3}.end())|LFirst()#0 {0}{1}front()|LLast()#0 {0}{1}back()|LToList() {3}|LToArray() {3}".Split('|'))
    {
      // Each entry splits at its first space into key and template. Example: "LAdd()
      // {0}{1}push_back({2})" gives key "LAdd()". A repeated key would overwrite the earlier
      // template.
      memberTemplates[entry.Substring(0, entry.IndexOf(' '))] = entry.Substring(entry.IndexOf(' ') + 1);
    }
  }

  /// <summary>
  /// Resets per-file state; addedTypes and the rename maps are kept. The scanned text keeps only
  /// code characters and newlines, and preprocessor lines are blanked. After ScanBlock, pointer
  /// flags on members and parameters are recomputed, because the MakeType calls during the scan
  /// couldn't see types declared later in the file.
  /// </summary>
  public void BeginFile(IList<string> lines)
  {
    locals.Clear();
    fileTypes.Clear();
    pendingMembers.Clear();
    fileWords.Clear();
    lastState = null;
    string text = sourceText = string.Join("\n", lines);
    bool[] mask = StringUtil.CodeMask(text);
    // [^\S\n] matches whitespace other than a newline, so only lines whose first non-blank
    // character is '#' are blanked, at their full length.
    string code = Regex.Replace(new string(text.Select((c, i) => mask[i] || c == '\n' ? c : ' ').ToArray()), @"(?m)^[^\S\n]*#.*$", m => new string(' ', m.Length));
    foreach (Match word in Regex.Matches(code, @"[\p{L}\p{Nd}_]+"))
    {
      fileWords.Add(word.Value);
    }
    ScanBlock(code, 0, code.Length, "", null);
    foreach (VariableRecord member in fileTypes.SelectMany(type => type.Members))
    {
      FixPointer(member.TypeInfo);
      member.Parameters.ForEach(parameter => FixPointer(parameter.TypeInfo));
    }
  }

  /// <summary>
  /// Null is ignored and duplicates are kept; FindType returns the first match, with file types
  /// before added ones.
  /// </summary>
  public void AddType(TypeRecord type)
  {
    if (type != null)
    {
      addedTypes.Add(type);
    }
  }

  public void ClearAddedTypes()
  {
    addedTypes.Clear();
  }

  public void AddMethodRename(string typeName, string methodName, string newName, RenameKind kind)
  {
    methodRenames[typeName + "." + methodName] = newName;
    renameKinds[typeName + "." + methodName] = kind;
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
  /// Null when the current class has no pending members.
  /// </summary>
  public IReadOnlyList<string> PendingMembers => pendingMembers.TryGetValue(ClassContext.Current.QualifiedName, out List<string> members) ? members : null;

  public void ClearPendingMembers()
  {
    pendingMembers.Remove(ClassContext.Current.QualifiedName);
  }

  public IReadOnlyList<TypeRecord> FileTypes => fileTypes;

  /// <summary>
  /// Null outside a class. The qualified name is tried before the plain class name.
  /// </summary>
  public TypeRecord CurrentType => ClassContext.Current.QualifiedName.Length == 0 ? null : FindType(ClassContext.Current.QualifiedName, -1) ?? FindType(ClassContext.Current.GetClassName(), -1);

  /// <summary>
  /// Normalises "::" to "." and drops "global.". A qualified or namespace-qualified match returns
  /// at once; otherwise the first type with the same simple name is kept. With no match,
  /// SymbolTables supplies a kind, using an "`n" key for arity, and a synthetic record is built,
  /// but only when TypeMapper.ToCpp leaves the name unchanged. Example: FindType("Map", 2) with no
  /// file type looks up "Map`2". An arity of -1 matches any arity.
  /// </summary>
  public TypeRecord FindType(string name, int typeArgumentCount = -1)
  {
    if (string.IsNullOrEmpty(name))
    {
      return null;
    }
    name = name.Replace("::", ".").Trim();
    name = name.StartsWith("global.") ? name.Substring("global.".Length) : name;
    TypeRecord simpleMatch = null;
    foreach (TypeRecord type in fileTypes.Concat(addedTypes).Where(t => typeArgumentCount < 0 || t.TypeArgumentCount == typeArgumentCount))
    {
      string qualified = type.QualifiedName.Length > 0 ? type.QualifiedName : type.Name;
      if (qualified == name || (type.Namespace.Length > 0 && type.Namespace + "." + qualified == name))
      {
        return type;
      }
      simpleMatch = simpleMatch ?? (type.Name == name ? type : null);
    }
    string kind = simpleMatch == null ? SymbolTables.Instance.GetTypeKind(typeArgumentCount > 0 ? name + "`" + typeArgumentCount : name) : "";
    if (kind.Length > 0 && TypeMapper.ToCpp(name) == name)
    {
      simpleMatch = new TypeRecord(name, "", "", name) { Kind = kind == "interface" ? TypeKind.InterfaceType : kind == "struct" || kind == "enum" ? TypeKind.DotNetStructType : TypeKind.ClassType, IsEnum = kind == "enum", IsDelegate = kind == "delegate", TypeArgumentCount = Math.Max(typeArgumentCount, 0) };
    }
    return simpleMatch;
  }

  /// <summary>
  /// The pointer flag is computed from the type. A reserved C++ word gets an escaped NewName.
  /// Appending to locals makes this record shadow earlier ones with the same name.
  /// </summary>
  public VariableRecord Register(string name, string typeName, bool isField, int depth, bool isStatic, string typeArguments, string arraySuffix, bool isLoopVariable, bool isKeys, bool isValues, bool isConst, bool isPointer, string originalTypeName, bool isEvent, bool isDisposable)
  {
    var type = new TypeRecord(typeName, typeArguments, arraySuffix, originalTypeName);
    FixPointer(type);
    var variable = new VariableRecord(name, type, depth, new MemberFlags { IsConst = isConst }) { IsLoopVariable = isLoopVariable, IsKeys = isKeys, IsValues = isValues };
    if (CppKeywords.IsReserved(name))
    {
      variable.NewName = Options.Naming.Escape(name);
    }
    locals.Add(variable);
    return variable;
  }

  /// <summary>
  /// "this." and "this-&gt;" go straight to members of the current type and its bases. Otherwise
  /// the last local with this name or new name wins, then a member of the current type. A dotted
  /// name still unresolved is parsed as one chain and its last link's symbol is returned; a simple
  /// name that isn't found returns null.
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
    VariableRecord member = locals.LastOrDefault(v => v.Name == name || v.NewName == name) ?? FindMember(CurrentType, name, 0);
    if (member != null || name.IndexOf('.') == -1 && name.IndexOf("->") == -1)
    {
      return member;
    }
    List<Link> chain = SingleChain(name);
    return chain != null && chain.Count > 1 ? chain[chain.Count - 1].Symbol : null;
  }

  /// <summary>
  /// Takes any expression and returns its type's OriginalTypeName, without type arguments, or "".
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

  /// <summary>
  /// True when newName differs from name and already appears as a word in the file's code.
  /// </summary>
  public bool ClashesInFile(string name, string newName)
  {
    return newName != name && fileWords.Contains(newName);
  }

  public void QualifyVariable(ref string code, int pos, string context, List<string> lines, int lineIndex, ref int position, bool option, MainPass state)
  {
    // Prefixes "context::" only for a known local that has no receiver before it.
    if (context.Length > 0 && CallSyntax.Receiver(code, pos).Length == 0 && IsKnownVariable(Identifiers.FirstIdentifier(code, pos)))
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
  /// Returns true when there is nothing to judge, or when no known type lives in the namespace or
  /// its children. It also returns true when such a type's name, or the namespace's last segment,
  /// appears in the file. Example: "System.Linq" with no known types counts as used.
  /// </summary>
  public bool IsNamespaceUsed(string namespaceName, string fileName)
  {
    namespaceName = (namespaceName ?? "").Replace("::", ".").Trim();
    if (fileWords.Count == 0 || namespaceName.Length == 0)
    {
      return true;
    }
    List<TypeRecord> known = fileTypes.Concat(addedTypes).Where(type => type.Namespace == namespaceName || type.Namespace.StartsWith(namespaceName + ".")).ToList();
    return known.Count == 0 || known.Exists(type => fileWords.Contains(type.Name)) || fileWords.Contains(Identifiers.LastSegment(namespaceName, -1));
  }

  /// <summary>
  /// True for literals, for a member of a known enum (the second-to-last link is an enum type) and
  /// for a const symbol. Example: "Color.Red" is true when Color is a known enum. null and nullptr
  /// are false.
  /// </summary>
  public bool IsConstantPattern(string pattern)
  {
    string text = (pattern ?? "").Trim();
    if (text.Length == 0 || text == "null" || text == Keywords.Nullptr)
    {
      return false;
    }
    string number = text.TrimStart('-', '+');
    if (text == "true" || text == "false" || StringUtil.IsStringLiteral(text) || text[0] == '\'' || number.Length > 0 && (char.IsDigit(number[0]) || (number[0] == '.' && number.Length > 1 && char.IsDigit(number[1]))))
    {
      return true;
    }
    List<Link> chain = SingleChain(text);
    return chain != null && (chain.Count > 1 && chain[chain.Count - 2].StaticType != null && chain[chain.Count - 2].StaticType.IsEnum || chain[chain.Count - 1].Symbol != null && chain[chain.Count - 1].Symbol.Flags.IsConst);
  }

  public bool TryGetRenamedMethod(out string renamed)
  {
    return TryGetRenamedMethod(out renamed, out _);
  }

  public bool TryGetRenamedMethod(out string renamed, out RenameKind kind)
  {
    kind = RenameKind.None;
    // Outside a member, the method name is the identifier before the first '(' of the current
    // statement.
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
  /// Always records the kind. It maps methodName to the current member name only when no rename
  /// exists yet and the names differ.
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
  /// Deletes are emitted before the locals are removed, because EmitCleanup reads them. Locals at
  /// depth 0 or below, registered without a MainPass, are also dropped on every close.
  /// </summary>
  public void CloseScope(int depth, StringBuilder output)
  {
    EmitCleanup(depth, output, "", true);
    locals.RemoveAll(v => v.Depth >= depth || v.Depth <= 0);
  }

  /// <summary>
  /// wholeMethod uses depth 1, covering every local in the method. keptValue names a local that
  /// gets no delete. closing is false here, so a preceding return or throw doesn't suppress the
  /// deletes.
  /// </summary>
  public void EmitScopeCleanup(int depth, StringBuilder output, bool wholeMethod, string keptValue, bool loopExit)
  {
    EmitCleanup(wholeMethod ? 1 : depth, output, keptValue ?? "", false);
  }

  /// <summary>
  /// Instance, non-const fields declared on the current type itself, including auto properties that
  /// were turned into fields.
  /// </summary>
  public IReadOnlyList<VariableRecord> Fields => CurrentType == null ? new List<VariableRecord>() : CurrentType.Members.Where(m => m.Flags.IsField && !m.Flags.IsStatic && !m.Flags.IsConst).ToList();

  /// <summary>
  /// One "delete name;" per field that is a pointer to a disposable type.
  /// </summary>
  public IReadOnlyList<string> DisposableFields => Fields.Where(NeedsCleanup).Select(f => "delete " + f.CppName + ";").ToList();

  /// <summary>
  /// Only a struct that has instance fields.
  /// </summary>
  public bool NeedsDefaultConstructor => CurrentType != null && CurrentType.Kind == TypeKind.DotNetStructType && Fields.Count > 0;

  public bool HasDefaultConstructor => CurrentType != null && CurrentType.HasDefaultConstructor;

  /// <summary>
  /// Builds a backing field from a property declaration. Example: "  public int Count { get; } =
  /// 5;" with isReadOnly gives the indent, Keywords.Private, " readonly int ",
  /// BackingFieldName("Count") and " = 5;". Text after the closing brace is an initializer only if
  /// it starts with '='.
  /// </summary>
  public string GetBackingField(string line, bool isReadOnly)
  {
    int brace = line.IndexOf('{');
    string header = (brace > -1 ? line.Substring(0, brace) : line).TrimEnd();
    int braceEnd = brace > -1 ? Brackets.FindClose(line, brace) : -1;
    string rest = braceEnd > -1 ? line.Substring(braceEnd + 1).Trim().TrimEnd(';').Trim() : "";
    string initializer = rest.StartsWith("=") ? rest.Substring(1).Trim() : "";
    SplitDeclaration(header, out string typeText, out string name, out bool isStatic, out _, out _);
    return StringUtil.GetIndent(line) + Keywords.Private + " " + (isStatic ? Keywords.Static + " " : "") + (isReadOnly ? "readonly " : "") + typeText + " " + BackingFieldName(name) + (initializer.Length > 0 ? " = " + initializer : "") + ";";
  }

  /// <summary>
  /// Only local declarations are handled. Leading modifiers are stripped, with const marking the
  /// locals const. Each simple declarator name after the type is registered at the current block
  /// depth. With "var", the type comes from the resolved initializer. Example: "var n =
  /// items.Count;" with items a List&lt;int&gt; registers n as int. Only the first occurrence of a
  /// reserved name is renamed in the line.
  /// </summary>
  public void ConvertDeclaration(ref string line, bool isLocalDeclaration)
  {
    if (!isLocalDeclaration)
    {
      return;
    }
    string text = line.Trim().TrimEnd(';').Trim();
    bool isConst = false;
    for (string word = Identifiers.FirstWord(text, 0); Array.IndexOf(new[] { "const", "readonly", "static", "ref", "scoped", "unsafe" }, word) > -1; word = Identifiers.FirstWord(text, 0))
    {
      isConst |= word == "const";
      text = text.Substring(text.IndexOf(word) + word.Length).TrimStart();
    }
    int typeEnd = TypeTextEnd(text);
    // The type must be followed by a space; a lone type or other text gives -1.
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
        // Names that aren't simple, such as the empty name after a bare assignment, are skipped.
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
      // A trailing '?' is dropped, so a nullable local registers as its underlying type.
      ExprUtil.SplitType(csType.TrimEnd('?'), out string typeName, out string typeArguments, out string arraySuffix);
      VariableRecord variable = Register(name, TypeMapper.ToCpp(typeName), false, depth, false, typeArguments, arraySuffix, false, false, false, isConst, false, typeName, false, false);
      if (variable.NewName.Length > 0)
      {
        line = StringUtil.ReplaceWord(line, name, variable.NewName, false, true);
      }
    }
  }

  /// <summary>
  /// Turns assignments to properties and custom indexers into setter calls, skipping "??=" and
  /// lines without a top-level assignment. Example: "obj.Size += 2;" becomes "obj." + SetterPrefix
  /// + "Size(obj." + GetterPrefix + "Size() + 2);". An event target with "+=" is left alone.
  /// </summary>
  public void ConvertAssignment(ref string line, MainPass state)
  {
    lastState = state ?? lastState;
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
    string end = value.EndsWith(";") ? ";" : "";
    value = value.TrimEnd(';').TrimEnd();
    // The operator minus its '='; a plain "=" gives "", meaning no getter read.
    string binary = op.Substring(0, op.Length - 1);
    // Parenthesised when needed, so "a -= b + c" subtracts the whole sum.
    string operand = ExprUtil.NeedsParentheses(value) ? "(" + value + ")" : value;
    Link last = chain[chain.Count - 1];
    string receiver = target.Substring(0, last.Start);
    // A single indexer that isn't a call is rewritten only for a type with a "this[]" member; the
    // method returns either way.
    if (last.Indexers.Count == 1 && last.ArgsOpen < 0)
    {
      TypeRecord indexed = last.Type;
      if (indexed != null && FindMember(FindDeclared(indexed), "this[]", 0) != null)
      {
        int[] brackets = last.Indexers[0];
        string arguments = target.Substring(brackets[0] + 1, brackets[1] - brackets[0] - 1);
        string owner = target.Substring(0, brackets[0]) + (indexed.IsPointer ? "->" : ".");
        line = indent + owner + SetterPrefix + "Indexer(" + arguments + ", " + (binary.Length == 0 ? value : owner + NameMapper.GetterPrefix + "Indexer(" + arguments + ") " + binary + " " + operand) + ")" + end;
      }
      return;
    }
    if (last.Symbol == null || !last.Symbol.Flags.IsProperty || last.ArgsOpen > -1 || last.Indexers.Count > 0 || op == "+=" && last.Symbol.Flags.IsEvent)
    {
      return;
    }
    // A read-only auto property assigned through its bare name or this.Name writes the backing
    // field directly.
    if (last.Symbol.Flags.IsAutoProperty && !last.Symbol.Flags.HasSetter && (chain.Count == 1 || (chain.Count == 2 && chain[0].IsThis)))
    {
      line = indent + receiver + BackingFieldName(last.Name) + " " + op + " " + value + end;
      return;
    }
    line = indent + receiver + SetterPrefix + last.Name + "(" + (binary.Length == 0 ? value : receiver + NameMapper.GetterPrefix + last.Name + "() " + binary + " " + operand) + ")" + end;
  }

  /// <summary>
  /// First, for each file method whose name appears as a word in the line, ConverterParameters
  /// processing runs, but only when state is given; if that changed the line, its parameters are
  /// converted. Then link edits run one per round. They cover renamed methods, an exception's
  /// Message becoming what(), "base." becoming "Base::", "-&gt;" after this or a pointer, and "::"
  /// after a static type name.
  /// </summary>
  public void ConvertMemberCalls(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    lastState = state ?? lastState;
    string original = line;
    foreach (TypeRecord type in fileTypes)
    {
      foreach (VariableRecord method in new HashSet<VariableRecord>(type.Members))
      {
        if (state != null && method.Flags.IsMethod && StringUtil.IndexOfWord(line, method.CppName, 0, true) > -1)
        {
          ConverterParameters parameters = ConverterParameters.FromMethod(new KnownMethod(method, type), className, false);
          if (method.NewName.Length > 0)
          {
            parameters.SetLibrary(ReplacementReason.CppKeyword, false);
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
      // Example: "ex.Message" becomes "ex.what()". With a wide string type it is wrapped in a
      // std::wstring_convert from_bytes call.
      if (link.Name == "Message" && link.ArgsOpen < 0 && previous.ValueType != null && !previous.ValueType.IsPointer && ExceptionMapper.IsStdException(previous.ValueType.TypeName))
      {
        string what = text.Substring(chain[0].Start, link.SeparatorStart - chain[0].Start) + ".what()";
        StringKind kind = Options.Cpp.StringType;
        string unit = kind == StringKind.StdWString ? "wchar_t" : kind == StringKind.StdU16String ? "char16_t" : kind == StringKind.StdU32String ? "char32_t" : "";
        return TextUtil.ReplaceAt(text, chain[0].Start, link.NameEnd - chain[0].Start, unit.Length > 0 ? "std::wstring_convert<std::codecvt_utf8" + (unit == "char16_t" ? "_utf16" : "") + "<" + unit + ">, " + unit + ">().from_bytes(" + what + ")" : what);
      }
      if (previous.IsBase)
      {
        TypeRecord current = CurrentType;
        string baseName = current == null ? "" : FindType(current.BaseName, -1)?.CppName ?? current.BaseName.Replace(".", "::");
        // The replacement spans "base." so "base.Foo()" becomes "BaseName::Foo()".
        return baseName.Length == 0 ? null : TextUtil.ReplaceAt(text, previous.Start, link.Start - previous.Start, baseName + "::");
      }
      if (previous.IsThis || (previous.ValueType != null && previous.ValueType.IsPointer && previous.StaticType == null))
      {
        return TextUtil.ReplaceAt(text, link.SeparatorStart, 1, "->");
      }
      // Enum types are excluded because ConvertEnumAccess handles them.
      if (previous.StaticType != null && previous.ArgsOpen < 0 && previous.Indexers.Count == 0 && !previous.StaticType.IsEnum)
      {
        return TextUtil.ReplaceAt(text, link.SeparatorStart, 1, "::");
      }
      return null;
    });
  }

  /// <summary>
  /// "a[i]" on a type with a "this[]" member becomes a GetterPrefix + "Indexer(i)" call. A pointer
  /// to a list, dictionary, string or array gets the receiver wrapped: "p[i]" becomes "(*p)[i]".
  /// Neither result has an indexer link left, so EditLinks stops.
  /// </summary>
  public void ConvertIndexers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      if (link.Indexers.Count == 0 || link.Type == null)
      {
        return null;
      }
      int[] brackets = link.Indexers[0];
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
        return TextUtil.ReplaceAt(text, start, brackets[0] - start, "(*" + text.Substring(start, brackets[0] - start) + ")");
      }
      return null;
    });
  }

  /// <summary>
  /// After an enum type link the separator becomes "::", and the member name is mapped when
  /// NameMapper has a mapping. Example: "Color.Red" becomes "Color::Red". Returning null when
  /// nothing changes lets EditLinks end.
  /// </summary>
  public void ConvertEnumAccess(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    lastState = state ?? lastState;
    EditLinks(ref line, (text, chain, k) =>
    {
      if (k == 0 || chain[k - 1].StaticType == null || !chain[k - 1].StaticType.IsEnum)
      {
        return null;
      }
      Link link = chain[k];
      string name = NameMapper.EnumMode != NameMappingMode.None && chain[k - 1].StaticType.EnumMembers.Contains(link.Name) && NameMapper.TryMapEnumMember(link.Name, out string mapped) ? mapped : link.Name;
      return link.Separator == "::" && name == link.Name ? null : TextUtil.ReplaceAt(text, link.SeparatorStart, link.NameEnd - link.SeparatorStart, "::" + name);
    });
  }

  /// <summary>
  /// Only inside an enum declaration line with '=': single-name references to the enum's own
  /// members after the first '=' are mapped. Example: "B = A | C" maps A and C when NameMapper maps
  /// them.
  /// </summary>
  public void ConvertEnumValue(ref string line, MainPass state)
  {
    int equals = line.IndexOf('=');
    string qualified = ClassContext.Current.QualifiedName;
    TypeRecord enumType = equals == -1 || state == null ? null : FindType((qualified.Length > 0 ? qualified + "." : "") + state.CurrentEnumName, -1) ?? FindType(state.CurrentEnumName, -1);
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
  /// A statement that is only "x++" or "++x" on a property becomes setter(getter() + 1). Example:
  /// "obj.Count++;" becomes "obj." + SetterPrefix + "Count(obj." + GetterPrefix + "Count() + 1);".
  /// Otherwise, head links that are locals are renamed, and keys or values loop variables get
  /// ".first" or ".second".
  /// </summary>
  public void ConvertStatement(ref string line, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    lastState = state ?? lastState;
    string statement = line.Trim().TrimEnd(';').Trim();
    foreach (string step in new[] { "++", "--" })
    {
      // Length above 2 skips a bare "++" or "--".
      if (statement.Length > 2 && (statement.StartsWith(step) || statement.EndsWith(step)))
      {
        string target = statement.StartsWith(step) ? statement.Substring(2).Trim() : statement.Substring(0, statement.Length - 2).Trim();
        Link last = SingleChain(target)?.Last();
        if (last?.Symbol != null && last.Symbol.Flags.IsProperty && last.ArgsOpen < 0 && last.Indexers.Count == 0)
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
      // Comparing with Symbol.Name stops a renamed local from being renamed again in the next
      // round.
      if (link.Symbol.NewName.Length > 0 && link.Name == link.Symbol.Name)
      {
        return TextUtil.ReplaceAt(text, link.Start, link.Name.Length, link.Symbol.NewName);
      }
      string following = text.Substring(link.End).TrimStart();
      bool isLoopDeclaration = following.StartsWith(":") && !following.StartsWith("::");
      // Not applied in the foreach header ("x : ...") or when first or second already follows, so
      // the insertion happens once.
      return (link.Symbol.IsKeys || link.Symbol.IsValues) && !isLoopDeclaration && (chain.Count == 1 || (chain[1].Name != "first" && chain[1].Name != "second")) ? text.Insert(link.NameEnd, link.Symbol.IsKeys ? ".first" : ".second") : null;
    });
  }

  public void ConvertStringMembers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    lastState = state ?? lastState;
    EditLinks(ref line, (text, chain, k) => BuiltInMember(text, chain, k, true));
  }

  public void ConvertCollectionMembers(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    EditLinks(ref line, (text, chain, k) => BuiltInMember(text, chain, k, false));
  }

  /// <summary>
  /// For strings, the receiver must have a known shape and not be a bare type name. A string member
  /// uses key "T"+member; any other shape uses its Shape name + member, and only without arguments
  /// (e.g. "NumberToString()"). For collections, list-like shapes up to Array qualify, arrays only
  /// with vectors on. Keys are tried from most to least specific. Example: "names.Add(x)" on a List
  /// matches "LAdd()" and becomes "names.push_back(x)".
  /// </summary>
  private string BuiltInMember(string text, List<Link> chain, int k, bool strings)
  {
    Link link = chain[k];
    Shape owner = k == 0 ? Shape.Unknown : ShapeOf(chain[k - 1].ValueType);
    if (strings ? owner == Shape.Unknown || chain[k - 1].StaticType != null && chain[k - 1].ArgsOpen < 0 : owner < Shape.List || owner > Shape.Array || owner == Shape.Array && !Options.Cpp.UseVectorsForArrays)
    {
      return null;
    }
    int start = chain[0].Start;
    string receiver = text.Substring(start, link.SeparatorStart - start);
    string sep = link.Separator == "->" ? "->" : ".";
    bool isCall = link.ArgsOpen > -1;
    string arguments = isCall ? text.Substring(link.ArgsOpen + 1, link.ArgsClose - link.ArgsOpen - 1) : "";
    string[] parts = StringUtil.SplitTopLevel(arguments, ',', false);
    string member = isCall ? link.Name + "()" : link.Name;
    // "#0" when there are no arguments, otherwise the number of top-level parts.
    string count = "#" + (arguments.Length == 0 ? 0 : parts.Length);
    // Lists and arrays both use "L".
    string letter = owner == Shape.Dictionary ? "D" : owner == Shape.Set ? "S" : owner == Shape.Pair ? "P" : "L";
    string stringType = TypeMapper.ToCpp("string");
    string template = null;
    foreach (string key in strings ? new[] { owner == Shape.String ? "T" + member : arguments.Length == 0 ? owner + member : "" } : new[] { letter + member + count, letter + member, "*" + member + count, "*" + member })
    {
      if (template == null)
      {
        memberTemplates.TryGetValue(key, out template);
      }
    }
    if (template == null)
    {
      return null;
    }
    if (template == "#toString" && stringType == "std::wstring")
    {
      template = "std::to_wstring({0})";
    }
    // "#" calls StringHelper with the member name lowered at its first letter: "s.Trim()" gives
    // "StringHelper::trim(s)". "#f" calls f with the receiver only. Otherwise the template is
    // formatted, using "(*receiver)" for {3} when the separator is "->".
    string replacement = template == "#" ? StringHelperCall(char.ToLowerInvariant(link.Name[0]) + link.Name.Substring(1), receiver, arguments) : template[0] == '#' ? StringHelperCall(template.Substring(1), receiver, "") : string.Format(template, receiver, sep, arguments, sep == "->" ? "(*" + receiver + ")" : receiver, parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "", stringType);
    // The replacement covers the whole receiver through the call or name.
    return TextUtil.ReplaceAt(text, start, (isCall ? link.ArgsClose + 1 : link.NameEnd) - start, replacement);
  }

  /// <summary>
  /// Turns property reads into getter calls. Example: "x = obj.Size;" becomes "x = obj." +
  /// GetterPrefix + "Size();". Calls, names shadowed by locals and assignment targets followed by a
  /// single '=' are skipped. The rewritten name is followed by "()", so the next round sees a call
  /// and stops.
  /// </summary>
  public void ConvertPropertyAccess(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    EditLinks(ref line, (text, chain, k) =>
    {
      Link link = chain[k];
      int after = ExprUtil.SkipSpaces(text, link.NameEnd);
      if (link.Symbol == null || !link.Symbol.Flags.IsProperty || link.ArgsOpen > -1 || k == 0 && IsKnownVariable(link.Name) || after < text.Length && text[after] == '=' && (after + 1 >= text.Length || text[after + 1] != '='))
      {
        return null;
      }
      // "Color Color": a name followed by a name is a declaration's type.
      if (k == 0 && chain.Count == 1 && after < text.Length && (char.IsLetter(text[after]) || text[after] == '_') && FindType(link.Name, -1) != null && Array.IndexOf(new[] { "is", "as", "in", "and", "or", "not", "when", "switch", "with" }, Identifiers.FirstWord(text, after)) == -1)
      {
        return null;
      }
      return TextUtil.ReplaceAt(text, link.Start, link.NameEnd - link.Start, NameMapper.GetterPrefix + link.Name + "()");
    });
  }

  /// <summary>
  /// Handles == and != where exactly one side is null or nullptr. A string or collection operand
  /// becomes "x.empty()", or "!x.empty()" for !=. Otherwise a "null" side becomes Keywords.Nullptr.
  /// Example: "if (name == null)" with a string name gives "if (name.empty())". The line is
  /// rescanned after each change, for at most 50 rounds.
  /// </summary>
  public void ConvertNullChecks(ref string line, string className, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    for (int guard = 0; guard < 50; guard++)
    {
      string before = line;
      bool[] mask = StringUtil.CodeMask(line);
      for (int i = 0; i + 1 < line.Length && line == before; i++)
      {
        // Skips non-code characters and any "==" or "!=" that is part of a longer operator.
        if (!mask[i] || (line[i] != '=' && line[i] != '!') || line[i + 1] != '=' || (i > 0 && "=!<>".IndexOf(line[i - 1]) > -1) || (i + 2 < line.Length && line[i + 2] == '='))
        {
          continue;
        }
        string left = ExprUtil.OperandBefore(line, i, OperandOptions.None).Trim();
        string right = ExprUtil.OperandAfter(line, i + 1, OperandOptions.None).Trim();
        bool nullRight = right == "null" || right == Keywords.Nullptr;
        string operand = nullRight ? left : right;
        int leftStart = TextUtil.LastIndexOfBefore(line, left, i);
        int rightStart = TextUtil.IndexOfText(line, right, i + 2);
        // Skips when both sides or neither side is null, or when an operand's position can't be
        // found.
        if (nullRight == (left == "null" || left == Keywords.Nullptr) || leftStart < 0 || rightStart < 0)
        {
          continue;
        }
        Shape shape = ShapeOf(ResolveExpression(operand));
        if (shape == Shape.String || shape == Shape.List || shape == Shape.Dictionary || shape == Shape.Set)
        {
          line = TextUtil.ReplaceAt(line, leftStart, rightStart + right.Length - leftStart, (line[i] == '!' ? "!" : "") + operand + ".empty()");
        }
        else if (right == "null" || left == "null")
        {
          line = right == "null" ? TextUtil.ReplaceAt(line, rightStart, right.Length, Keywords.Nullptr) : TextUtil.ReplaceAt(line, leftStart, left.Length, Keywords.Nullptr);
        }
      }
      if (line == before)
      {
        return;
      }
    }
  }

  /// <summary>
  /// Does nothing with smart pointers or without output. It appends "delete name;" for pointer
  /// locals of disposable types at or below depth, newest first, skipping loop variables and
  /// keptValue. When closing and the last output line is a return or throw, nothing is appended.
  /// The indent follows the last line, one unit deeper after '{'.
  /// </summary>
  private void EmitCleanup(int depth, StringBuilder output, string keptValue, bool closing)
  {
    if (Options.Cpp.UseSmartPointers || output == null)
    {
      return;
    }
    string text = output.ToString();
    string lastLine = text.Substring(text.LastIndexOf('\n') + 1);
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

  /// <summary>
  /// The type counts as disposable only when its own base list names IDisposable.
  /// </summary>
  private bool NeedsCleanup(VariableRecord variable)
  {
    TypeRecord declared = FindDeclared(variable.TypeInfo);
    return variable.TypeInfo.IsPointer && declared != null && declared.IsDisposable;
  }

  /// <summary>
  /// Without a type, the current class's qualified name is used.
  /// </summary>
  private static string RenameKey(TypeRecord type, string method) => (type == null ? ClassContext.Current.QualifiedName : type.QualifiedName) + "." + method;

  /// <summary>
  /// Derived from GetterPrefix by swapping "Get" for "Set" and Keywords.Get for Keywords.Set.
  /// </summary>
  private static string SetterPrefix => NameMapper.GetterPrefix.Replace("Get", "Set").Replace(Keywords.Get, Keywords.Set);

  private static string StringHelperCall(string function, string receiver, string arguments)
  {
    // Example: ("trim", "s", "") gives "StringHelper::trim(s)". The helper is registered as
    // required first.
    HelperRegistry.Require(HelperKind.StringHelper);
    return "StringHelper::" + function + "(" + receiver + (arguments.Trim().Length > 0 ? ", " + arguments.Trim() : "") + ")";
  }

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

  /// <summary>
  /// Each round reparses the line and asks edit about every link in order until one returns text.
  /// That edit alone is applied before the next round. The loop ends when no edit applies, an edit
  /// returns the same line, or 100 rounds pass, so each edit must stop matching what it produced.
  /// </summary>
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
      }
      if (edited == null || edited == line)
      {
        return;
      }
      line = edited;
    }
  }

  /// <summary>
  /// Null unless the whole trimmed text is one chain from index 0 to its end: "a.b + c" gives null.
  /// A keyword head is dropped by ParseChains and also gives null.
  /// </summary>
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

  /// <summary>
  /// Literals are typed by their form: "1.5f" is float, "2d" double, "10L" long, "0x1F" int and
  /// "'c'" char. "new T(...)" gives T, or T[] when '[' follows. Anything else is the ValueType of a
  /// single chain, or null.
  /// </summary>
  private TypeRecord ResolveExpression(string expression)
  {
    string text = ExprUtil.StripParentheses((expression ?? "").Trim());
    if (text.Length == 0)
    {
      return null;
    }
    bool isReal = text.IndexOf('.') > -1 || text.EndsWith("f") || text.EndsWith("d") || text.EndsWith("m");
    string literal = StringUtil.IsStringLiteral(text) || text.StartsWith("$\"") || text.StartsWith("@\"") ? "string" : text == "true" || text == "false" ? "bool" : text[0] == '\'' ? "char" : !char.IsDigit(text[0]) ? "" : text.StartsWith("0x") ? "int" : isReal ? (text.EndsWith("f") ? "float" : "double") : text.EndsWith("L") ? "long" : "int";
    if (literal.Length > 0)
    {
      return MakeType(literal);
    }
    // The four characters skipped are "new ", checked on the next lines.
    string created = text.Length > 4 ? text.Substring(4).TrimStart() : "";
    int end = TypeTextEnd(created);
    if (StringUtil.StartsWithToken(text, 0, "new ", false, true) && end > 0)
    {
      return MakeType(created.Substring(0, end).Trim() + (created.Substring(end).TrimStart().StartsWith("[") ? "[]" : ""));
    }
    List<Link> chain = SingleChain(text);
    return chain == null ? null : chain[chain.Count - 1].ValueType;
  }

  /// <summary>
  /// Drops a trailing '?'. The name is mapped through TypeMapper and the original kept.
  /// </summary>
  private TypeRecord MakeType(string csType)
  {
    ExprUtil.SplitType((csType ?? "").Trim().TrimEnd('?'), out string name, out string arguments, out string suffix);
    var type = new TypeRecord(TypeMapper.ToCpp(name), arguments, suffix, name);
    FixPointer(type);
    return type;
  }

  /// <summary>
  /// A value of a declared type: a pointer unless it is an enum or a struct.
  /// </summary>
  private TypeRecord InstanceOf(TypeRecord declared)
  {
    return new TypeRecord(declared.CppName, "", "", declared.QualifiedName.Length > 0 ? declared.QualifiedName : declared.Name) { IsPointer = !declared.IsEnum && declared.Kind != TypeKind.DotNetStructType };
  }

  /// <summary>
  /// Arrays, var, auto and unnamed types are never pointers. A declared type is a pointer unless it
  /// is an enum or struct. An undeclared type is a pointer only when it has no built-in shape,
  /// isn't a type parameter of the current class, and CppHelper gives a pointer suffix.
  /// </summary>
  private void FixPointer(TypeRecord type)
  {
    if (type == null)
    {
      return;
    }
    string name = type.OriginalTypeName;
    bool plain = type.ArraySuffix.Length > 0 || name == "var" || name == "auto" || name.Length == 0;
    TypeRecord declared = plain ? null : FindDeclared(type);
    type.IsPointer = !plain && (declared != null ? !declared.IsEnum && declared.Kind != TypeKind.DotNetStructType : ShapeOf(type) == Shape.Unknown && !ClassContext.Current.IsTypeParameter(name) && CppHelper.GetPointerSuffix(type.TypeName, false).Length > 0);
  }

  /// <summary>
  /// A record that already carries declaration data is returned as is. Otherwise lookups run by
  /// original name with its arity, by any arity, then by C++ name.
  /// </summary>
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

  /// <summary>
  /// A name starting with GetterPrefix also matches a property without the prefix. Bases are
  /// searched recursively only until a member is found. The depth limit stops the search on cyclic
  /// base lists.
  /// </summary>
  private VariableRecord FindMember(TypeRecord type, string name, int depth)
  {
    if (type == null || depth > 10)
    {
      return null;
    }
    VariableRecord member = type.FindMember(name);
    if (member == null && name.Length > NameMapper.GetterPrefix.Length && name.StartsWith(NameMapper.GetterPrefix))
    {
      member = type.FindMember(name.Substring(NameMapper.GetterPrefix.Length));
      member = member != null && member.Flags.IsProperty ? member : null;
    }
    foreach (string baseName in type.BaseTypes)
    {
      ExprUtil.SplitBaseType(baseName, out string simpleName, out string arguments);
      TypeRecord baseType = member != null ? type : FindType(simpleName, arguments.Length > 0 ? GenericArgs.Count(arguments) : -1);
      member = baseType == type ? member : FindMember(baseType, name, depth + 1);
    }
    return member;
  }

  /// <summary>
  /// Prefixes are stripped in order: "global::System.String" gives "String" and
  /// "System.Collections.Generic.List" gives "List".
  /// </summary>
  private static string BareName(string name)
  {
    name = (name ?? "").Trim();
    foreach (string prefix in new[] { "global::", "System.Collections.Generic.", "System.Collections.", "System." })
    {
      if (name.StartsWith(prefix))
      {
        name = name.Substring(prefix.Length);
      }
    }
    return name;
  }

  /// <summary>
  /// Arrays come first. The bare original name is looked up next; the C++ name counts only for
  /// string, list, dictionary and number shapes (e.g. "std::vector" gives List). A declared type
  /// then gives Enum, Struct or Class.
  /// </summary>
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
    if (shapes.TryGetValue(BareName(type.OriginalTypeName), out Shape shape) || shapes.TryGetValue(type.TypeName, out shape) && (shape == Shape.String || shape == Shape.List || shape == Shape.Dictionary || shape == Shape.Number))
    {
      return shape;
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
    string argument = type == null ? "" : GenericArgs.GetArgument(type.TypeArguments, position);
    return argument.Length == 0 ? null : MakeType(argument);
  }

  /// <summary>
  /// Drops the last rank: "int[][]" gives "int[]". A string gives char, a List its argument 0, a
  /// Dictionary its value argument, and any other type its "this[]" member's type.
  /// </summary>
  private TypeRecord ElementOf(TypeRecord type)
  {
    if (type != null && type.ArraySuffix.Length > 0)
    {
      var element = new TypeRecord(type.TypeName, type.TypeArguments, type.ArraySuffix.Substring(0, type.ArraySuffix.LastIndexOf('[')), type.OriginalTypeName);
      FixPointer(element);
      return element;
    }
    Shape shape = ShapeOf(type);
    return shape == Shape.String ? MakeType("char") : shape == Shape.List || shape == Shape.Dictionary ? TypeArgument(type, shape == Shape.List ? 0 : 1) : FindMember(FindDeclared(type), "this[]", 0)?.TypeInfo;
  }

  /// <summary>
  /// Count-like names give int and test-like names bool, but only when the owner's shape is known.
  /// ToString gives string only when called. Any other string member gives string, and Split gives
  /// string[]. Dictionary Keys and Values give List&lt;K&gt; and List&lt;V&gt;. First, Last and
  /// ElementAt give the element type; ToList and ToArray give the owner.
  /// </summary>
  private TypeRecord BuiltInMemberType(TypeRecord owner, string member, bool isCall)
  {
    Shape shape = ShapeOf(owner);
    string known = Array.IndexOf(new[] { "Length", "Count", "IndexOf", "LastIndexOf", "CompareTo", "length", "size" }, member) > -1 ? "int" : Array.IndexOf(new[] { "Contains", "ContainsKey", "StartsWith", "EndsWith", "Equals", "Any", "starts_with", "ends_with" }, member) > -1 ? "bool" : member == "ToString" ? "string" : "";
    if (known.Length > 0)
    {
      return (member == "ToString" ? isCall : shape != Shape.Unknown) ? MakeType(known) : null;
    }
    if (shape == Shape.String)
    {
      return MakeType(member == "Split" ? "string[]" : "string");
    }
    if (shape == Shape.Pair)
    {
      return member == "Key" || member == "Value" ? TypeArgument(owner, member == "Key" ? 0 : 1) : null;
    }
    if (shape == Shape.Dictionary && (member == "Keys" || member == "Values"))
    {
      TypeRecord part = TypeArgument(owner, member == "Keys" ? 0 : 1);
      return part == null ? null : MakeType("List<" + part.OriginalTypeName + part.TypeArguments + part.ArraySuffix + ">");
    }
    return shape != Shape.List && shape != Shape.Array ? null : member == "First" || member == "Last" || member == "ElementAt" ? ElementOf(owner) : member == "ToList" || member == "ToArray" ? owner : null;
  }

  /// <summary>
  /// A head is a code character that starts an identifier with no identifier character or '@'
  /// before it. It is dropped when it follows ".", "-&gt;", "::" or the word "new", or when it is
  /// in notHeads. Scanning resumes after the head's name, so later links are rejected as members,
  /// while names inside call arguments head chains of their own.
  /// </summary>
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
      int before = line.Substring(0, i).TrimEnd(' ').Length - 1;
      bool isMember = before >= 0 && (line[before] == '.' || before > 0 && (line.Substring(before - 1, 2) == "->" || line.Substring(before - 1, 2) == "::"));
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

  /// <summary>
  /// Example: "a.b(c)[d].e" gives links a, b with its argument span and indexer, then e. Angle
  /// brackets count as generic arguments only when followed by '(', '.', ':', "-&gt;" or the end,
  /// so "a &lt; b" stays a comparison. An unclosed '(' ends the chain at that link.
  /// </summary>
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
        int close = Brackets.FindCloseAngle(line, i);
        if (close > -1 && (close + 1 == line.Length || "(.:".IndexOf(line[close + 1]) > -1 || (close + 2 < line.Length && line[close + 1] == '-' && line[close + 2] == '>')))
        {
          link.Generic = line.Substring(i + 1, close - i - 1);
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
      // A '.' joins only when it is code and a letter, '_' or '@' follows; "->" and "::" need a
      // letter or '_'.
      bool dot = i + 1 < line.Length && line[i] == '.' && mask[i] && (char.IsLetter(line[i + 1]) || line[i + 1] == '_' || line[i + 1] == '@');
      if (!dot && !(i + 2 < line.Length && (line.Substring(i, 2) == "->" || line.Substring(i, 2) == "::") && (char.IsLetter(line[i + 2]) || line[i + 2] == '_')))
      {
        break;
      }
      separator = dot ? "." : line.Substring(i, 2);
      separatorStart = i;
      i += separator.Length;
    }
    return chain;
  }

  /// <summary>
  /// The head resolves as this, base, static_cast&lt;T&gt;(...), a variable, or a type name. Each
  /// later link resolves through the link before it: a base member, a static member, enum value or
  /// nested type, an instance member or built-in member, or a StringHelper function. An uncalled
  /// method name gets no Type, and calling a type name gives an instance of it. ValueType applies
  /// ElementOf once per indexer.
  /// </summary>
  private void ResolveChain(List<Link> chain)
  {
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
        else if (link.Name == "static_cast" && isCall)
        {
          link.Type = MakeType(link.Generic);
        }
        else
        {
          link.Symbol = FindVariable(link.Name);
          TypeRecord namedType = FindType(link.Name, -1);
          // "Kind Kind": the type when the next name is a static member or enum value.
          if (link.Symbol == null || namedType != null && chain.Count > 1 && link.ArgsOpen < 0 && link.Indexers.Count == 0 && (namedType.EnumMembers.Contains(chain[1].Name) || namedType.FindMember(chain[1].Name)?.Flags.IsStatic == true))
          {
            link.Symbol = null;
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
          TypeRecord staticType = previous.StaticType;
          link.Symbol = FindMember(staticType, link.Name, 0);
          if (link.Symbol == null && staticType.IsEnum && staticType.EnumMembers.Contains(link.Name))
          {
            link.Type = InstanceOf(staticType);
          }
          else if (link.Symbol == null)
          {
            // An unresolved name after a type is tried as the nested type "Outer.Inner".
            link.StaticType = FindType((staticType.QualifiedName.Length > 0 ? staticType.QualifiedName : staticType.Name) + "." + link.Name, -1);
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
        else if (k == 1 && previous.Name == "StringHelper" && isCall)
        {
          link.Type = MakeType(link.Name == "split" ? "List<string>" : "string");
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
      link.ValueType = link.Indexers.Aggregate(link.Type, (value, indexer) => ElementOf(value));
    }
  }

  /// <summary>
  /// Returns the index just after a leading type, which must be followed by a space. The type is a
  /// dotted or "::" name with optional generic arguments, '?' or '*' and comma-only ranks. Example:
  /// "Dictionary&lt;int, string&gt;[] map" gives the index of the space before "map". It returns -1
  /// otherwise.
  /// </summary>
  private static int TypeTextEnd(string text)
  {
    int i = 0;
    while (i < text.Length && (StringUtil.IsIdentifierChar(text[i]) || text[i] == '.' || text[i] == '@' || (text[i] == ':' && i + 1 < text.Length && text[i + 1] == ':')))
    {
      i += text[i] == ':' ? 2 : 1;
    }
    int close = i > 0 && i < text.Length && text[i] == '<' ? Brackets.FindCloseAngle(text, i) : i - 1;
    if (i == 0 || close == -1)
    {
      return -1;
    }
    i = close + 1;
    while (i < text.Length && (text[i] == '?' || text[i] == '*'))
    {
      i++;
    }
    while (i < text.Length && text[i] == '[')
    {
      close = text.IndexOf(']', i);
      if (close == -1 || text.Substring(i + 1, close - i - 1).Trim(',', ' ').Length > 0)
      {
        break;
      }
      i = close + 1;
    }
    return i < text.Length && text[i] == ' ' ? i : -1;
  }

  /// <summary>
  /// Returns the start of the first assignment operator outside brackets and literals. ==, =&gt;,
  /// &lt;=, &gt;= and != are skipped. Compound forms start at their first character: "x += 1" gives
  /// 2 and "+=", "a &lt;&lt;= 1" gives "&lt;&lt;=" and "a ??= b" gives "??=". It returns -1 when
  /// there is none.
  /// </summary>
  internal static int TopLevelAssignment(string text, out string op)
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
          // Skips the second character of "==" or the '>' of "=>".
          i++;
          continue;
        }
        bool doubled = i >= 2 && text[i - 2] == previous;
        if ((previous == '<' || previous == '>') && !doubled)
        {
          continue;
        }
        int start = (previous == '<' || previous == '>' || previous == '?') && doubled ? i - 2 : "+-*/%&|^".IndexOf(previous) > -1 ? i - 1 : i;
        op = text.Substring(start, i - start + 1);
        return start;
      }
    }
    return -1;
  }

  /// <summary>
  /// Strips leading modifiers, counting const as static too. The name is the trailing run of
  /// letters, digits, '_', '@' and '.', and the type is what precedes it. Example: "public static
  /// readonly List&lt;int&gt; Items" gives "List&lt;int&gt;" and "Items", with static and readonly
  /// set.
  /// </summary>
  private static void SplitDeclaration(string header, out string typeText, out string name, out bool isStatic, out bool isConst, out bool isReadOnly)
  {
    isStatic = false;
    isConst = false;
    isReadOnly = false;
    string text = header.Trim();
    for (string word = Identifiers.FirstWord(text, 0); modifiers.Contains(word) && word != "this"; word = Identifiers.FirstWord(text, 0))
    {
      isStatic |= word == "static" || word == "const";
      isConst |= word == "const";
      isReadOnly |= word == "readonly";
      text = text.Substring(text.IndexOf(word) + word.Length).TrimStart();
    }
    Match last = Regex.Match(text, @"[\p{L}\p{Nd}_@.]*$");
    name = last.Value.Trim();
    typeText = text.Substring(0, last.Index).Trim();
  }

  /// <summary>
  /// Attributes and default values are removed, and "params" is flagged. A part whose type or name
  /// can't be separated is dropped.
  /// </summary>
  private List<VariableRecord> ParseParameters(string text)
  {
    var parameters = new List<VariableRecord>();
    foreach (string part in StringUtil.SplitTopLevel(text, ',', false))
    {
      string parameter = SkipAttributes(part.Trim());
      int equals = TopLevelAssignment(parameter, out _);
      parameter = equals > -1 ? parameter.Substring(0, equals).Trim() : parameter;
      SplitDeclaration(parameter, out string typeText, out string name, out _, out _, out _);
      if (name.Length > 0 && typeText.Length > 0)
      {
        parameters.Add(new VariableRecord(name, MakeType(typeText), 0, new MemberFlags { IsParams = parameter.StartsWith("params ") }));
      }
    }
    return parameters;
  }

  /// <summary>
  /// Walks declarations in [pos, end). Attributes, stray ';' and '}' are skipped, and each header
  /// runs to '{', ';' or "=&gt;". A block namespace recurses with its full name, while a
  /// file-scoped one applies to the rest of the range. Enum bodies yield member names, and other
  /// type bodies recurse with the type as owner. Inside a type, any other header is a member.
  /// </summary>
  private void ScanBlock(string code, int pos, int end, string namespaceName, TypeRecord owner)
  {
    while (pos < end)
    {
      pos = SkipWhiteSpace(code, pos, end);
      if (pos >= end)
      {
        return;
      }
      if (code[pos] == '[' || code[pos] == ';' || code[pos] == '}')
      {
        pos = code[pos] == '[' ? MatchClose(code, pos, end) + 1 : pos + 1;
        continue;
      }
      int stop = HeaderEnd(code, pos, end, out char terminator);
      string header = code.Substring(pos, stop - pos).Trim();
      int bodyEnd = terminator == '{' ? MatchClose(code, stop, end) : stop;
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
        // A header ending in "=>" is never read as a type.
        TypeRecord type = ReadTypeHeader(header, typeKeyword, namespaceName, owner);
        if (terminator == '{' && type != null)
        {
          string body = code.Substring(stop + 1, Math.Max(0, bodyEnd - stop - 1));
          // Any lock statement in the body, nested members included, sets UsesLock.
          type.UsesLock = Regex.IsMatch(body, @"\block\s*\(");
          if (type.IsEnum)
          {
            type.EnumMembers.AddRange(StringUtil.SplitTopLevel(body, ',', false).Select(member => Identifiers.FirstIdentifier(SkipAttributes(member.Trim()), 0)).Where(name => name.Length > 0));
          }
          else
          {
            ScanBlock(code, stop + 1, bodyEnd, namespaceName, type);
          }
        }
      }
      else if (owner != null && header.Length > 0)
      {
        ReadMember(header, parenIndex, terminator, code, stop, bodyEnd, owner);
      }
      // After "=>", the expression is skipped to its ';'; otherwise scanning moves past the body
      // or the ';'.
      pos = terminator == '>' ? HeaderEnd(code, stop + 2, end, out _) + 1 : bodyEnd + 1;
      int next = SkipWhiteSpace(code, pos, end);
      // Skips a "= value;" initializer that follows a property body.
      if (terminator == '{' && next < end && code[next] == '=' && owner != null)
      {
        pos = HeaderEnd(code, next + 1, end, out _) + 1;
      }
    }
  }

  // The '{', ';' or "=>" ending a header; after a top-level '=' only ';' ends it.
  private static int HeaderEnd(string code, int pos, int end, out char terminator)
  {
    int depth = 0;
    bool inInitializer = false;
    for (int i = pos; i < end; i++)
    {
      char c = code[i];
      // Inside an initializer braces nest, so "= new[] { 1, 2 };" runs on to the ';'.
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
        if (c == ';' || c == '{' || c == '}' || c == '=' && i + 1 < end && code[i + 1] == '>' && !inInitializer)
        {
          terminator = c == '{' ? '{' : c == '=' ? '>' : ';';
          return i;
        }
        // A single top-level '=' that isn't part of ==, !=, <= or >= starts an initializer, after
        // which only ';' ends the header.
        if (c == '=' && i + 1 < end && code[i + 1] != '=' && "=!<>".IndexOf(code[i - 1]) == -1)
        {
          inInitializer = true;
        }
      }
    }
    // With no terminator, the header runs to end and is reported as ending with ';'.
    terminator = ';';
    return end;
  }

  /// <summary>
  /// Removes leading "[...]" groups; an unclosed group empties the text.
  /// </summary>
  private static string SkipAttributes(string text)
  {
    while (text.StartsWith("["))
    {
      int close = Brackets.FindCloseSquare(text, 0);
      text = close == -1 ? "" : text.Substring(close + 1).Trim();
    }
    return text;
  }

  private static int SkipWhiteSpace(string code, int pos, int end)
  {
    while (pos < end && char.IsWhiteSpace(code[pos]))
    {
      pos++;
    }
    return pos;
  }

  /// <summary>
  /// Counts only the bracket kind at open, '{' or '['. Because the text is masked, brackets inside
  /// literals don't count. It returns end when the bracket isn't closed.
  /// </summary>
  private static int MatchClose(string code, int open, int end)
  {
    int depth = 0;
    for (int i = open; i < end; i++)
    {
      if (code[i] == code[open])
      {
        depth++;
      }
      else if (code[i] == (code[open] == '{' ? '}' : ']') && --depth == 0)
      {
        return i;
      }
    }
    return end;
  }

  /// <summary>
  /// A '(' after a top-level '=' belongs to an initializer, so "int x = Foo();" reads as a field,
  /// not a method.
  /// </summary>
  private static int TopLevelParen(string header)
  {
    int equals = TopLevelAssignment(header, out _);
    int paren = header.IndexOf('(');
    return equals > -1 && (paren == -1 || equals < paren) ? -1 : paren;
  }

  /// <summary>
  /// The first keyword that appears as a whole word before any '&lt;' or ':' wins. Because "class"
  /// and "struct" are tried before "record", "record struct P" returns "struct". A head containing
  /// an assignment yields "".
  /// </summary>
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

  /// <summary>
  /// The name is the first identifier after the keyword. An angle list gives type parameters and
  /// arity, while primary-constructor parentheses and a where clause are dropped. Every base is
  /// recorded, and IDisposable marks the type disposable. For a class, the first base becomes
  /// BaseName unless it is an interface, judged by its known kind or else by an "I" plus capital
  /// name. Only nested types get a dotted QualifiedName.
  /// </summary>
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
    var type = new TypeRecord(name, "", "", name)
    {
      Namespace = namespaceName,
      QualifiedName = owner != null ? owner.QualifiedName + "." + name : name,
      Kind = keyword == "struct" || header.Contains("record struct") ? TypeKind.DotNetStructType : keyword == "interface" ? TypeKind.InterfaceType : TypeKind.ClassType,
      IsEnum = keyword == "enum",
      IsStatic = StringUtil.IndexOfWord(header.Substring(0, at), "static", 0, true) > -1
    };
    // The position of the name's first occurrence in rest.
    int afterName = rest.IndexOf(name) + name.Length;
    if (afterName < rest.Length && rest[afterName] == '<')
    {
      int close = Brackets.FindCloseAngle(rest, afterName);
      if (close > -1)
      {
        type.TypeParameters.AddRange(StringUtil.SplitTopLevel(rest.Substring(afterName + 1, close - afterName - 1), ',', false).Select(parameter => Identifiers.LastIdentifier(parameter.Trim(), -1)));
        type.TypeArgumentCount = type.TypeParameters.Count;
        afterName = close + 1;
      }
    }
    string bases = rest.Substring(Math.Min(afterName, rest.Length)).Trim();
    int paren = bases.StartsWith("(") ? Brackets.FindClose(bases, 0) : -1;
    bases = paren > -1 ? bases.Substring(paren + 1).Trim() : bases;
    int where = StringUtil.IndexOfWord(bases, "where", 0, true);
    bases = where > -1 ? bases.Substring(0, where) : bases;
    if (bases.StartsWith(":") && !type.IsEnum)
    {
      foreach (string baseText in StringUtil.SplitTopLevel(bases.Substring(1), ',', false))
      {
        string baseName = baseText.Trim();
        // Arguments passed to a base, as in "Base(x)", are cut off.
        baseName = baseName.IndexOf('(') > -1 ? baseName.Substring(0, baseName.IndexOf('(')).Trim() : baseName;
        type.BaseTypes.Add(baseName);
        type.IsDisposable |= baseName == "IDisposable" || baseName == "System.IDisposable";
      }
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

  /// <summary>
  /// A member is private unless it is in an interface or has public, protected or internal.
  /// override, virtual and abstract all set IsOverride. Interface members count as abstract. A
  /// reserved name is escaped.
  /// </summary>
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

  /// <summary>
  /// Operators, destructors and delegates are skipped. "this[...]" becomes a "this[]" indexer
  /// member. A header with parentheses becomes a method or a constructor, and a constructor only
  /// sets flags. A header with '{' or "=&gt;" becomes a property, and anything else one field per
  /// declarator.
  /// </summary>
  private void ReadMember(string header, int parenIndex, char terminator, string code, int stop, int bodyEnd, TypeRecord owner)
  {
    header = header.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
    Func<string, bool> has = word => StringUtil.IndexOfWord(header, word, 0, true) > -1;
    if (header.Length == 0 || has("operator") || header.StartsWith("~") || has("delegate"))
    {
      return;
    }
    bool isEvent = has("event");
    int thisIndex = StringUtil.IndexOfWord(header, "this", 0, true);
    if (thisIndex > -1 && header.IndexOf('[', thisIndex) > -1 && (parenIndex == -1 || parenIndex > thisIndex))
    {
      // "Item" stands in for the name so SplitDeclaration leaves only the type: "public int
      // this[int i]" gives "int".
      SplitDeclaration(header.Substring(0, thisIndex) + "Item", out string indexerType, out _, out bool indexerStatic, out _, out _);
      var indexerFlags = new MemberFlags { IsIndexer = true, IsProperty = false, IsStatic = indexerStatic, HasGetter = true, HasSetter = terminator == '{' && StringUtil.IndexOfWord(code.Substring(stop, bodyEnd - stop), "set", 0, true) > -1 };
      AddMember(owner, new VariableRecord("this[]", MakeType(indexerType), 0, indexerFlags), header);
      return;
    }
    if (parenIndex > -1 && !isEvent)
    {
      string beforeParen = header.Substring(0, parenIndex).TrimEnd();
      // A generic method's "<T>" is cut before splitting, so "T Get<T>(...)" gives the name Get.
      int open = beforeParen.EndsWith(">") ? beforeParen.LastIndexOf('<') : -1;
      SplitDeclaration(open > -1 ? beforeParen.Substring(0, open) : beforeParen, out string returnType, out string methodName, out bool isStaticMethod, out _, out _);
      int close = Brackets.FindClose(header, parenIndex);
      string parameterText = close > -1 ? header.Substring(parenIndex + 1, close - parenIndex - 1) : "";
      // A constructor's name matches the type's simple name and it has no return type. A static
      // constructor sets neither flag.
      bool isConstructor = methodName == owner.Name && returnType.Length == 0;
      // An explicit implementation such as "IFoo.Bar" keeps "Bar".
      methodName = methodName.IndexOf('.') > -1 ? Identifiers.LastSegment(methodName, -1) : methodName;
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
      propertyName = propertyName.IndexOf('.') > -1 ? Identifiers.LastSegment(propertyName, -1) : propertyName;
      string body = terminator == '{' ? code.Substring(stop + 1, Math.Max(0, bodyEnd - stop - 1)) : "";
      bool hasGetter = terminator == '>' || StringUtil.IndexOfWord(body, "get", 0, true) > -1;
      bool hasSetter = StringUtil.IndexOfWord(body, "set", 0, true) > -1 || StringUtil.IndexOfWord(body, "init", 0, true) > -1;
      // Spaces and newlines are removed so "private set" can be matched as "privateset".
      string compact = body.Replace(" ", "").Replace("\n", "");
      // Auto means a brace body with no nested braces or arrows and a getter, outside interfaces
      // and not abstract.
      bool isAuto = terminator == '{' && !body.Contains("{") && !body.Contains("=>") && hasGetter && owner.Kind != TypeKind.InterfaceType && !has("abstract");
      bool asField = isAuto && Options.General.ConvertAutoProperties && !compact.Contains("privateset") && !compact.Contains("privateget") && !has("virtual") && !has("override") && Identifiers.LastIdentifier(header, -1).IndexOf('.') == -1;
      var flags = new MemberFlags { IsProperty = !isEvent && !asField, IsField = asField, IsEvent = isEvent, IsStatic = isStaticProperty, HasGetter = hasGetter, HasSetter = hasSetter, IsAutoProperty = isAuto && !asField };
      if (propertyName.Length > 0)
      {
        AddMember(owner, new VariableRecord(propertyName, MakeType(propertyType), 0, flags), header);
      }
      if (flags.IsAutoProperty)
      {
        // The statement includes any "= value;" after the body.
        int next = SkipWhiteSpace(code, bodyEnd + 1, code.Length);
        int statementEnd = next < code.Length && code[next] == '=' ? HeaderEnd(code, next + 1, code.Length, out _) : bodyEnd;
        int lineStart = sourceText.LastIndexOf('\n', stop) + 1;
        string indent = StringUtil.GetIndent(sourceText.Substring(lineStart, stop - lineStart));
        // Read from sourceText so the initializer keeps its literal text. The field is read-only
        // when there is a getter and no setter.
        AddPendingMember(owner.QualifiedName, GetBackingField(indent + header + " " + sourceText.Substring(stop, Math.Min(sourceText.Length, statementEnd + 1) - stop), hasGetter && !hasSetter));
      }
      return;
    }
    // The type and modifiers come from the first declarator, so "int a = 1, b;" records both a and
    // b as int.
    string[] declarators = StringUtil.SplitTopLevel(header, ',', false);
    int firstEquals = TopLevelAssignment(declarators[0], out _);
    SplitDeclaration(firstEquals > -1 ? declarators[0].Substring(0, firstEquals) : declarators[0], out string fieldType, out string firstName, out bool isStaticField, out bool isConstField, out bool isReadOnlyField);
    for (int i = 0; i < declarators.Length; i++)
    {
      int equals = TopLevelAssignment(declarators[i], out _);
      string fieldName = i == 0 ? firstName : Identifiers.LastIdentifier((equals > -1 ? declarators[i].Substring(0, equals) : declarators[i]).Trim(), -1);
      if (fieldName.Length > 0 && fieldType.Length > 0)
      {
        AddMember(owner, new VariableRecord(fieldName, MakeType(fieldType), 0, new MemberFlags { IsField = !isEvent, IsEvent = isEvent, IsStatic = isStaticField, IsConst = isConstField, IsReadOnly = isReadOnlyField }), header);
      }
    }
  }
}
