/// <summary>
/// Flags describing one member: its kind, modifiers, accessors and parameter count. Clone returns a
/// memberwise copy; since every property is a bool or int, changing the copy never touches the
/// original.
/// </summary>
internal sealed class MemberFlags
{
  public bool IsField { get; set; }
  public bool IsProperty { get; set; }
  public bool IsMethod { get; set; }
  public bool IsEvent { get; set; }
  public bool IsIndexer { get; set; }
  public bool IsConstructor { get; set; }
  public bool IsStatic { get; set; }
  public bool IsConst { get; set; }
  public bool IsReadOnly { get; set; }
  public bool HasGetter { get; set; }
  public bool HasSetter { get; set; }
  public bool IsAutoProperty { get; set; }
  public int ParameterCount { get; set; }
  public bool IsParams { get; set; }

  public MemberFlags Clone
  {
    get
    {
      return (MemberFlags)MemberwiseClone();
    }
  }
}
