/// <summary>
/// What the conversion in progress is working on, for messages and for rules that differ when a
/// snippet (rather than a file of a project) is converted.
/// </summary>
internal static class ConversionState
{
  /// <summary>
  /// The source line the main pass is converting.
  /// </summary>
  public static string CurrentLine { get; set; } = "";

  /// <summary>
  /// The statement being converted, as it was before rewriting; used when it is commented out.
  /// </summary>
  public static string CurrentStatement { get; set; } = "";

  /// <summary>
  /// True while pasted code (a snippet, not a project file) is converted.
  /// </summary>
  public static bool IsSnippet { get; set; }

  /// <summary>
  /// True while a single file given on the command line is converted.
  /// </summary>
  public static bool SingleFileMode { get; set; }
}
