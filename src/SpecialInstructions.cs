/// <summary>
/// Shared run state: a progress switch and the last line processed.
/// </summary>
internal static class SpecialInstructions
{
	public static bool ShowProgress { get; set; }

	public static string LastLineProcessed { get; set; } = "";
}
