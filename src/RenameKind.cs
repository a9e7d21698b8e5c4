/// <summary>
/// Three kinds: None, KeywordConflict and NameConflict.
/// </summary>
internal enum RenameKind
{
  None,
  KeywordConflict,
  NameConflict
}
