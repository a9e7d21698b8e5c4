internal static class EndLineComments
{
	/// <summary>
	/// A comment line that holds commented-out code followed by that code's own end comment
	/// ("//x = 1; // why") is split: the line keeps "//x = 1;" and the end comment goes to
	/// comment, so it is written back after the line as a formatted end comment.
	/// </summary>
	public static void RestoreIgnoredComment(ref string line, ref string comment)
	{
		string indent = StringUtil.GetIndent(line);
		string body = line.Substring(indent.Length);
		if (!body.StartsWith(Comments.LineCommentPrefix) || body.StartsWith(Comments.DocCommentPrefix))
		{
			return;
		}
		string code = body.Substring(Comments.LineCommentPrefix.Length);
		string endComment;
		Comments.ExtractTrailingComment(ref code, out endComment);
		if (endComment.Length > 0)
		{
			line = indent + Comments.LineCommentPrefix + code;
			comment = endComment + comment;
		}
	}
}
