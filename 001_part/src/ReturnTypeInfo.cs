/// <summary>
/// The return type of the member being converted. Return values that C++ would not accept for that
/// type are rewritten: null or default for a value type becomes the type's default value, and an
/// array or collection initializer list is given the C++ element type.
/// </summary>
internal sealed class ReturnTypeInfo
{
  public ReturnTypeInfo(string typeName, string typeArguments, string rank)
  {
    TypeName = typeName;
    TypeArguments = typeArguments;
    Rank = rank;
  }

  public string TypeName { get; private set; }
  public string TypeArguments { get; private set; }
  public string Rank { get; private set; }

  /// <summary>
  /// Returns true when returnValue was changed. In a lambda or expression body (isExpressionBody)
  /// the bare "default" literal is left alone, since its type there is not the member's.
  /// </summary>
  public bool ConvertReturnValue(ref string returnValue, bool isExpressionBody)
  {
    string value = returnValue.Trim();
    if (value.Length == 0)
    {
      return false;
    }
    bool isNull = value == "null" || value == Keywords.Nullptr;
    bool isDefault = (value == Keywords.Default && !isExpressionBody) || TextUtil.RemoveWhitespace(value) == Keywords.Default + "(" + TypeName + TypeArguments + Rank + ")";
    if (Rank.Length == 0 && (isNull || isDefault))
    {
      string defaultValue = CppHelper.GetDefaultValue(TypeName, TypeArguments, false);
      // A reference type keeps its null, so only a value type (or string) default is written.
      if (defaultValue.Length > 0 && defaultValue != value && !(isNull && defaultValue == Keywords.Nullptr))
      {
        returnValue = defaultValue;
        return true;
      }
      return false;
    }
    // "new T[] { a, b }" and "new[] { a, b }" returned from an array member become the braced list,
    // which initialises the C++ return type directly.
    if (Rank.Length > 0 && value.EndsWith("}"))
    {
      int braceIndex = value.IndexOf('{');
      string creation = braceIndex > 0 ? TextUtil.RemoveWhitespace(value.Substring(0, braceIndex)) : "";
      if (creation == Keywords.New + "[]" || creation == Keywords.New + TypeName + Rank)
      {
        returnValue = value.Substring(braceIndex);
        return true;
      }
    }
    return false;
  }
}
