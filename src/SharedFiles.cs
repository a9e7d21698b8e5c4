using System;
using System.Text.RegularExpressions;

/// <summary>
/// Shared-project files imported by the project (.projitems).
/// </summary>
internal static class SharedFiles
{
    /// <summary>
    /// The number of shared-project imports the project text holds when its conversion starts.
    /// </summary>
    public static int StartingSharedFilesNumber { get; private set; }

    public static void SetStartingSharedFilesNumber(string projectFileText)
    {
        StartingSharedFilesNumber = Regex.Matches(projectFileText, @"<Import\s+Project=""[^""]*\.projitems""").Count;
    }
}
