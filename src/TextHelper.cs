using System;

internal static class TextHelper
{
	// Unlike TextUtil.EndsWithText, trailing whitespace and line breaks count.
	public static bool EndsWith(string text, string suffix)
	{
		return text != null && text.EndsWith(suffix, StringComparison.Ordinal);
	}
}
