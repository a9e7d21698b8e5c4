internal enum RenameKind
{
  None
}
