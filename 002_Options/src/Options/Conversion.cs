using System;
using System.Collections.Generic;

namespace Options
{
	/// <summary>
	/// Conversion choices of the final pass, stored under ApplicationRegistryKey.
	/// </summary>
	internal static class Conversion
	{
		/// <summary>
		/// On by default: a C# constructor never converts implicitly, so a one-parameter C++
		/// constructor is declared explicit.
		/// </summary>
		public static bool ExplicitConstructors
		{
			get
			{
				return ApplicationRegistryKey.GetBool("explicit_constructors", true);
			}
			set
			{
				ApplicationRegistryKey.SetBool("explicit_constructors", value);
			}
		}

		/// <summary>
		/// Text put at the top of every converted header (empty by default).
		/// </summary>
		public static string OuterCLIOpenCode
		{
			get
			{
				return ApplicationRegistryKey.GetString("outer_open_code", "");
			}
			set
			{
				ApplicationRegistryKey.SetString("outer_open_code", value);
			}
		}

		/// <summary>
		/// Text put at the top of every converted source file (empty by default).
		/// </summary>
		public static string OuterCLIOpenCodeSourceSupplement
		{
			get
			{
				return ApplicationRegistryKey.GetString("outer_open_code_source", "");
			}
			set
			{
				ApplicationRegistryKey.SetString("outer_open_code_source", value);
			}
		}

		/// <summary>
		/// Text put before the dedicated-file tag of a module snippet that exports no class (empty
		/// by default).
		/// </summary>
		public static string CLIMainSupplement
		{
			get
			{
				return ApplicationRegistryKey.GetString("main_supplement", "");
			}
			set
			{
				ApplicationRegistryKey.SetString("main_supplement", value);
			}
		}

		/// <summary>
		/// With ExplicitConstructors, a constructor declaration with exactly one parameter inside
		/// its class gets "explicit". The class is the nearest enclosing "class"/"struct" header
		/// above the line.
		/// </summary>
		public static void FixConstructors(ref string line, List<string> lines, int index)
		{
			if (!ExplicitConstructors)
			{
				return;
			}
			string code = line.Trim();
			int open = code.IndexOf('(');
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
			if (parameters.Length != 1 || parameters[0].Trim() == "void")
			{
				return;
			}
			if (EnclosingTypeName(lines, index, StringUtil.GetIndent(line).Length) == name)
			{
				line = StringUtil.GetIndent(line) + "explicit " + line.TrimStart();
			}
		}

		private static string EnclosingTypeName(List<string> lines, int index, int indent)
		{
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
						while (end < rest.Length && StringUtil.IsIdentifierChar(rest[end]))
						{
							end++;
						}
						return rest.Substring(0, end);
					}
				}
				if (trimmed != "{" && !trimmed.EndsWith(":", StringComparison.Ordinal))
				{
					return "";
				}
			}
			return "";
		}
	}
}
