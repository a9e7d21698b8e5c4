/// <summary>
/// Mutable set of one property's parsed facts: name, converted and original type, pointer suffix,
/// indexer parameters and modifier flags. Clone is a MemberwiseClone copy, and since every member
/// is a string or bool, it is independent of the original.
/// </summary>
internal sealed class PropertyDetails
{
  public string Name { get; set; } = "";
  public string TypeName { get; set; } = "";
  public string OriginalTypeName { get; set; } = "";
  public string PointerSuffix { get; set; } = "";
  public string IndexerParameters { get; set; } = "";
  public bool IsAutoImplemented { get; set; }
  public bool IsVirtual { get; set; }
  public bool IsOverride { get; set; }
  public bool IsSealed { get; set; }
  public bool IsStatic { get; set; }

  public PropertyDetails Clone
  {
    get
    {
      return (PropertyDetails)MemberwiseClone();
    }
  }
}
