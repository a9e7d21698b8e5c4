internal static class StringHelper
{
	/// <summary>
	/// Replaces the first (or every, if replaceAll) occurrence of oldText that lies in code; text
	/// inside literals and comments is left alone. Unlike StringUtil.ReplaceWord, the match need
	/// not stand as a whole word.
	/// </summary>
	public static string ReplaceCode(string text, string oldText, string newText, bool replaceAll, bool caseSensitive)
	{
		return StringUtil.Replace(text, oldText, newText, replaceAll, position => StringUtil.IndexOfCode(text, oldText, position, caseSensitive));
	}

	/// <summary>
	/// The line without its trailing "//" comment and the whitespace before it.
	/// </summary>
	public static string TrimEndComment(string line)
	{
		string comment;
		Comments.ExtractTrailingComment(ref line, out comment);
		return line.TrimEnd();
	}
}
