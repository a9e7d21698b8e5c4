using System;

/// <summary>
/// The errors and warnings of the last run as text.
/// </summary>
internal static class ConversionOutcomes
{
    public static bool TryGetErrorAndWarningDescriptions(out string descriptions)
    {
        var all = new System.Collections.Generic.List<string>(StatusBarWin.ErrorDescriptions);
        all.AddRange(StatusBarWin.WarningDescriptions);
        descriptions = string.Join(Environment.NewLine, all);
        return all.Count > 0;
    }
}
