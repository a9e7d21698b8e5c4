using System;

internal static class TextHelper
{
	/// <summary>
	/// Ordinal suffix test on the text as it is: trailing whitespace and line breaks count.
	/// </summary>
	public static bool EndsWith(string text, string suffix)
	{
		return text != null && text.EndsWith(suffix, StringComparison.Ordinal);
	}
}
