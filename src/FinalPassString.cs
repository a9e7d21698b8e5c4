/*
 * Rewrites a comparison of a find-style call's result against -1 or 0 into "==" or "!=" against
 * npos of the configured C++ string type. Each call spelling is searched in turn, and after each
 * call the search resumes past its closing parenthesis, so several calls on one line are all
 * handled.
 */
using System.Text.RegularExpressions;

internal static class FinalPassString
{
	/// <summary>
	/// The lookahead keeps longer numbers such as "-10" or "0.5" from counting as -1 or 0.
	/// </summary>
	private static readonly Regex endTest = new Regex("^\\s*(==|!=|>=|<=|>|<)\\s*(-1|0)(?![0-9A-Za-z_.])");

	public static void FixIsEndEquality(ref string line)
	{
		if (line.IndexOf("find") == -1)
		{
			return;
		}
		foreach (string call in new[] { ".find(", ".rfind(", ".find_first_of(", ".find_last_of(", "->find(", "->rfind(" })
		{
			int search = 0;
			int index;
			while ((index = StringUtil.IndexOfCode(line, call, search, true)) > -1)
			{
				int open = index + call.Length - 1;
				int close = Brackets.FindClose(line, open);
				if (close == -1)
				{
					break;
				}
				search = close + 1;
				Match m = endTest.Match(line.Substring(close + 1));
				if (!m.Success)
				{
					continue;
				}
				string op = m.Groups[1].Value;
				string value = m.Groups[2].Value;
				string test;
				// Only the "not found" and "found" forms are mapped: "== -1", "< 0" and "<= -1"
				// become "== npos", and "!= -1", "> -1" and ">= 0" become "!= npos". For example,
				// "s.find(x) >= 0" turns into "s.find(x) != std::wstring::npos", while "== 0" is
				// left alone.
				if ((op == "==" && value == "-1") || (op == "<" && value == "0") || (op == "<=" && value == "-1"))
				{
					test = "==";
				}
				else if ((op == "!=" && value == "-1") || (op == ">" && value == "-1") || (op == ">=" && value == "0"))
				{
					test = "!=";
				}
				else
				{
					continue;
				}
				line = TextUtil.ReplaceAt(line, close + 1, m.Length, " " + test + " " + StringTypeName() + "::npos");
			}
		}
	}

	private static string StringTypeName()
	{
		switch (Options.Cpp.StringType)
		{
			case StringKind.StdU16String:
				return "std::u16string";
			case StringKind.StdU32String:
				return "std::u32string";
			default:
				return "std::wstring";
		}
	}
}
