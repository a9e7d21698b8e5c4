/// <summary>
/// What the program is called and converts, and the run-wide cancel flag.
/// </summary>
internal static class App
{
  public const string ProductName = "CSharpToCPlus";
  public const string ProductNameForProject = "C#";
  public const string ProductFileExtension = ".cs";
  public const string ProjectFileExtension = ".csproj";

  // The conversion direction of this product, and its edition: no licence exists, so it is free.
  public static bool IsCSharpToCpp => true;
  public static bool IsVbToCSharp => false;
  public static bool IsCSharpToVb => false;
  public static bool IsCSharpToJava => false;
  public static bool IsCSharpToPython => false;
  public static bool IsFreeEdition => true;

  /// <summary>
  /// The folder of the program's own files (the conversion log, the project groups).
  /// </summary>
  public static string SettingsFolder => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ProductName);

  private static volatile bool canceled;

  /// <summary>
  /// Set to stop the conversion in progress; every pass checks it and returns early.
  /// </summary>
  public static bool Canceled
  {
    get { return canceled; }
    set { canceled = value; }
  }

  /// <summary>
  /// Set by a window that shows progress: called by the final pass with the number of lines done
  /// and the length of the text written so far.
  /// </summary>
  public static System.Action<int, int> ProgressChanged { get; set; }

  /// <summary>
  /// Reports the progress of a pass; true means the run was canceled and the pass should stop.
  /// </summary>
  public static bool ReportProgress(int linesDone, System.Text.StringBuilder output)
  {
    ProgressChanged?.Invoke(linesDone, output.Length);
    return Canceled;
  }

  /// <summary>
  /// Whether the console lists the descriptions of the conversion errors and warnings after a run.
  /// </summary>
  public static bool ShouldShowConversionOutcomeDescriptions
  {
    get { return ApplicationRegistryKey.GetBool("show_conversion_outcome_descriptions", true); }
    set { ApplicationRegistryKey.SetBool("show_conversion_outcome_descriptions", value); }
  }

  /// <summary>
  /// Whether a member may keep the name of a type that encloses it (NameConflictChecker).
  /// </summary>
  public static bool AllowEnclosingTypeNameMembers
  {
    get { return ApplicationRegistryKey.GetBool("allow_enclosing_type_name_members", false); }
    set { ApplicationRegistryKey.SetBool("allow_enclosing_type_name_members", value); }
  }
}
