/*
 * Collapses runs of blank lines, including lines holding only spaces or tabs, into a single blank
 * line. The text of C++ raw string literals is copied unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

internal static class LineBreakHelper
{
	private static readonly Regex rawLiteral = new Regex("R\"([^ ()\\\\\\r\\n]{0,16})\\((.*?)\\)\\1\"", RegexOptions.Singleline);
	/// <summary>
	/// For example, "a\r\n\r\n\r\nb" becomes "a\r\n\r\nb". Single blank lines never match, because
	/// a run needs two or more whitespace-only lines.
	/// </summary>
	private static readonly Regex blankRun = new Regex("\\r\\n(?:[ \\t]*\\r\\n){2,}");

	public static void SequenceLineBreaksToDouble(ref string text)
	{
		var result = new StringBuilder(text.Length);
		int position = 0;
		foreach (Match literal in rawLiteral.Matches(text))
		{
			result.Append(blankRun.Replace(text.Substring(position, literal.Index - position), "\r\n\r\n"));
			result.Append(literal.Value);
			position = literal.Index + literal.Length;
		}
		result.Append(blankRun.Replace(text.Substring(position), "\r\n\r\n"));
		text = result.ToString();
	}
}
