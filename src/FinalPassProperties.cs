/*
 * Converts C# property syntax. An auto-property accessor list such as `{ get; set; }` is removed
 * and any initializer is kept. A property with accessor bodies is flattened: its `get`/`set`
 * blocks become separate methods named with the NameMapper getter/setter prefix plus the property
 * name, moved to the property's indent. The header and the enclosing brace lines are replaced by
 * the "ignore" marker.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class FinalPassProperties
{
	/// <summary>
	/// Matches an accessor head `get(` or `set(`, optionally qualified as `C::get(`; group 3 keeps
	/// the `(` so it can be put back after renaming.
	/// </summary>
	private static readonly Regex accessorName = new Regex("\\b(?:(\\w+)::)?(get|set)(\\s*\\()");
	private static readonly Regex accessLabel = new Regex("^\\s*(?:public|protected|private)\\s*:\\s*$");
	private static readonly Regex accessorList = new Regex("\\s*\\{\\s*(?:(?:public|protected|private|internal)\\s+)?get\\s*;\\s*(?:(?:(?:public|protected|private|internal)\\s+)?(?:set|init)\\s*;)?\\s*\\}\\s*(;?)");

	public static void FixPropertyAccess(ref string line, List<string> lines, int index)
	{
		FixPropertyBlock(ref line, lines, index);
		if (line.IndexOf("get") == -1 || line.IndexOf('{') == -1)
		{
			return;
		}
		Match m = accessorList.Match(line);
		// Applies only when the accessor list's `{` is the first code brace on the line.
		if (!m.Success || StringUtil.IndexOfCode(line, '{', 0) != line.IndexOf('{', m.Index))
		{
			return;
		}
		string rest = line.Substring(m.Index + m.Length).TrimStart();
		// `int X { get; set; } = 5;` becomes `int X = 5;`, while `int X { get; }` becomes `int
		// X;`.
		if (rest.StartsWith("="))
		{
			line = line.Substring(0, m.Index) + " " + rest;
		}
		else
		{
			line = line.Substring(0, m.Index) + ";" + (rest.Length > 0 ? " " + rest : "");
		}
	}
	private static void FixPropertyBlock(ref string line, List<string> lines, int index)
	{
		string code = line.Trim();
		int open = index + 1;
		while (open < lines.Count && lines[open].Trim().Length == 0)
		{
			open++;
		}
		// The next non-blank line is where the brace is expected. A header that already ends in
		// `;` or `}` is complete, and the last line has nothing after it.
		if (open == lines.Count || code.EndsWith(";") || code.EndsWith("}"))
		{
			return;
		}
		Match scoped = accessorName.Match(code);
		// A qualified accessor definition such as `C::get(` followed by a brace line has
		// `get`/`set` and `::` replaced by the accessor prefix, followed by the qualifier and `(`.
		if (scoped.Success && scoped.Groups[1].Success && lines[open].Trim().StartsWith("{") && code.IndexOf('(') == scoped.Index + scoped.Length - 1)
		{
			line = line.Replace(scoped.Value, AccessorPrefix(scoped.Groups[2].Value) + scoped.Groups[1].Value + scoped.Groups[3].Value);
			return;
		}
		// Needs `{` alone on the next line, and no `(` in the header unless it is a `this[...]`
		// indexer.
		if (lines[open].Trim() != "{" || code.IndexOf('(') > -1 && StringUtil.IndexOfWord(code, Keywords.This, 0, true) == -1)
		{
			return;
		}
		string braceIndent = StringUtil.GetIndent(lines[open]);
		int close = open + 1;
		string accessorIndent = null;
		// All accessor heads in the block must share one indent. Blank lines, access labels and
		// deeper lines or brace lines under an accessor count as its body, and any other line
		// stops the conversion.
		for (; close < lines.Count && !(lines[close].Trim() == "}" && StringUtil.GetIndent(lines[close]) == braceIndent); close++)
		{
			string text = lines[close];
			string trimmed = text.Trim();
			bool inBody = accessorIndent != null && text.StartsWith(accessorIndent) && (StringUtil.GetIndent(text).Length > accessorIndent.Length || trimmed == "{" || trimmed == "}");
			if (trimmed.Length == 0 || accessLabel.IsMatch(text) || inBody)
			{
				continue;
			}
			Match m = accessorName.Match(text);
			if (!m.Success || m.Groups[1].Success || (accessorIndent != null && StringUtil.GetIndent(text) != accessorIndent))
			{
				return;
			}
			accessorIndent = StringUtil.GetIndent(text);
		}
		if (close == lines.Count || accessorIndent == null)
		{
			return;
		}
		// An indexer is named "Indexer"; otherwise the name is the last identifier after trailing
		// `override`/`final` words are removed.
		string name = code.EndsWith("]") ? "Indexer" : Identifiers.LastIdentifier(Regex.Replace(code, "(\\s+(override|final))+$", ""), -1);
		bool isStatic = StringUtil.StartsWithToken(code, 0, Keywords.Static, true, true);
		string indent = StringUtil.GetIndent(line);
		for (int i = open + 1; i < close; i++)
		{
			// Access labels are dedented by the difference between the accessor indent and the
			// header indent.
			if (accessLabel.IsMatch(lines[i]) && indent.Length < accessorIndent.Length && lines[i].StartsWith(accessorIndent.Substring(0, accessorIndent.Length - indent.Length)))
			{
				lines[i] = lines[i].Substring(accessorIndent.Length - indent.Length);
			}
			if (!lines[i].StartsWith(accessorIndent) || accessLabel.IsMatch(lines[i]))
			{
				continue;
			}
			string text = indent + lines[i].Substring(accessorIndent.Length);
			if (StringUtil.GetIndent(lines[i]) == accessorIndent && !(lines[i].Trim() == "{" || lines[i].Trim() == "}"))
			{
				Match m = accessorName.Match(text);
				// `get(` becomes prefix + name + `(`; a static property also makes each accessor
				// static.
				text = text.Substring(0, m.Index) + AccessorPrefix(m.Groups[2].Value) + name + text.Substring(m.Index + m.Length - m.Groups[3].Length);
				if (isStatic && !StringUtil.StartsWithToken(text.TrimStart(), 0, Keywords.Static, true, true))
				{
					text = indent + Keywords.Static + " " + text.TrimStart();
				}
			}
			lines[i] = text;
		}
		lines[open] = "ignore";
		lines[close] = "ignore";
		line = "ignore";
	}

	private static string AccessorPrefix(string accessor)
	{
		return accessor == Keywords.Get ? NameMapper.GetterPrefix : NameMapper.SetterPrefix;
	}
}
