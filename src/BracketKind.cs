/// <summary>
/// Bracket pair that Brackets.IsInside and Brackets.CountGroups count.
/// </summary>
internal enum BracketKind
{
  Curly,
  Round,
  Square
}
