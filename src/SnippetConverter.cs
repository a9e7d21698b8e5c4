using System;
using System.IO;

/// <summary>
/// Converts a single code text (a file or a pasted snippet) and saves a result.
/// </summary>
internal static class SnippetConverter
{
    /// <summary>
    /// Runs the given conversion task to its end.
    /// </summary>
    public delegate void FileConversionCallback(FileConversionTask task);

    /// <summary>
    /// Converts with the main pass only; convertedCode holds the header followed by the
    /// definitions, messages the notes recorded, and recursionLimitExceeded tells that the code
    /// nested too deeply to convert.
    /// </summary>
    public static void Convert(string sourceCode, string sourceName, string sourceFolder, FileConversionCallback runConversion, out string convertedCode, out string messages, out bool recursionLimitExceeded)
    {
        convertedCode = "";
        recursionLimitExceeded = false;
        int warningsBefore = StatusBarWin.WarningDescriptions.Count;
        var task = new FileConversionTask(sourceCode, true, Path.ChangeExtension(sourceName, ".cpp"), Path.ChangeExtension(sourceName, ".h"), false);
        try
        {
            runConversion(task);
            convertedCode = JoinResults(task.ConvertedCode, task.HeaderResult);
        }
        catch (InsufficientExecutionStackException)
        {
            recursionLimitExceeded = true;
        }
        messages = string.Join(Environment.NewLine, StatusBarWin.WarningDescriptions.GetRange(warningsBefore, StatusBarWin.WarningDescriptions.Count - warningsBefore));
    }

    /// <summary>
    /// The header followed by the definitions, as one text.
    /// </summary>
    public static string JoinResults(string code, string header)
    {
        return (header.Trim() + Environment.NewLine + Environment.NewLine + code.Trim()).Trim();
    }

    /// <summary>
    /// Writes the code to the target file and, when there is a header, the header beside it with
    /// the ".h" extension; counts the file converted.
    /// </summary>
    public static void SaveResult(string targetFile, string code, string header, bool formatted)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(targetFile));
        Directory.CreateDirectory(folder);
        File.WriteAllText(targetFile, code);
        if (header.Length > 0)
            File.WriteAllText(Path.ChangeExtension(targetFile, ".h"), header);
        StatusBarWin.AddConvertedFile();
    }
}
