/// <summary>
/// Classifies a name as no built-in type, object or string.
/// </summary>
internal enum BuiltInType
{
  None,
  Object,
  String
}
