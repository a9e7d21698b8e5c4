/*
 * Late line-by-line rewrites that make converted text valid C++. They cover the default and new
 * forms, keywords, Void and Boolean names, read-only collection types, suffixes on string literals
 * that are added, explicit operator() calls, and the file's include guard. Each Fix method takes
 * the line by ref and changes only the patterns it recognises. FixKeywords maps the main pass's
 * temporary core-type names to C++ types, and RevertTempFlagReplacements maps the same names to C#
 * names from the same table. LiteralPrefix chooses L, u or U from the configured string type for
 * every literal written here.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class PreFinalPass
{
	public const string DedicatedFileTag = "C++ TODO: this snippet exports no class: compile it as a module of its own";

	private const string CoreTempPrefix = "DorbevoCoreTemp";

	// The main pass's temporary names for C# core types: the C++ type and the C# name.
	private static readonly Dictionary<string, string[]> coreTempTypes = new Dictionary<string, string[]>
	{
		{ "DorbevoCoreTempLong", new[] { "long long", "long" } },
		{ "DorbevoCoreTempUnsignedLong", new[] { "unsigned long long", "ulong" } },
		{ "DorbevoCoreTempUnsignedInt", new[] { "unsigned int", "uint" } },
		{ "DorbevoCoreTempUnsignedShort", new[] { "unsigned short", "ushort" } }
	};

	/// <summary>
	/// Replaced as words, including the '&lt;', so "IReadOnlyList&lt;int&gt;" becomes "const
	/// std::vector&lt;int&gt;".
	/// </summary>
	private static readonly string[][] readonlyAliases =
	{
		new[] { "IReadOnlyList<", "const std::vector<" },
		new[] { "IReadOnlyCollection<", "const std::vector<" },
		new[] { "ReadOnlyCollection<", "const std::vector<" },
		new[] { "IReadOnlyDictionary<", "const std::unordered_map<" },
		new[] { "ReadOnlyDictionary<", "const std::unordered_map<" },
		new[] { "IReadOnlySet<", "const std::unordered_set<" }
	};

	// A comment ending in a backslash would splice the next line into it in C++.
	public static void FixCommentedLine(ref string line, List<string> lines, int index, ref string comment)
	{
		string trimmed = comment.TrimEnd();
		if (trimmed.EndsWith("\\", StringComparison.Ordinal))
		{
			// For example, "see C:\" becomes "see C:\.", so the backslash is no longer last.
			comment = trimmed + ".";
		}
	}

	public static bool IsTemplateTag(string line)
	{
		// Both sides are compared without leading whitespace, and ordinally.
		return line.TrimStart().StartsWith(Notes.Prefix.Trim(), StringComparison.Ordinal);
	}

	public static void FixDefaultKeyword(ref string line)
	{
		// default(T) becomes T{}. A bare default becomes {} only when it is followed by ';', ','
		// or ')' and stands as a whole value: after '(' or ',', after "return", or after an '='
		// whose preceding character is not ')'. So "return default;" gives "return {};" and
		// "f(default(int))" gives "f(int{})".
		int at = StringUtil.IndexOfWord(line, Keywords.Default, 0, true);
		while (at > -1)
		{
			int end = at + Keywords.Default.Length;
			char next = StringUtil.CharAfter(line, end);
			char previous = StringUtil.CharBefore(line, at - 1);
			if (next == '(')
			{
				int open = line.IndexOf('(', end);
				int close = Brackets.FindClose(line, open);
				if (close == -1)
				{
					// An unbalanced '(' leaves the rest of the line unchanged.
					return;
				}
				string type = line.Substring(open + 1, close - open - 1).Trim();
				line = TextUtil.ReplaceAt(line, at, close + 1 - at, type + "{}");
			}
			else if ((next == ';' || next == ',' || next == ')') && (previous == '(' || previous == ',' || previous == '=' && StringUtil.CharBefore(line, line.LastIndexOf('=', at) - 1) != ')' || StringUtil.EndsWithToken(line, at - 1, Keywords.Return, true, true)))
			{
				line = TextUtil.ReplaceAt(line, at, Keywords.Default.Length, "{}");
			}
			at = StringUtil.IndexOfWord(line, Keywords.Default, at + 1, true);
		}
	}

	public static void FixVoidFragments(ref string line)
	{
		// This quick substring test avoids the word scans. "System::Void" is replaced first so its
		// qualifier goes as well.
		if (line.IndexOf("Void") > -1)
		{
			line = StringUtil.ReplaceWord(line, "System::Void", Keywords.Void, true, true);
			line = StringUtil.ReplaceWord(line, "Void", Keywords.Void, true, true);
		}
	}

	public static void FixBooleanValueFragments(ref string line)
	{
		// "String" is also let through because a line may already read "bool::TrueString". Boolean
		// is turned into bool before the TrueString and FalseString lookups, so
		// "Boolean::TrueString" ends as L"True".
		if (line.IndexOf("Boolean") == -1 && line.IndexOf("String") == -1)
		{
			return;
		}
		line = StringUtil.ReplaceWord(line, "System::Boolean", "bool", true, true);
		line = StringUtil.ReplaceWord(line, "Boolean", "bool", true, true);
		line = StringUtil.ReplaceWord(line, "bool::TrueString", LiteralPrefix() + "\"True\"", true, true);
		line = StringUtil.ReplaceWord(line, "bool::FalseString", LiteralPrefix() + "\"False\"", true, true);
	}

	public static void FixReadonlyAliases(ref string line, List<string> lines, int index)
	{
		if (line.IndexOf("ReadOnly") == -1)
		{
			return;
		}
		foreach (string[] alias in readonlyAliases)
		{
			line = StringUtil.ReplaceWord(line, alias[0], alias[1], true, true);
		}
	}

	public static void FixInitializers(ref string line)
	{
		// Two rewrites. First, "new int[] { 1, 2 }" loses everything before the brace when the
		// type part is empty, a simple name, or free of spaces and '('. Second, "x = new();"
		// becomes "x = {};". A rank such as "[,]" is left alone.
		int at = StringUtil.IndexOfWord(line, Keywords.New, 0, true);
		while (at > -1)
		{
			int square = line.IndexOf('[', at);
			int brace = line.IndexOf('{', at);
			if (square > -1 && brace > square && line.Substring(square, brace - square).Replace(" ", "") == "[]")
			{
				string between = line.Substring(at + Keywords.New.Length, square - at - Keywords.New.Length).Trim();
				if (between.Length == 0 || Identifiers.IsSimpleName(between) || between.IndexOf(' ') == -1 && between.IndexOf('(') == -1)
				{
					line = line.Remove(at, brace - at);
				}
			}
			else if (StringUtil.StartsWithToken(line, at + Keywords.New.Length, "()", false, true) && StringUtil.CharAfter(line, at + Keywords.New.Length + 2) == ';' && StringUtil.CharBefore(line, at - 1) == '=')
			{
				line = TextUtil.ReplaceAt(line, at, Keywords.New.Length + 2, "{}");
			}
			at = StringUtil.IndexOfWord(line, Keywords.New, at + 1, true);
		}
	}

	public static void FixKeywords(ref string line)
	{
		// C++ has no finally clause: its block stays as a plain block after the catch blocks.
		if (line.Trim() == "finally")
		{
			string message = Notes.Message(NoteKind.FinallyClause);
			Notes.Recorded.Add(message);
			line = StringUtil.GetIndent(line) + Notes.Prefix + message;
			return;
		}
		// null becomes nullptr, "this." becomes "this->", "checked(x)" and "unchecked(x)" become
		// "(x)", and nameof gives a literal of the last name segment. For example,
		// nameof(Foo::Bar) becomes L"Bar".
		line = StringUtil.ReplaceWord(line, "null", Keywords.Nullptr, true, true);
		line = StringHelper.ReplaceCode(line, Keywords.This + ".", Keywords.This + "->", true, true);
		foreach (string keyword in new[] { "checked", "unchecked" })
		{
			int at;
			while ((at = StringUtil.IndexOfWord(line, keyword, 0, true)) > -1 && StringUtil.CharAfter(line, at + keyword.Length) == '(')
			{
				line = line.Remove(at, keyword.Length);
			}
		}
		int name;
		// 6 is the length of "nameof".
		while ((name = StringUtil.IndexOfWord(line, "nameof", 0, true)) > -1 && StringUtil.CharAfter(line, name + 6) == '(')
		{
			int open = line.IndexOf('(', name);
			int close = Brackets.FindClose(line, open);
			if (close == -1)
			{
				break;
			}
			string inner = line.Substring(open + 1, close - open - 1).Trim();
			int cut = Math.Max(Math.Max(inner.LastIndexOf('.'), inner.LastIndexOf(':')), inner.LastIndexOf('>'));
			line = TextUtil.ReplaceAt(line, name, close + 1 - name, LiteralPrefix() + "\"" + inner.Substring(cut + 1) + "\"");
		}
		// Column 0 holds the C++ types.
		line = ReplaceCoreTemps(line, 0);
	}

	public static void RevertTempFlagReplacements(ref string line)
	{
		// Column 1 holds the C# names, so the same temporary names can be turned back.
		line = ReplaceCoreTemps(line, 1);
	}

	// A name not in the table is the type's name after the prefix, in lower case.
	private static string ReplaceCoreTemps(string line, int column)
	{
		foreach (var pair in coreTempTypes)
		{
			line = line.Replace(pair.Key, pair.Value[column]);
		}
		int at;
		// Each pass removes one prefix, so the loop ends. For example, the prefix followed by
		// "Byte[]" becomes "byte[]".
		while ((at = line.IndexOf(CoreTempPrefix, StringComparison.Ordinal)) > -1)
		{
			int end = at + CoreTempPrefix.Length;
			while (end < line.Length && StringUtil.IsIdentifierChar(line[end]))
			{
				end++;
			}
			line = line.Substring(0, at) + line.Substring(at + CoreTempPrefix.Length, end - at - CoreTempPrefix.Length).ToLowerInvariant() + line.Substring(end);
		}
		return line;
	}

	// Two C++ string literals cannot be added: a literal left of '+' gets the suffix "s".
	public static void FixStringLiterals(ref string line, ref bool hasStringLiteralOperator)
	{
		// Only lines with both a quote and a '+' can need the suffix.
		if (line.IndexOf('"') == -1 || line.IndexOf('+') == -1)
		{
			return;
		}
		var result = new StringBuilder(line);
		// inserted counts the characters added so far. Indices come from the unchanged line while
		// inserts go into result, so each insert is shifted by this count.
		int inserted = 0;
		int i = 0;
		while (i < line.Length)
		{
			char c = line[i];
			if (c == '/' && i + 1 < line.Length && line[i + 1] == '/')
			{
				// The scan stops at "//", and character literals are skipped whole, so quotes
				// inside them are ignored.
				break;
			}
			if (c == '\'')
			{
				i = SkipQuoted(line, i, '\'') + 1;
				continue;
			}
			if (c != '"')
			{
				i++;
				continue;
			}
			bool raw = i > 0 && line[i - 1] == 'R';
			int prefixEnd = raw ? i - 1 : i;
			// Only literals prefixed with L, u or U get the suffix, and the prefix must not end a
			// longer identifier. For example, L"a" + x becomes L"a"s + x.
			bool suffixable = prefixEnd > 0 && (line[prefixEnd - 1] == 'L' || line[prefixEnd - 1] == 'u' || line[prefixEnd - 1] == 'U') && (prefixEnd < 2 || !StringUtil.IsIdentifierChar(line[prefixEnd - 2]));
			int end;
			if (raw)
			{
				int open = line.IndexOf('(', i);
				string delimiter = open == -1 ? "" : line.Substring(i + 1, open - i - 1);
				// A raw literal R"d(...)d" ends at the quote after ")d". Without a '(' or a
				// closing delimiter, it runs to the end of the line.
				end = open == -1 ? -1 : line.IndexOf(")" + delimiter + "\"", open, StringComparison.Ordinal);
				end = end == -1 ? line.Length - 1 : end + delimiter.Length + 1;
			}
			else
			{
				end = SkipQuoted(line, i, '"');
			}
			int after = end + 1;
			if (suffixable && after < line.Length && !StringUtil.IsIdentifierChar(line[after]))
			{
				int op = after;
				while (op < line.Length && line[op] == ' ')
				{
					op++;
				}
				// The suffix goes in only before a single '+', not before "++" or "+=". The flag
				// is only ever set to true here, never cleared.
				if (op < line.Length && line[op] == '+' && (op + 1 >= line.Length || line[op + 1] != '+' && line[op + 1] != '='))
				{
					result.Insert(after + inserted, 's');
					inserted++;
					hasStringLiteralOperator = true;
				}
			}
			i = after;
		}
		line = result.ToString();
	}

	private static int SkipQuoted(string line, int start, char quote)
	{
		// Returns the index of the closing quote, skipping escaped characters. An unterminated
		// literal gives the last index.
		for (int j = start + 1; j < line.Length; j++)
		{
			if (line[j] == '\\')
			{
				j++;
			}
			else if (line[j] == quote)
			{
				return j;
			}
		}
		return line.Length - 1;
	}

	public static void RemoveFunctionCallOperator(ref string line)
	{
		int at;
		// "f.operator()(x)" becomes "f(x)", and "p->operator()(x)" becomes "(*p)(x)". Any other
		// form, or a match at index 0, ends the loop.
		while ((at = StringUtil.IndexOfCode(line, "operator()(", 0, true)) > 0)
		{
			if (line[at - 1] == '.')
			{
				line = line.Remove(at - 1, "operator()".Length + 1);
			}
			else if (at > 1 && line[at - 1] == '>' && line[at - 2] == '-')
			{
				string target = ExprUtil.OperandBefore(line, at - 2, OperandOptions.None).Trim();
				int targetStart = TextUtil.LastIndexOfBefore(line, target, at - 1);
				if (target.Length == 0 || targetStart == -1)
				{
					return;
				}
				line = TextUtil.ReplaceAt(line, targetStart, at + "operator()".Length - targetStart, "(*" + target + ")");
			}
			else
			{
				return;
			}
		}
	}

	public static string AddPreAndPostFormatting(string text, string originalPath)
	{
		// For example, "my-file.cs" gives the guard "MY_FILE_H". Trailing line breaks are trimmed
		// and CRLF is used throughout.
		string guard = PathHelper.FormatFullFilePath(originalPath).ToUpperInvariant() + "_H";
		return "#ifndef " + guard + "\r\n#define " + guard + "\r\n\r\n" + text.TrimEnd('\r', '\n') + "\r\n\r\n#endif\r\n";
	}

	private static string LiteralPrefix()
	{
		switch (Options.Cpp.StringType)
		{
			case StringKind.StdU16String:
				return "u";
			case StringKind.StdU32String:
				return "U";
			default:
				// Any other string type uses the wide L prefix.
				return "L";
		}
	}
}
