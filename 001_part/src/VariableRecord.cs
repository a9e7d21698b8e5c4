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
