/// <summary>
/// A named, typed symbol: a local variable or parameter (with the block depth it lives at), or a
/// member of a type (field, property, method, event), told apart by Flags.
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
  // The name used in C++ when the symbol had to be renamed; empty when it keeps its name.
  public string NewName { get; set; } = "";
  public TypeRecord TypeInfo { get; set; }
  // The type that declares the member (null for locals and parameters) and its modifiers.
  public TypeRecord Owner { get; set; }
  public bool IsPrivate { get; set; }
  public bool IsOverride { get; set; }
  public bool IsVirtual { get; set; }
  public bool IsAbstract { get; set; }
  public bool IsExtern { get; set; }
  public int Depth { get; private set; }
  public MemberFlags Flags { get; private set; }
  // foreach variables; IsKeys and IsValues mark a loop over a dictionary's Keys or Values, which in
  // C++ iterates the pairs themselves.
  public bool IsLoopVariable { get; set; }
  public bool IsKeys { get; set; }
  public bool IsValues { get; set; }
  public bool IsDisposable { get; set; }
  // Parameters of a method member, in order.
  public System.Collections.Generic.List<VariableRecord> Parameters { get; } = new System.Collections.Generic.List<VariableRecord>();

  // A method bound to an interface: declared by one, or by a type listing one that declares it.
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
