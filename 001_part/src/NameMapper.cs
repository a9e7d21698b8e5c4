// Nothing sets a naming convention, so every name keeps its C# form.
internal static class NameMapper
{
  public static NameMappingMode Mode { get; } = NameMappingMode.None;

  public static NameMappingMode EnumMode { get; } = NameMappingMode.None;

  public static string GetterPrefix
  {
    get
    {
      return Keywords.Get;
    }
  }

  public static string SetterPrefix
  {
    get
    {
      return Keywords.Set;
    }
  }

  public static void SetNamespace(string namespaceName)
  {
  }

  public static void Apply(ref string line)
  {
  }

  public static bool TryMapType(string typeName, out string mappedName)
  {
    mappedName = typeName;
    return false;
  }

  public static bool TryMapEnumMember(string memberName, out string mappedName)
  {
    mappedName = memberName;
    return false;
  }

  public static bool TryMapFunction(string functionName, bool isPrivate, out string mappedName)
  {
    mappedName = functionName;
    return false;
  }

  public static bool TryMapBackingField(string propertyName, bool isPrivate, out string mappedName)
  {
    mappedName = propertyName;
    if (!string.IsNullOrEmpty(propertyName) && SymbolTable.Current.FindType(propertyName.TrimStart('@'), -1) != null)
    {
      // A field named like a type ("Color Color") would hide the type from the members after it.
      mappedName = propertyName.TrimStart('@') + "_";
      return true;
    }
    return false;
  }
}
