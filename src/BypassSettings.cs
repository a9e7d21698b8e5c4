using System;
using System.Collections.Generic;
using System.Linq;

internal static class BypassSettings
{
    // The names the conversion leaves alone: the "bypass_conversion" setting, separated by ';'.
    public static List<string> Names => ApplicationRegistryKey.GetString("bypass_conversion", "").Split(';').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
}
