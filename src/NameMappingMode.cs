internal enum NameMappingMode
{
  None,
  CamelCase,
  PascalCase,
  SnakeCase,
  UpperSnakeCase
}
