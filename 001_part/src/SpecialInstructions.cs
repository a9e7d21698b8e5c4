/// <summary>
/// Run settings of the final pass that the caller sets for one conversion.
/// </summary>
internal static class SpecialInstructions
{
	/// <summary>
	/// When set, the final pass reports each code line to App.ReportProgress, which can stop it.
	/// </summary>
	public static bool ShowProgress { get; set; }

	/// <summary>
	/// The last code line the final pass started on, before its end comment was detached. A line
	/// that throws is written from it.
	/// </summary>
	public static string LastLineProcessed { get; set; } = "";
}
