/// <summary>
/// Run-wide switches of the conversion.
/// </summary>
internal static class ConversionFlags
{
    /// <summary>
    /// When set, the final pass is skipped and the main pass output is saved as it is.
    /// </summary>
    public static bool SkipCodeFormatting
    {
        get { return ApplicationRegistryKey.GetBool("skip_code_formatting", false); }
        set { ApplicationRegistryKey.SetBool("skip_code_formatting", value); }
    }
}
