/// <summary>
/// Distinguishes dictionary-like collection types from list-like ones.
/// </summary>
internal enum CollectionKind
{
  DictionaryType,
  ListType
}
