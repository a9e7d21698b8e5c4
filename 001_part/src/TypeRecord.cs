using System.Collections.Generic;

/// <summary>
/// A type: either a type declared in the file, the project or the framework (with its kind, base
/// types and members), or the type of a variable or member (its C# and C++ names, type arguments,
/// array suffix and whether C++ holds it through a pointer).
/// </summary>
internal sealed class TypeRecord
{
  private readonly Dictionary<string, VariableRecord> members = new Dictionary<string, VariableRecord>();

  public TypeRecord(string typeName, string typeArguments, string arraySuffix, string originalTypeName)
  {
    TypeName = typeName ?? "";
    TypeArguments = typeArguments ?? "";
    ArraySuffix = arraySuffix ?? "";
    OriginalTypeName = (originalTypeName ?? "").Length > 0 ? originalTypeName : TypeName;
    Name = OriginalTypeName;
  }

  // C# simple name of a declared type ("Circle"), or the C# type name of a variable's type.
  public string Name { get; set; }
  public string Namespace { get; set; } = "";
  // Dotted name inside its namespace, with enclosing types ("Outer.Inner").
  public string QualifiedName { get; set; } = "";
  // C++ type name ("std::wstring", "Circle").
  public string TypeName { get; set; }
  public string OriginalTypeName { get; set; }
  public string TypeArguments { get; set; }
  public string ArraySuffix { get; set; }
  public int TypeArgumentCount { get; set; }
  public bool IsPointer { get; set; }
  public TypeKind Kind { get; set; } = TypeKind.ClassType;
  public bool IsEnum { get; set; }
  public bool IsDelegate { get; set; }
  public bool IsStatic { get; set; }
  public bool IsDisposable { get; set; }
  public bool UsesLock { get; set; }
  public bool HasDefaultConstructor { get; set; }
  public bool HasConstructor { get; set; }
  public string BaseName { get; set; } = "";
  public List<string> BaseTypes { get; } = new List<string>();
  public List<string> EnumMembers { get; } = new List<string>();
  public List<string> TypeParameters { get; } = new List<string>();

  // The C++ spelling of a declared type, qualified with its enclosing types ("Outer::Inner").
  public string CppName
  {
    get
    {
      return (QualifiedName.Length > 0 ? QualifiedName : Name).Replace(".", "::");
    }
  }

  // Every member as declared, overloads and members of one name included.
  public List<VariableRecord> Declared { get; } = new List<VariableRecord>();

  public IEnumerable<VariableRecord> Members
  {
    get
    {
      return members.Values;
    }
  }

  /// <summary>
  /// Adds a member. Overloads keep the first entry; a later method does not hide a field or
  /// property of the same name.
  /// </summary>
  public void AddMember(VariableRecord member)
  {
    Declared.Add(member);
    member.Owner = this;
    if (!members.ContainsKey(member.Name))
    {
      members[member.Name] = member;
    }
    if (member.NewName.Length > 0 && !members.ContainsKey(member.NewName))
    {
      members[member.NewName] = member;
    }
  }

  public VariableRecord FindMember(string name)
  {
    members.TryGetValue(name ?? "", out VariableRecord member);
    return member;
  }
}
