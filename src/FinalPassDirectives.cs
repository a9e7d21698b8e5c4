using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class FinalPassDirectives
{
	/// <summary>
	/// Matches a line that is only a commented-out `using System...;` or `using namespace
	/// System...;`.
	/// </summary>
	private static readonly Regex commentedUsing = new Regex("^//\\s*using\\s+(namespace\\s+)?System\\b[A-Za-z0-9_.:]*\\s*;\\s*$");

	public static void FixRegionAndPragmaStatements(ref string line, out string classConstraint, out bool skip, out bool enumSwitch)
	{
		classConstraint = "";
		skip = false;
		enumSwitch = false;
		string indent = StringUtil.GetIndent(line);
		string code = line.Trim();
		if (code.StartsWith("#", StringComparison.Ordinal))
		{
			skip = true;
			string directive = code.Substring(1).TrimStart();
			if (StringUtil.StartsWithToken(directive, 0, "region", false, true))
			{
				line = indent + "#pragma region" + (directive.Length > 6 ? " " + directive.Substring(6).Trim() : "");
			}
			else if (StringUtil.StartsWithToken(directive, 0, "endregion", false, true))
			{
				line = indent + "#pragma endregion";
			}
			else if (StringUtil.StartsWithToken(directive, 0, "pragma", false, true) && StringUtil.StartsWithToken(directive, 6, "warning", true, true) && (directive.IndexOf(" disable", StringComparison.Ordinal) > -1 || directive.IndexOf(" restore", StringComparison.Ordinal) > -1))
			{
				line = indent + Comments.LineCommentPrefix + code;
			}
			return;
		}
		// A line that starts with `enum` and ends with `:` is flagged, unless its first `::` is
		// the final two characters.
		if (StringUtil.StartsWithToken(code, 0, "enum", false, true) && code.EndsWith(":", StringComparison.Ordinal) && code.IndexOf("::", StringComparison.Ordinal) != code.Length - 2)
		{
			enumSwitch = true;
			return;
		}
		if (StringUtil.StartsWithToken(code, 0, "template", false, true))
		{
			FixTemplateConstraints(ref line, out classConstraint);
		}
	}

	/// <summary>
	/// Converts `where` clauses after the template's closing `&gt;`. With concepts on,
	/// `template&lt;typename T&gt; where T : Base, new()` becomes `template&lt;typename T&gt;`, and
	/// classConstraint becomes `requires std::derived_from&lt;T, Base&gt; &amp;&amp;
	/// std::default_initializable&lt;T&gt;`. Without concepts, a defaulted `typename =
	/// std::enable_if_t&lt;...&gt;` parameter is inserted before the last `&gt;`.
	/// </summary>
	private static void FixTemplateConstraints(ref string line, out string classConstraint)
	{
		classConstraint = "";
		int open = line.IndexOf('<');
		int close = open == -1 ? -1 : Brackets.FindCloseAngle(line, open);
		if (close == -1)
		{
			return;
		}
		int where = StringUtil.IndexOfWord(line, "where", close + 1, true);
		if (where == -1)
		{
			return;
		}
		string code = line;
		string comment;
		Comments.ExtractTrailingComment(ref code, out comment);
		var conditions = new List<string>();
		// Splitting on "where " gives one clause per constrained parameter. The name before `:` is
		// the parameter, and commas at the top level split its constraints.
		foreach (string clause in code.Substring(where).Split(new[] { "where " }, StringSplitOptions.RemoveEmptyEntries))
		{
			int colon = clause.IndexOf(':');
			if (colon == -1)
			{
				continue;
			}
			string parameter = clause.Substring(0, colon).Trim();
			foreach (string part in StringUtil.SplitTopLevel(clause.Substring(colon + 1), ',', true))
			{
				string constraint = part.Trim();
				if (constraint == "new()")
				{
					conditions.Add(Options.Cpp.UseConcepts ? "std::default_initializable<" + parameter + ">" : "std::is_default_constructible_v<" + parameter + ">");
				}
				else if (constraint == "class" || constraint == "class?" || constraint == "struct" || constraint == "notnull" || constraint == "unmanaged" || constraint == "default")
				{
					// No C++ type trait stands for these; the C++ template takes any type.
				}
				else
				{
					conditions.Add(Options.Cpp.UseConcepts ? "std::derived_from<" + parameter + ", " + constraint + ">" : "std::is_base_of_v<" + constraint + ", " + parameter + ">");
				}
			}
		}
		string head = code.Substring(0, where).TrimEnd();
		string tail = comment.Length > 0 ? " " + Comments.LineCommentPrefix + comment : "";
		// When no constraint has a C++ check, the `where` text is simply removed and any trailing
		// comment is kept.
		if (conditions.Count == 0)
		{
			line = head + tail;
		}
		else if (Options.Cpp.UseConcepts)
		{
			string requires = "requires " + string.Join(" && ", conditions);
			if (comment.Length > 0)
			{
				// The caller writes classConstraint only for a line without an end comment.
				line = head + " " + requires + tail;
			}
			else
			{
				line = head;
				classConstraint = requires;
			}
		}
		else
		{
			int headClose = head.LastIndexOf('>');
			line = head.Insert(headClose, ", typename = std::enable_if_t<" + string.Join(" && ", conditions) + ">") + tail;
		}
	}

	/// <summary>
	/// Returns true when the line should be dropped: a note line identical to the line before it,
	/// or a commented-out System using.
	/// </summary>
	public static bool FixCommentAndUsingStatements(List<string> lines, string line, int index)
	{
		string code = line.Trim();
		if (code.StartsWith(Notes.Prefix.Trim(), StringComparison.Ordinal) && index > 0 && lines[index - 1].TrimEnd('\r').Trim() == code)
		{
			return true;
		}
		return commentedUsing.IsMatch(code);
	}
}
