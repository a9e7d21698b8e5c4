/// <summary>
/// The kinds of context a converted statement can sit in.
/// </summary>
internal enum StatementContext
{
  DoWhileBlock,
  OtherBlock,
  Plain,
  SwitchBlock
}
