/// <summary>
/// Holds what the converter knows about one variable, field or method: its name, type, owner,
/// nesting depth, modifiers, loop and collection roles, and parameters. Flags is never null,
/// because the constructor substitutes a fresh MemberFlags. CppName returns NewName once NewName is
/// non-empty, and otherwise the original Name. ImplementsInterface is true when the owner is itself
/// an interface, or when one of the owner's base types resolves through SymbolTable.Current to an
/// interface that declares a member with the same name.
/// </summary>
internal sealed class VariableRecord
{
  public VariableRecord(string name, TypeRecord typeInfo, int depth, MemberFlags flags)
  {
    Name = name;
    TypeInfo = typeInfo;
    Depth = depth;
    Flags = flags ?? new MemberFlags();
  }

  public string Name { get; private set; }
  public string NewName { get; set; } = "";
  public TypeRecord TypeInfo { get; set; }
  public TypeRecord Owner { get; set; }
  public bool IsPrivate { get; set; }
  public bool IsOverride { get; set; }
  public bool IsVirtual { get; set; }
  public bool IsAbstract { get; set; }
  public bool IsExtern { get; set; }
  public int Depth { get; private set; }
  public MemberFlags Flags { get; private set; }
  public bool IsLoopVariable { get; set; }
  public bool IsKeys { get; set; }
  public bool IsValues { get; set; }
  public bool IsDisposable { get; set; }
  public System.Collections.Generic.List<VariableRecord> Parameters { get; } = new System.Collections.Generic.List<VariableRecord>();

  public bool ImplementsInterface
  {
    get
    {
      return Owner != null && (Owner.Kind == TypeKind.InterfaceType || Owner.BaseTypes.Exists(b => SymbolTable.Current.FindType(b) is TypeRecord t && t.Kind == TypeKind.InterfaceType && t.FindMember(Name) != null));
    }
  }

  public bool IsField
  {
    get
    {
      return Flags.IsField;
    }
  }

  public string CppName
  {
    get
    {
      return NewName.Length > 0 ? NewName : Name;
    }
  }
}
