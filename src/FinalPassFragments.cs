/*
 * Rewrites leftover C# fragments in place, one line at a time. It makes `using` aliases and
 * `emplace_back` calls when the output options prefer them, and removes `event` with a note. It
 * turns delegate type declarations into `std::function` aliases and anonymous delegates into `[&]`
 * lambdas. It also converts remaining `=>` lambdas, copying their parameter text unchanged.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class FinalPassFragments
{
	private static readonly Regex typedefLine = new Regex("^(\\s*)typedef\\s+(.+?)\\s+([A-Za-z_][A-Za-z0-9_]*)\\s*;(.*)$");
	private static readonly Regex delegateDeclaration = new Regex("^(\\s*)delegate\\s+(.+?)\\s+([A-Za-z_][A-Za-z0-9_]*)\\s*\\((.*)\\)\\s*;\\s*$");

	public static void FixFragmentsByPreference(ref string line, List<string> lines, int index)
	{
		// Only typedefs without `(` are rewritten, so function-pointer typedefs stay. For example
		// `typedef std::vector<int> Ints; // x` becomes `using Ints = std::vector<int>; // x`.
		if (Options.Output.PreferUsingAliases && StringUtil.StartsWithToken(line, 0, "typedef", true, true) && line.IndexOf('(') == -1)
		{
			Match m = typedefLine.Match(line);
			if (m.Success)
			{
				line = m.Groups[1].Value + "using " + m.Groups[3].Value + " = " + m.Groups[2].Value + ";" + m.Groups[4].Value;
			}
		}
		if (Options.Output.PreferEmplaceBack)
		{
			line = StringHelper.ReplaceCode(line, ".push_back(", ".emplace_back(", true, true);
			line = StringHelper.ReplaceCode(line, "->push_back(", "->emplace_back(", true, true);
		}
	}

	public static void FixEventFragments(ref string line, List<string> lines, int index)
	{
		int at = StringUtil.IndexOfWord(line, "event", 0, true);
		// `event` is kept when it comes after a `(` or `=`, or when it is followed by `(`, `;` or
		// `=`, since there it is used as a name; 5 is the length of "event".
		if (at == -1 || StringUtil.IndexOfCode(line.Substring(0, at), '(', 0) > -1 || StringUtil.IndexOfCode(line.Substring(0, at), '=', 0) > -1 || "(;=".IndexOf(StringUtil.CharAfter(line, at + 5)) > -1)
		{
			return;
		}
		int end = at + 5;
		while (end < line.Length && line[end] == ' ')
		{
			end++;
		}
		line = line.Remove(at, end - at);
		Notes.Add(NoteKind.EventCannotBeConvertedToCPlus);
	}

	public static void FixDelegateFragments(ref string line, List<string> lines, int index)
	{
		int at = StringUtil.IndexOfWord(line, "delegate", 0, true);
		if (at == -1)
		{
			return;
		}
		Match m = delegateDeclaration.Match(line);
		if (m.Success)
		{
			// `delegate void Handler(int x);` becomes `using Handler = std::function<void(int
			// x)>;`.
			line = m.Groups[1].Value + "using " + m.Groups[3].Value + " = std::function<" + m.Groups[2].Value + "(" + m.Groups[4].Value + ")>;";
			return;
		}
		while (at > -1)
		{
			// 8 is the length of "delegate"; after skips the spaces so the lambda head attaches
			// directly to `(` or `{`.
			char next = StringUtil.CharAfter(line, at + 8);
			int after = at + 8;
			while (after < line.Length && line[after] == ' ')
			{
				after++;
			}
			if (next == '(')
			{
				line = line.Substring(0, at) + "[&]" + line.Substring(after);
			}
			else if (next == '{' || next == '\0')
			{
				line = line.Substring(0, at) + "[&]()" + (next == '{' ? " " : "") + line.Substring(after);
			}
			else
			{
				return;
			}
			// The keyword was replaced at `at`, so the next search starts there. A `delegate`
			// followed by anything else ends the loop.
			at = StringUtil.IndexOfWord(line, "delegate", at, true);
		}
	}

	/// <summary>
	/// Every lambda gets a `[&amp;]` capture and its parameters unchanged, so `x =&gt; x * 2`
	/// becomes `[&amp;](x) { return x * 2; }`. The method stops at the first arrow with no
	/// parenthesised list or identifier to its left.
	/// </summary>
	public static void FixLambdaExpressions(ref string line, List<string> lines, int index)
	{
		int arrow;
		int search = 0;
		while ((arrow = StringUtil.IndexOfCode(line, "=>", search, true)) > -1)
		{
			int paramEnd = arrow;
			while (paramEnd > 0 && line[paramEnd - 1] == ' ')
			{
				paramEnd--;
			}
			int paramStart;
			string parameters;
			if (paramEnd > 0 && line[paramEnd - 1] == ')')
			{
				paramStart = Brackets.FindOpen(line, paramEnd - 1);
				if (paramStart == -1)
				{
					return;
				}
				parameters = line.Substring(paramStart + 1, paramEnd - paramStart - 2).Trim();
			}
			else
			{
				paramStart = paramEnd;
				while (paramStart > 0 && StringUtil.IsIdentifierChar(line[paramStart - 1]))
				{
					paramStart--;
				}
				if (paramStart == paramEnd)
				{
					return;
				}
				parameters = line.Substring(paramStart, paramEnd - paramStart);
			}
			int bodyStart = arrow + 2;
			while (bodyStart < line.Length && line[bodyStart] == ' ')
			{
				bodyStart++;
			}
			string head = "[&](" + parameters + ")";
			if (bodyStart >= line.Length || line[bodyStart] == '{')
			{
				// A block body keeps its braces (on this line or the next one).
				line = line.Substring(0, paramStart) + head + (bodyStart < line.Length ? " " + line.Substring(bodyStart) : "");
				search = paramStart + head.Length;
				continue;
			}
			int bodyEnd = ExpressionConverter.FindExpressionEnd(line, bodyStart);
			string body = line.Substring(bodyStart, bodyEnd - bodyStart).TrimEnd();
			string lambda = head + " { return " + body + "; }";
			line = line.Substring(0, paramStart) + lambda + line.Substring(bodyStart + body.Length);
			search = paramStart + lambda.Length;
		}
	}
}
