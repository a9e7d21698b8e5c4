/// <summary>
/// Holds a return type split into name, type arguments and array rank, and adapts a return value to
/// it. ConvertReturnValue returns true only when it changed the value. For a non-array type, null
/// or default becomes CppHelper's default value when that differs. A bare default counts only
/// outside expression bodies, while default(T) must name exactly this type. For an array type,
/// "new[] {...}" or "new T[] {...}" becomes just the brace list.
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
      if (defaultValue.Length > 0 && defaultValue != value && !(isNull && defaultValue == Keywords.Nullptr))
      {
        returnValue = defaultValue;
        return true;
      }
      return false;
    }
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
