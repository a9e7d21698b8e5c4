/// <summary>
/// Immutable record of one member rename: its name, kind, and the original and replacement text.
/// </summary>
internal sealed class MemberRename
{
	public string Name { get; }
	public string Kind { get; }
	public string Original { get; }
	public string Replacement { get; }

	public MemberRename(string name, string kind, string original, string replacement)
	{
		Name = name;
		Kind = kind;
		Original = original;
		Replacement = replacement;
	}
}
