/*
 * Reads conversion settings through ApplicationRegistryKey and, when explicit constructors are on,
 * prefixes one-parameter constructor declarations with "explicit". FixConstructors changes the
 * line in place through ref. It first screens the line's shape and parameter count. It then asks
 * EnclosingTypeName, which walks upward through the lines to the nearest less-indented class or
 * struct header, whether the name matches that type.
 */
using System;
using System.Collections.Generic;

namespace Options
{
	internal static class Conversion
	{
		public static bool ExplicitConstructors
		{
			get
			{
				return ApplicationRegistryKey.GetBool("explicit_constructors", true);
			}
		}

		public static string OuterCLIOpenCode
		{
			get
			{
				return ApplicationRegistryKey.GetString("outer_open_code", "");
			}
		}

		public static string OuterCLIOpenCodeSourceSupplement
		{
			get
			{
				return ApplicationRegistryKey.GetString("outer_open_code_source", "");
			}
		}

		public static string CLIMainSupplement
		{
			get
			{
				return ApplicationRegistryKey.GetString("main_supplement", "");
			}
		}

		public static void FixConstructors(ref string line, List<string> lines, int index)
		{
			if (!ExplicitConstructors)
			{
				return;
			}
			string code = line.Trim();
			int open = code.IndexOf('(');
			// Skips lines with no name before "(", lines already explicit, destructors, and lines
			// not ending in ")" or ");"; for example "Foo(int x) {" ends in "{" and is left alone.
			if (open < 1 || code.StartsWith("explicit ", StringComparison.Ordinal) || code.StartsWith("~", StringComparison.Ordinal) || !(code.EndsWith(");", StringComparison.Ordinal) || code.EndsWith(")", StringComparison.Ordinal)))
			{
				return;
			}
			string name = code.Substring(0, open).Trim();
			if (!Identifiers.IsSimpleName(name))
			{
				return;
			}
			int close = Brackets.FindClose(code, open);
			if (close == -1)
			{
				return;
			}
			string[] parameters = StringUtil.SplitTopLevel(code.Substring(open + 1, close - open - 1), ',', true);
			// Only single-parameter constructors become explicit, so "Foo(void)" and "Foo(int a,
			// int b)" keep their form.
			if (parameters.Length != 1 || parameters[0].Trim() == "void")
			{
				return;
			}
			// The constructor's own indent is the bound, so only headers indented less than it can
			// enclose it.
			if (EnclosingTypeName(lines, index, StringUtil.GetIndent(line).Length) == name)
			{
				line = StringUtil.GetIndent(line) + "explicit " + line.TrimStart();
			}
		}

		private static string EnclosingTypeName(List<string> lines, int index, int indent)
		{
			// Walks upward, passing over blank lines, lines marked "ignore" and lines indented as
			// deep or deeper.
			for (int i = index - 1; i >= 0; i--)
			{
				string candidate = lines[i].TrimEnd('\r');
				string trimmed = candidate.Trim();
				if (trimmed.Length == 0 || trimmed == "ignore" || StringUtil.GetIndent(candidate).Length >= indent)
				{
					continue;
				}
				foreach (string keyword in new[] { "class ", "struct " })
				{
					int at = StringUtil.IndexOfWord(trimmed, keyword, 0, true);
					if (at > -1)
					{
						string rest = trimmed.Substring(at + keyword.Length).TrimStart();
						int end = 0;
						// Takes the identifier right after the keyword, so "class Foo : Base"
						// yields "Foo".
						while (end < rest.Length && StringUtil.IsIdentifierChar(rest[end]))
						{
							end++;
						}
						return rest.Substring(0, end);
					}
				}
				// A shallower line that is neither a lone brace nor a label such as "public:" ends
				// the search with "", so no match is made.
				if (trimmed != "{" && !trimmed.EndsWith(":", StringComparison.Ordinal))
				{
					return "";
				}
			}
			return "";
		}
	}
}
