/// <summary>
/// Handles a line whose code sits behind a plain line comment (not a doc comment): a trailing
/// comment inside that code is cut off and put before the existing comment, keeping indent and
/// prefix.
/// </summary>
internal static class EndLineComments
{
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
