using System;
using System.Text;

internal static class StringHelper
{
	/// <summary>
	/// Replaces the first (or every, if replaceAll) occurrence of oldText that lies in code; text
	/// inside literals and comments is left alone. Unlike StringUtil.ReplaceWord, the match need
	/// not stand as a whole word.
	/// </summary>
	public static string ReplaceCode(string text, string oldText, string newText, bool replaceAll, bool caseSensitive)
	{
		if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldText))
		{
			return text;
		}
		var result = new StringBuilder();
		int position = 0;
		int index;
		while ((index = StringUtil.IndexOfCode(text, oldText, position, caseSensitive)) > -1)
		{
			result.Append(text, position, index - position).Append(newText);
			position = index + oldText.Length;
			if (!replaceAll)
			{
				break;
			}
		}
		result.Append(text, position, text.Length - position);
		return result.ToString();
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
