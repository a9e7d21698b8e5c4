/*
 * Formatting settings read through ApplicationRegistryKey, each with false passed as its fallback,
 * plus fixers applied to one output line at a time. Several fixers also reach into the list of
 * lines around the current index. FixBraces replaces a consumed line with the marker "ignore".
 * FixLambdaParameterTypes can advance the caller's index past lines it joins in.
 * CheckForParameterTypeChanges inserts a note line after the current one, which shifts later lines
 * down by one.
 */
using System;
using System.Collections.Generic;

namespace Options
{
	internal static class Formatting
	{
		public static bool BracesOnSameLine
		{
			get
			{
				return ApplicationRegistryKey.GetBool("braces_on_same_line", false);
			}
		}

		public static bool IndentWithTabs
		{
			get
			{
				return ApplicationRegistryKey.GetBool("indent_with_tabs", false);
			}
		}

		public static bool SpaceAfterCommentTag
		{
			get
			{
				return ApplicationRegistryKey.GetBool("space_after_comment_tag", false);
			}
		}

		public static bool NoteParameterTypeChanges
		{
			get
			{
				return ApplicationRegistryKey.GetBool("note_parameter_type_changes", false);
			}
		}

		public static void FixBraces(ref string line, List<string> lines, int index, bool isCommentLine)
		{
			if (isCommentLine || !BracesOnSameLine || index + 1 >= lines.Count)
			{
				return;
			}
			string trimmed = line.Trim();
			// Blank lines, lone braces, preprocessor lines and lines ending a statement or a label
			// keep the following brace where it is.
			if (trimmed.Length == 0 || trimmed == "{" || trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.EndsWith(";", StringComparison.Ordinal) || trimmed.EndsWith(":", StringComparison.Ordinal))
			{
				return;
			}
			// The brace is pulled up and its line becomes "ignore", a marker that
			// EnclosingTypeName and FixLambdaParameterTypes pass over; for example "void f()"
			// followed by "{" becomes "void f() {".
			if (lines[index + 1].TrimEnd('\r').Trim() == "{")
			{
				line = line.TrimEnd() + " {";
				lines[index + 1] = "ignore";
			}
		}

		public static void FixSpacing(ref string line)
		{
			line = line.TrimEnd();
			if (IndentWithTabs)
			{
				string indent = StringUtil.GetIndent(line);
				// Each run of four spaces becomes a tab and a shorter leftover stays, so an indent
				// of six spaces gives a tab and two spaces.
				string tabbed = indent.Replace("    ", "\t");
				line = tabbed + line.Substring(indent.Length);
			}
		}

		public static string FormatComment(string comment)
		{
			string result = comment.TrimEnd();
			if (!SpaceAfterCommentTag)
			{
				return result;
			}
			int tag = result.IndexOf("//", StringComparison.Ordinal);
			// Only lines that begin with the comment tag are changed; a comment trailing code is
			// left as it is.
			if (tag == -1 || result.Substring(0, tag).Trim().Length > 0)
			{
				return result;
			}
			int textStart = tag + 2;
			// Extra slashes are skipped, so "///x" becomes "/// x" and not "// /x".
			while (textStart < result.Length && result[textStart] == '/')
			{
				textStart++;
			}
			if (textStart < result.Length && !char.IsWhiteSpace(result[textStart]))
			{
				result = result.Insert(textStart, " ");
			}
			return result;
		}

		public static void CheckForParameterTypeChanges(string line, List<string> lines, int index)
		{
			string code = line.Trim();
			int open = code.IndexOf('(');
			int close = code.LastIndexOf(')');
			// Control statements, returns and assignments whose "=" comes before the parenthesis
			// are not treated as declarations.
			if (open < 1 || close < open || code.StartsWith("if", StringComparison.Ordinal) || code.StartsWith("while", StringComparison.Ordinal) || code.StartsWith("for", StringComparison.Ordinal) || code.StartsWith("switch", StringComparison.Ordinal) || code.StartsWith("return", StringComparison.Ordinal) || code.IndexOf('=') > -1 && code.IndexOf('=') < open)
			{
				return;
			}
			string before = code.Substring(0, open).Trim();
			if (before.IndexOf(' ') == -1 && before.IndexOf("::", StringComparison.Ordinal) == -1)
			{
				// A plain call, not a declaration.
				return;
			}
			foreach (string parameter in StringUtil.SplitTopLevel(code.Substring(open + 1, close - open - 1), ',', true))
			{
				string p = parameter.Trim();
				int amp = StringUtil.IndexOfCode(p, '&', 0);
				// A single "&" in a parameter without "const" marks a former ref or out parameter,
				// so "int& n" adds the note while "const T& v" and "T&& v" do not. At most one
				// note is added per line.
				if (amp > -1 && !(amp + 1 < p.Length && p[amp + 1] == '&') && StringUtil.IndexOfWord(p, "const", 0, true) == -1)
				{
					lines.Insert(index + 1, StringUtil.GetIndent(line) + Notes.Prefix + "a C# 'ref' or 'out' parameter of this function is now a C++ reference parameter");
					return;
				}
			}
		}

		public static void FixLambdaParameterTypes(ref string line, List<string> lines, ref int index, out bool skipLineFinalization)
		{
			skipLineFinalization = false;
			string trimmed = line.Trim();
			// A capture list alone on its line is joined onto the next line when that line opens
			// the parameters; skipLineFinalization tells the caller the current line now lives in
			// the next one.
			if (index + 1 < lines.Count && (trimmed == "[&]" || trimmed == "[=]" || trimmed == "[this]" || trimmed == "[]") && lines[index + 1].TrimStart().StartsWith("(", StringComparison.Ordinal))
			{
				lines[index + 1] = line.TrimEnd() + lines[index + 1].TrimStart();
				skipLineFinalization = true;
				return;
			}
			int search = 0;
			while (search < line.Length)
			{
				int capture = StringUtil.IndexOfCode(line, ']', search);
				if (capture == -1)
				{
					return;
				}
				search = capture + 1;
				int captureOpen = line.LastIndexOf('[', capture);
				int open = capture + 1;
				while (open < line.Length && line[open] == ' ')
				{
					open++;
				}
				// A "]" counts as a lambda only when its "[" exists, a "(" follows after any
				// spaces, and the "[" does not come after an identifier character, ")" or "]".
				if (captureOpen == -1 || open >= line.Length || line[open] != '(' || (captureOpen > 0 && (StringUtil.IsIdentifierChar(line[captureOpen - 1]) || line[captureOpen - 1] == ')' || line[captureOpen - 1] == ']')))
				{
					// Not a lambda introducer: an index expression or an array declarator.
					continue;
				}
				int close = Brackets.FindClose(line, open);
				// An unclosed parameter list pulls in the following lines and advances the
				// caller's index until the list closes, an "ignore" line is reached or the lines
				// run out.
				while (close == -1 && index + 1 < lines.Count && lines[index + 1] != "ignore")
				{
					index++;
					line = line.TrimEnd() + " " + lines[index].TrimEnd('\r').Trim();
					close = Brackets.FindClose(line, open);
				}
				if (close == -1)
				{
					return;
				}
				string[] parameters = StringUtil.SplitTopLevel(line.Substring(open + 1, close - open - 1), ',', true);
				for (int p = 0; p < parameters.Length; p++)
				{
					string parameter = parameters[p].Trim();
					// A parameter made only of identifier characters has no type, so "x" becomes
					// "auto x" while "int x" keeps its type and an empty entry stays empty.
					bool untyped = parameter.Length > 0;
					foreach (char c in parameter)
					{
						untyped &= StringUtil.IsIdentifierChar(c);
					}
					parameters[p] = untyped ? "auto " + parameter : parameter;
				}
				// The rewritten list only changes text after the "]", so the search position
				// already set stays valid for the next lambda.
				line = TextUtil.ReplaceAt(line, open + 1, close - open - 1, string.Join(", ", parameters));
			}
		}
	}
}
