/*
 * Holds what is known about one declared type: its names, kind, flags, base types, enum members,
 * type parameters and members. AddMember keeps every member in declaration order in Declared. A
 * private map indexes each member under its Name and its NewName for FindMember, and the first
 * member registered under a name keeps it.
 */
using System.Collections.Generic;

internal sealed class TypeRecord
{
  private readonly Dictionary<string, VariableRecord> members = new Dictionary<string, VariableRecord>();

  /// <summary>
  /// Null arguments become "". An empty originalTypeName falls back to TypeName, and Name starts
  /// equal to OriginalTypeName.
  /// </summary>
  public TypeRecord(string typeName, string typeArguments, string arraySuffix, string originalTypeName)
  {
    TypeName = typeName ?? "";
    TypeArguments = typeArguments ?? "";
    ArraySuffix = arraySuffix ?? "";
    OriginalTypeName = (originalTypeName ?? "").Length > 0 ? originalTypeName : TypeName;
    Name = OriginalTypeName;
  }

  public string Name { get; set; }
  public string Namespace { get; set; } = "";
  public string QualifiedName { get; set; } = "";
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

  /// <summary>
  /// QualifiedName wins when it is set, so "App.Models.User" gives "App::Models::User".
  /// </summary>
  public string CppName
  {
    get
    {
      return (QualifiedName.Length > 0 ? QualifiedName : Name).Replace(".", "::");
    }
  }

  public List<VariableRecord> Declared { get; } = new List<VariableRecord>();

  public IEnumerable<VariableRecord> Members
  {
    get
    {
      return members.Values;
    }
  }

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
    // A null name looks up "", and unknown names return null.
    members.TryGetValue(name ?? "", out VariableRecord member);
    return member;
  }
}
