/// <summary>
/// Which wide standard string type is chosen through Options.Cpp.StringType.
/// </summary>
internal enum StringKind
{
  StdU16String,
  StdU32String,
  StdWString
}
