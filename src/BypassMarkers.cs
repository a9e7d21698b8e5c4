/*
 * Appends a fixed marker to each word match of every name in BypassSettings.Names inside the code
 * string, and also to the text after the last dot of dotted names. RemoveMarkers deletes every
 * copy of the marker text.
 */
using System;

public static class BypassMarkers
{
    private const string BypassMarker = "_bypass_conversion_marker";

    public static void MarkBypassed(ref string code)
    {
        foreach (string BypassConversion in BypassSettings.Names)
        {
            int BypassIndex = -1;
            // Each search starts one character past the previous hit, so the scan keeps moving
            // forward as insertions lengthen the code.
            while ((BypassIndex = StringUtil.IndexOfWord(code, BypassConversion, BypassIndex + 1, true)) > -1)
            {
                code = code.Insert(BypassIndex + BypassConversion.Length, BypassMarker);
            }

            int NamespaceIndex = BypassConversion.LastIndexOf('.');
            // For a dotted name such as System.Text.Encoding, the bare Encoding is marked as well.
            if (NamespaceIndex > -1)
            {
                string ClassName = BypassConversion.Substring(NamespaceIndex + 1);
                int ClassIndex = -1;
                while ((ClassIndex = StringUtil.IndexOfWord(code, ClassName, ClassIndex + 1, true)) > -1)
                {
                    code = code.Insert(ClassIndex + ClassName.Length, BypassMarker);
                }
            }
        }
    }

    public static void RemoveMarkers(ref string code)
    {
        code = code.Replace(BypassMarker, "");
    }
}
