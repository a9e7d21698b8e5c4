/*
 * Static run totals guarded by one lock: a converted-file count and lists of error and warning
 * descriptions. A run clears them first, adds through AddConvertedFile, AddError and AddWarning
 * while converting, and reads them back with RecordErrorTotals.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Totals of a run: files converted, errors (files that failed) and warnings (the notes the
/// passes recorded), with their descriptions.
/// </summary>
internal static class StatusBarWin
{
    private static readonly object Lock = new object();
    private static int _filesConverted;
    /// <summary>
    /// Readers that use these lists directly do so without taking Lock.
    /// </summary>
    public static List<string> ErrorDescriptions { get; } = new List<string>();
    public static List<string> WarningDescriptions { get; } = new List<string>();

    public static void ClearErrorAndWarningTotals()
    {
        lock (Lock)
        {
            _filesConverted = 0;
            ErrorDescriptions.Clear();
            WarningDescriptions.Clear();
        }
    }

    /// <summary>
    /// All three values are read under one lock, so they agree with each other.
    /// completionLogMessages receives the converted-file count.
    /// </summary>
    public static void RecordErrorTotals(out int errors, out int warnings, out int completionLogMessages)
    {
        lock (Lock)
        {
            errors = ErrorDescriptions.Count;
            warnings = WarningDescriptions.Count;
            completionLogMessages = _filesConverted;
        }
    }

    public static void AddConvertedFile()
    {
        lock (Lock)
            _filesConverted++;
    }

    public static void AddError(string description)
    {
        lock (Lock)
            ErrorDescriptions.Add(description);
    }

    public static void AddWarning(string description)
    {
        lock (Lock)
            WarningDescriptions.Add(description);
    }

    /// <summary>
    /// Reads the count without the lock. Example: 1 gives "1 file converted" and 3 gives "3 files
    /// converted".
    /// </summary>
    public static string FilesConvertedMessage => _filesConverted + (_filesConverted == 1 ? " file converted" : " files converted");
}
