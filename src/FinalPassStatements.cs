using System;
using System.Collections.Generic;
using System.Text;

internal static class FinalPassStatements
{
	/// <summary>
	/// Returns true after inserting an `inline` copy of a class-scope static field initialization
	/// below the line; the caller decides what happens to the original. The line must start with
	/// `static` or `const static` and have an `=` that is not `==` and has no `(` before it. It
	/// must also not already contain `constexpr` or `inline`.
	/// </summary>
	public static bool FixConstAndReadOnlyVariables(string line, List<string> lines, ref int index, string comment)
	{
		string code = line.Trim();
		if (!StringUtil.StartsWithToken(code, 0, Keywords.Static, false, true) && !StringUtil.StartsWithToken(code, 0, Keywords.Const + " " + Keywords.Static, false, true))
		{
			return false;
		}
		int equals = StringUtil.IndexOfCode(code, '=', 0);
		int paren = StringUtil.IndexOfCode(code, '(', 0);
		if (equals == -1 || (paren > -1 && paren < equals) || equals + 1 < code.Length && code[equals + 1] == '=' || StringUtil.IndexOfWord(code, "constexpr", 0, true) > -1 || StringUtil.IndexOfWord(code, "inline", 0, true) > -1 || !IsClassScope(lines, index, StringUtil.GetIndent(line).Length))
		{
			return false;
		}
		lines.Insert(index + 1, StringUtil.GetIndent(line) + "inline " + code + (comment.Length > 0 ? " " + Comments.LineCommentPrefix + comment : ""));
		return true;
	}

	/// <summary>
	/// Walks upward past blank, "ignore", comment and directive lines, past lines at the same or
	/// deeper indent, and past access labels. The first other line decides: if it is a lone `{`,
	/// the line above it is checked instead. That line must contain `class`, `struct` or `union`,
	/// so both brace styles work.
	/// </summary>
	private static bool IsClassScope(List<string> lines, int index, int indent)
	{
		bool sawBrace = false;
		for (int i = index - 1; i >= 0; i--)
		{
			string candidate = lines[i].TrimEnd('\r');
			string trimmed = candidate.Trim();
			if (trimmed.Length == 0 || trimmed == "ignore" || trimmed.StartsWith(Comments.LineCommentPrefix, StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal))
			{
				continue;
			}
			if (!sawBrace && (StringUtil.GetIndent(candidate).Length >= indent || trimmed.EndsWith(":", StringComparison.Ordinal) && !trimmed.EndsWith("::", StringComparison.Ordinal)))
			{
				continue;
			}
			if (trimmed == "{")
			{
				sawBrace = true;
				continue;
			}
			return StringUtil.IndexOfWord(trimmed, "class", 0, true) > -1 || StringUtil.IndexOfWord(trimmed, "struct", 0, true) > -1 || StringUtil.IndexOfWord(trimmed, "union", 0, true) > -1;
		}
		return false;
	}

	/// <summary>
	/// `ref readonly` becomes `const`. If `const` is already next to `readonly`, `readonly` is
	/// removed; otherwise it is renamed to `const`. The search restarts from 0 each time because
	/// the line changed.
	/// </summary>
	public static void FixReadonlyDeclarations(ref string line)
	{
		int index = StringUtil.IndexOfWord(line, "readonly", 0, true);
		while (index > -1)
		{
			int end = index + "readonly".Length;
			bool hasConst = StringUtil.StartsWithToken(line, end, Keywords.Const, true, true) || StringUtil.EndsWithToken(line, index - 1, Keywords.Const, true, true);
			int refIndex = StringUtil.EndsWithToken(line, index - 1, "ref", true, true) ? line.LastIndexOf("ref", index, StringComparison.Ordinal) : -1;
			if (refIndex > -1)
			{
				line = line.Substring(0, refIndex) + Keywords.Const + line.Substring(end);
			}
			else if (hasConst)
			{
				int removeEnd = end < line.Length && line[end] == ' ' ? end + 1 : end;
				line = line.Remove(index, removeEnd - index);
			}
			else
			{
				line = TextUtil.ReplaceAt(line, index, "readonly".Length, Keywords.Const);
			}
			index = StringUtil.IndexOfWord(line, "readonly", 0, true);
		}
	}

	/// <summary>
	/// Only number tokens are changed: a token that starts with a digit not preceded by an
	/// identifier character or `.`. Called with `_` and `'`, `1_000_000` becomes `1'000'000`, while
	/// `x_1_2` is not touched.
	/// </summary>
	public static void FixDigitSeparators(ref string line, char separator, char replacement)
	{
		if (line.IndexOf(separator) == -1)
		{
			return;
		}
		bool[] mask = StringUtil.CodeMask(line);
		var result = new StringBuilder(line);
		int i = 0;
		while (i < line.Length)
		{
			if (mask[i] && char.IsDigit(line[i]) && (i == 0 || !StringUtil.IsIdentifierChar(line[i - 1]) && line[i - 1] != '.'))
			{
				int j = i;
				while (j < line.Length && mask[j] && (StringUtil.IsIdentifierChar(line[j]) || line[j] == '.'))
				{
					// A separator at the token's start, or one not followed by a letter, a digit
					// or another separator, is left unchanged.
					if (line[j] == separator && j > i && j + 1 < line.Length && (char.IsLetterOrDigit(line[j + 1]) || line[j + 1] == separator))
					{
						result[j] = replacement;
					}
					j++;
				}
				i = j;
				continue;
			}
			i++;
		}
		line = result.ToString();
	}
}
