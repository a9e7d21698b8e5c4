/// <summary>
/// Kinds a TypeRecord can have; TypeRecord.Kind defaults to ClassType.
/// </summary>
internal enum TypeKind
{
  ClassType,
  DotNetStructType,
  InterfaceType
}
