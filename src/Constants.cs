/// <summary>
/// Holds the keyword text for the class and partial modifiers.
/// </summary>
internal static class Constants
{
	public const string Class = "class";
	public const string Partial = "partial";
}
