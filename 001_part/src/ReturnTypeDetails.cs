/// <summary>
/// The declared return type of a member, split into its C# type name, type arguments and array
/// rank suffix (for example "List", "&lt;int&gt;" and "[]").
/// </summary>
internal sealed class ReturnTypeDetails
{
  public ReturnTypeDetails(string typeName, string typeArguments, string rank)
  {
    TypeName = typeName;
    TypeArguments = typeArguments;
    Rank = rank;
  }

  public string TypeName { get; private set; }
  public string TypeArguments { get; private set; }
  public string Rank { get; private set; }
}
