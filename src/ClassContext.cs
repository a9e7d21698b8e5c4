/*
 * Tracks where the converter currently is: a stack of frames for nested type declarations, a stack
 * of namespace names, and the member being converted. BeginType and EndType push and pop frames,
 * and the query properties read either the innermost frame or join the whole stack. BeginMember
 * parses a member header for its name and its own type parameters, which IsTypeParameter checks
 * together with every enclosing type's parameters. One shared instance is reached through Current,
 * and Clone gives a deep copy whose frames and lists don't alias the source. Types recorded in
 * declaredTypes stay there after EndType and are dropped only by Reset.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class ClassContext
{
  /// <summary>
  /// One entry of the type stack, with flags and names set by BeginType or by later Set and Mark
  /// calls.
  /// </summary>
  private sealed class TypeFrame
  {
    public string Name = "";
    public TypeKind Kind;
    public bool IsStatic;
    public bool IsAbstract;
    public bool IsValueType;
    public bool IsReadOnly;
    public bool AccessWritten;
    public string TemplateHeader = "";
    public string BaseName = "";
    public string BaseTypeArguments = "";
    public int BaseTypeArgumentCount;
    public List<string> TypeParameters = new List<string>();
    /// <summary>
    /// Names of types begun while this frame was on top, in the order they were begun.
    /// </summary>
    public List<string> NestedTypes = new List<string>();

    /// <summary>
    /// MemberwiseClone would share both lists, so they are copied to keep later additions to the
    /// copy out of the source frame.
    /// </summary>
    public TypeFrame Copy()
    {
      var copy = (TypeFrame)MemberwiseClone();
      copy.TypeParameters = new List<string>(TypeParameters);
      copy.NestedTypes = new List<string>(NestedTypes);
      return copy;
    }
  }

  /// <summary>
  /// Names IsKnownType accepts before it looks at declared types or the symbol table.
  /// </summary>
  private static readonly HashSet<string> BuiltInTypeNames = new HashSet<string> { "bool", "byte", "sbyte", "char", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "string", "object", "void" };
  private List<TypeFrame> types = new List<TypeFrame>();
  private List<string> namespaces = new List<string>();
  /// <summary>
  /// Each begun type is stored under its simple name and under its dotted qualified name, and
  /// remains after its EndType.
  /// </summary>
  private Dictionary<string, TypeKind> declaredTypes = new Dictionary<string, TypeKind>();
  private List<string> memberTypeParameters = new List<string>();
  /// <summary>
  /// Counter behind NextTempNumber, restarted by BeginMember so numbering is per member.
  /// </summary>
  private int tempCount;

  /// <summary>
  /// The context that the converter's static helpers consult; it can be replaced internally, for
  /// example by a Clone.
  /// </summary>
  public static ClassContext Current { get; internal set; } = new ClassContext();

  public string MemberLine { get; private set; } = "";
  public string MemberName { get; private set; } = "";

  /// <summary>
  /// Innermost type frame, or null outside any type; every per-type accessor below then returns an
  /// empty or false result.
  /// </summary>
  private TypeFrame Top
  {
    get
    {
      return types.Count > 0 ? types[types.Count - 1] : null;
    }
  }

  /// <summary>
  /// Empties the type, namespace and declared-type state and clears the current member.
  /// </summary>
  public void Reset(bool isSnippet, string fileName)
  {
    types = new List<TypeFrame>();
    namespaces = new List<string>();
    declaredTypes = new Dictionary<string, TypeKind>();
    EndMember();
  }

  /// <summary>
  /// Starts from a shallow copy and replaces every collection, so pushes and pops on the copy leave
  /// this instance unchanged; the member strings and tempCount carry over as values.
  /// </summary>
  public ClassContext Clone()
  {
    var copy = (ClassContext)MemberwiseClone();
    copy.types = types.Select(t => t.Copy()).ToList();
    copy.namespaces = new List<string>(namespaces);
    copy.declaredTypes = new Dictionary<string, TypeKind>(declaredTypes);
    copy.memberTypeParameters = new List<string>(memberTypeParameters);
    return copy;
  }

  public void EnterNamespace(string name)
  {
    // A trailing ';' or '{' is stripped, so " A.B {" records "A.B"; null records an empty entry
    // that still counts in NamespaceDepth.
    namespaces.Add((name ?? "").Trim().TrimEnd(';', '{').Trim());
  }

  public void ExitNamespace()
  {
    // An exit with no open namespace is ignored.
    if (namespaces.Count > 0)
    {
      namespaces.RemoveAt(namespaces.Count - 1);
    }
  }

  public int NamespaceDepth
  {
    get
    {
      return namespaces.Count;
    }
  }

  public string NamespaceName
  {
    get
    {
      // Joins every open entry, so entries "A" and "B.C" give "A.B.C".
      return string.Join(".", namespaces);
    }
  }

  public int NamespaceId
  {
    get
    {
      return CallTypes.NamespaceNumber(NamespaceName);
    }
  }

  public string TypeParameterAt(int index)
  {
    // An index past the end, or no open type, gives an empty string.
    return Top != null && index < Top.TypeParameters.Count ? Top.TypeParameters[index] : "";
  }

  public string GetNamespace()
  {
    // Only the innermost entry, unlike NamespaceName, which joins them all.
    return namespaces.Count > 0 ? namespaces[namespaces.Count - 1] : "";
  }

  /// <summary>
  /// The new name is added to the enclosing frame's nested types before the push, and QualifiedName
  /// is read after the push, so inside Outer, BeginType("Inner") records both "Inner" and
  /// "Outer.Inner". It also ends any member in progress.
  /// </summary>
  public void BeginType(string name, List<string> typeParameters, Dictionary<string, List<string>> constraints, TypeKind kind, bool isStatic, bool isAbstract, List<string> typeParameterNames, bool isValueType, string templateHeader)
  {
    var frame = new TypeFrame
    {
      Name = (name ?? "").Trim(),
      Kind = kind,
      IsStatic = isStatic,
      IsAbstract = isAbstract,
      IsValueType = isValueType,
      TemplateHeader = templateHeader ?? ""
    };
    // Both lists merge into one with duplicates dropped, so a parameter given in each list appears
    // once.
    AddTypeParameters(frame, typeParameters);
    AddTypeParameters(frame, typeParameterNames);
    if (Top != null)
    {
      Top.NestedTypes.Add(frame.Name);
    }
    types.Add(frame);
    declaredTypes[frame.Name] = kind;
    declaredTypes[QualifiedName] = kind;
    EndMember();
  }

  /// <summary>
  /// Popping with no open type does nothing; the popped name stays in declaredTypes.
  /// </summary>
  public void EndType()
  {
    if (types.Count > 0)
    {
      types.RemoveAt(types.Count - 1);
    }
    EndMember();
  }

  /// <summary>
  /// Adds to the innermost frame after BeginType; ignored outside a type.
  /// </summary>
  public void SetTypeParameters(List<string> typeParameterNames)
  {
    if (Top != null)
    {
      AddTypeParameters(Top, typeParameterNames);
    }
  }

  private static void AddTypeParameters(TypeFrame frame, List<string> names)
  {
    if (names == null)
    {
      return;
    }
    foreach (var name in names)
    {
      // Names that clean to empty are skipped, and first-seen order is kept.
      string clean = CleanTypeParameter(name);
      if (clean.Length > 0 && !frame.TypeParameters.Contains(clean))
      {
        frame.TypeParameters.Add(clean);
      }
    }
  }

  /// <summary>
  /// Each prefix is tested once, in array order, so "in class T" becomes "T" but "class in T"
  /// becomes "in T"; the trailing space keeps names such as "int" intact.
  /// </summary>
  private static string CleanTypeParameter(string name)
  {
    string clean = (name ?? "").Trim();
    foreach (var prefix in new[] { "in ", "out ", "typename ", "class " })
    {
      if (clean.StartsWith(prefix))
      {
        clean = clean.Substring(prefix.Length).Trim();
      }
    }
    return clean;
  }

  public void SetBaseClass(string baseName, string baseTypeArguments)
  {
    if (Top != null)
    {
      Top.BaseName = (baseName ?? "").Trim();
      Top.BaseTypeArguments = (baseTypeArguments ?? "").Trim();
    }
  }

  /// <summary>
  /// Applied only when the name matches the stored base name, so a count given for any other name
  /// is dropped.
  /// </summary>
  public void SetBaseTypeArgumentCount(string baseName, int count)
  {
    if (Top != null && Top.BaseName == (baseName ?? "").Trim())
    {
      Top.BaseTypeArgumentCount = count;
    }
  }

  public string DeclaredBaseClass
  {
    get
    {
      return Top == null ? "" : Top.BaseName;
    }
  }

  /// <summary>
  /// Rebuilds the base with its arguments, e.g. "List" and "&lt;int&gt;" give "List&lt;int&gt;";
  /// empty whenever no base name is stored, even if arguments are.
  /// </summary>
  public string BaseClass
  {
    get
    {
      return Top == null || Top.BaseName.Length == 0 ? "" : Top.BaseName + Top.BaseTypeArguments;
    }
  }

  public int Depth
  {
    get
    {
      return types.Count;
    }
  }

  public TypeKind CurrentKind
  {
    get
    {
      // Outside any type the kind defaults to ClassType.
      return Top == null ? TypeKind.ClassType : Top.Kind;
    }
  }

  public string GetClassName()
  {
    return Top == null ? "" : Top.Name;
  }

  public string TypeName
  {
    get
    {
      return GetClassName();
    }
  }

  public string OuterClassName
  {
    get
    {
      // Empty unless at least two types are open.
      return types.Count > 1 ? types[types.Count - 2].Name : "";
    }
  }

  public string QualifiedName
  {
    get
    {
      // Type names only, without namespaces: Outer then Inner gives "Outer.Inner".
      return string.Join(".", types.Select(t => t.Name));
    }
  }

  /// <summary>
  /// Each frame contributes its name, its type parameters if any and "::", so Outer&lt;T&gt;
  /// containing Inner gives "Outer&lt;T&gt;::Inner::"; empty outside a type.
  /// </summary>
  public string ScopePrefix
  {
    get
    {
      string prefix = "";
      foreach (var frame in types)
      {
        prefix += frame.Name;
        if (frame.TypeParameters.Count > 0)
        {
          prefix += "<" + string.Join(", ", frame.TypeParameters) + ">";
        }
        prefix += "::";
      }
      return prefix;
    }
  }

  public string TemplateHeader
  {
    get
    {
      // Headers of every enclosing frame that has one, outermost first, one per CRLF line.
      return string.Join("\r\n", types.Where(t => t.TemplateHeader.Length > 0).Select(t => t.TemplateHeader));
    }
  }

  public bool IsTemplate
  {
    get
    {
      // True if any enclosing type is generic, so a plain type nested in a generic one also
      // counts.
      return types.Any(t => t.TemplateHeader.Length > 0 || t.TypeParameters.Count > 0);
    }
  }

  public bool IsStaticClass
  {
    get
    {
      return Top != null && Top.IsStatic;
    }
  }

  public bool IsReadOnly
  {
    get
    {
      return Top != null && Top.IsReadOnly;
    }
  }

  public void MarkReadOnly()
  {
    if (Top != null)
    {
      Top.IsReadOnly = true;
    }
  }

  /// <summary>
  /// Only a class-kind frame not marked as a value type qualifies; with a base named, it qualifies
  /// only when that base is judged an interface, so a class deriving from another class gives
  /// false.
  /// </summary>
  public bool IsReferenceType
  {
    get
    {
      if (Top == null || Top.Kind != TypeKind.ClassType || Top.IsValueType)
      {
        return false;
      }
      return Top.BaseName.Length == 0 || IsInterfaceName(Top.BaseName);
    }
  }

  /// <summary>
  /// Three checks in order: types declared in this context by last name segment, then the symbol
  /// table by dotted name, then the naming pattern.
  /// </summary>
  private bool IsInterfaceName(string name)
  {
    string simple = name.Replace("::", ".");
    if (simple.LastIndexOf('.') > -1)
    {
      simple = simple.Substring(simple.LastIndexOf('.') + 1);
    }
    if (declaredTypes.TryGetValue(simple, out TypeKind kind))
    {
      return kind == TypeKind.InterfaceType;
    }
    TypeRecord known = SymbolTable.Current.FindType(name.Replace("::", "."));
    if (known != null)
    {
      return known.Kind == TypeKind.InterfaceType;
    }
    // "I" followed by a capital letter: "IDisposable" passes, "Item" doesn't.
    return simple.Length > 1 && simple[0] == 'I' && char.IsUpper(simple[1]);
  }

  public bool AccessWritten
  {
    get
    {
      return Top != null && Top.AccessWritten;
    }
  }

  public void MarkAccessWritten()
  {
    if (Top != null)
    {
      Top.AccessWritten = true;
    }
  }

  /// <summary>
  /// The header is cut at the first '(' or, when there is none, at the earlier of '{' and "=&gt;",
  /// then a trailing generic list is moved into memberTypeParameters. "T Get&lt;T, in U&gt;(int x)"
  /// gives parameters T and U and name "Get"; "int Count =&gt; n;" gives "Count".
  /// </summary>
  public void BeginMember(string line)
  {
    MemberLine = line ?? "";
    MemberName = "";
    memberTypeParameters = new List<string>();
    tempCount = 0;
    string header = MemberLine;
    int paren = header.IndexOf('(');
    if (paren > -1)
    {
      header = header.Substring(0, paren);
    }
    else
    {
      int brace = header.IndexOf('{');
      int arrow = header.IndexOf("=>");
      // Takes whichever of brace and arrow comes first, ignoring one that is absent.
      int cut = brace > -1 && (arrow == -1 || brace < arrow) ? brace : arrow;
      if (cut > -1)
      {
        header = header.Substring(0, cut);
      }
    }
    header = header.TrimEnd();
    if (header.EndsWith(">"))
    {
      // Scans right to left counting '>' so a nested list such as "<A<B>>" ends at its matching
      // '<'.
      int depth = 0;
      for (int i = header.Length - 1; i >= 0; i--)
      {
        if (header[i] == '>')
        {
          depth++;
        }
        else if (header[i] == '<' && --depth == 0)
        {
          foreach (var part in header.Substring(i + 1, header.Length - i - 2).Split(','))
          {
            string clean = CleanTypeParameter(part);
            if (clean.Length > 0)
            {
              memberTypeParameters.Add(clean);
            }
          }
          header = header.Substring(0, i).TrimEnd();
          break;
        }
      }
    }
    int start = header.Length;
    // The name is the trailing run of identifier characters, '@' included so "@class" keeps its
    // prefix; a header ending in any other character gives an empty name.
    while (start > 0 && (char.IsLetterOrDigit(header[start - 1]) || header[start - 1] == '_' || header[start - 1] == '@'))
    {
      start--;
    }
    MemberName = header.Substring(start);
  }

  /// <summary>
  /// tempCount is left as it is until the next BeginMember.
  /// </summary>
  public void EndMember()
  {
    MemberLine = "";
    MemberName = "";
    memberTypeParameters = new List<string>();
  }

  public int NextTempNumber()
  {
    return ++tempCount;
  }

  /// <summary>
  /// Trailing '*' and '&amp;' are removed, so "T*" and "T&amp;" count as T; the member's parameters
  /// and every open frame's are checked.
  /// </summary>
  public bool IsTypeParameter(string name)
  {
    string clean = (name ?? "").Trim().TrimEnd('*', '&').Trim();
    if (clean.Length == 0)
    {
      return false;
    }
    return memberTypeParameters.Contains(clean) || types.Any(t => t.TypeParameters.Contains(clean));
  }

  /// <summary>
  /// A name nested in the current type is also found: inside Outer, "Inner" matches the recorded
  /// "Outer.Inner".
  /// </summary>
  public bool IsKnownType(string name)
  {
    string clean = (name ?? "").Trim().TrimEnd('*', '&').Trim();
    if (clean.Length == 0)
    {
      return false;
    }
    if (BuiltInTypeNames.Contains(clean))
    {
      return true;
    }
    string dotted = clean.Replace("::", ".");
    if (declaredTypes.ContainsKey(dotted) || declaredTypes.ContainsKey(QualifiedName + "." + dotted))
    {
      return true;
    }
    return SymbolTable.Current.FindType(dotted) != null;
  }

  /// <summary>
  /// Non-empty only inside a member of a type that has nested types, where it equals ScopePrefix.
  /// </summary>
  public string LocalTypePrefix
  {
    get
    {
      if (Top == null || MemberLine.Length == 0 || Top.NestedTypes.Count == 0)
      {
        return "";
      }
      return ScopePrefix;
    }
  }

  public IReadOnlyList<string> NestedTypes
  {
    get
    {
      // Outside a type a fresh empty list; otherwise the frame's live list.
      return Top == null ? new List<string>() : Top.NestedTypes;
    }
  }
}
