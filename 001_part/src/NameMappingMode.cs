internal enum NameMappingMode
{
  None
}
