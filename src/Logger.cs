using System;
using System.IO;

/// <summary>
/// Appends one line per conversion run to "conversions.log" in the program's settings folder.
/// </summary>
internal static class Logger
{
    public static string LogFile => Path.Combine(App.SettingsFolder, "conversions.log");

    public static void LogConversionOutcomes(string source, string target, int errors, int warnings, int completionLogMessages)
    {
        Directory.CreateDirectory(App.SettingsFolder);
        File.AppendAllText(LogFile, DateTime.Now.ToString("s") + "\t" + source + "\t" + target + "\t" + errors + " errors\t" + warnings + " warnings\t" + completionLogMessages + " files" + Environment.NewLine);
    }
}
