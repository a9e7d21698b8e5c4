using System;
using System.Collections.Generic;
using System.Text;

internal static class FinalPass
{
	public static string Execute(string input, bool isSourceFile, string originalPath, bool inlineExecute = false)
	{
		var startTicks = Environment.TickCount;

		var output = new StringBuilder();

		string classConstraint = "";
		bool enumSwitch = false;

		// The list is mutable because a later line can be overwritten with "ignore" so that the
		// loop skips it.
		var lines = new List<string>(StringUtil.SplitLines(input));
		int count = 0;
		bool inAccessSection = false;
		bool debug = Profiler.Enabled;
		bool hasStringLiteralOperator = false;
		// Starts at -1 because the index is advanced at the top of the loop, which lets every
		// `continue` move to the next line.
		int i = -1;
		while (i < lines.Count - 1)
		{
			if (App.Canceled)
			{
				// Cancellation discards all converted text rather than returning a partial result.
				return "";
			}

			i = i + 1;
			// The helper receives this copy by ref, so any change it makes to the index does not
			// move the loop; only `FixLambdaParameterTypes` advances `i` itself.
			int tempLoopVar_i = i;
			var fullLine = lines[i].TrimEnd('\r');
			if (fullLine == "ignore")
			{
				continue;
			}
			if (debug)
			{
				Profiler.Trace(fullLine, "FinalPass.Execute", originalPath, false);
			}

			Notes.BeginLine();
			bool finalizeNewLine = false, braceOnOwnLine = false;
			string comment = "";

			try
			{
				bool trimIgnoredEndLineComment = false;
				bool skip = false;
				if (fullLine.Trim().Length > 0)
				{
					if (fullLine.Trim().Length > 1)
					{

						FinalPassString.FixIsEndEquality(ref fullLine);

						// `enumSwitch` set by the previous line makes this line join that line's
						// output without a line break; it is tested before
						// `FixRegionAndPragmaStatements` recomputes it.
						if (enumSwitch)
						{
							finalizeNewLine = true;
							enumSwitch = false;
						}

						FinalPassDirectives.FixRegionAndPragmaStatements(ref fullLine, out classConstraint, out skip, out enumSwitch);

						if (!skip && StringUtil.StartsWithToken(fullLine, 0, Comments.LineCommentPrefix, true, true))
						{
							if (FinalPassDirectives.FixCommentAndUsingStatements(lines, fullLine, i))
							{
								continue;
							}
							else if (StringUtil.StartsWithToken(fullLine, 0, Comments.LineCommentPrefix + "static_assert", true, true))
							{
								// Turns a commented-out static_assert back into code: it keeps the
								// indent and drops leading whitespace and slashes.
								fullLine = StringUtil.GetIndent(fullLine) + fullLine.TrimStart(new char[]{}).TrimStart('/');
							}
							else
							{
								// Any other full-line comment skips the conversion fixes and is
								// only reformatted as a comment further down.
								trimIgnoredEndLineComment = true;
							}
						}
					}

					if (!skip)
					{
						if (!(trimIgnoredEndLineComment))
						{
							// Once a line starts with an access label, the section stays open
							// until a line starting with '{'; meanwhile
							// `RemoveFunctionCallOperator` is skipped.
							if (!(inAccessSection) && fullLine.IndexOf(':') > -1 && (StringUtil.StartsWithToken(fullLine, 0, "public:", true, true) || StringUtil.StartsWithToken(fullLine, 0, "protected:", true, true) || StringUtil.StartsWithToken(fullLine, 0, "private:", true, true)))
							{
								inAccessSection = true;
							}
							else if (inAccessSection && StringUtil.StartsWithToken(fullLine, 0, '{', true))
							{
								inAccessSection = false;
							}
						}

						if (fullLine.Trim().Length > 1 && !(trimIgnoredEndLineComment) && !StringUtil.StartsWithToken(fullLine, 0, '#', true))
						{
							if (!(inlineExecute) && SpecialInstructions.ShowProgress)
							{
								// When progress reporting asks to stop, the loop ends, but the
								// text gathered so far still gets the final framing.
								if (App.ReportProgress(count = count + 1, output))
								{
									break;
								}
							}

							SpecialInstructions.LastLineProcessed = fullLine;

							// The trailing comment is removed before the fixes so they see only
							// code; it is appended again after the line is written.
							Comments.ExtractTrailingComment(ref fullLine, out comment);
							if (comment.Length > 0)
							{
								PreFinalPass.FixCommentedLine(ref fullLine, lines, i, ref comment);
							}

							fullLine = StringHelper.ReplaceCode(fullLine, "std::vector_readonly", "const std::vector", true, true);
							fullLine = StringHelper.ReplaceCode(fullLine, "std::map_readonly", "const std::unordered_map", true, true);

							if (!(Options.Output.IncludeDisposableInterface))
							{
								fullLine = StringHelper.ReplaceCode(fullLine, "System::IDisposable", "Disposable", true, true);
								fullLine = StringHelper.ReplaceCode(fullLine, "IDisposable", "Disposable", true, true);
							}

							// A class header that already holds its opening brace skips the fixes,
							// brace and spacing formatting, and constructor handling.
							if (TextUtil.StartsWithCode(fullLine, Constants.Class + " ") && fullLine.IndexOf('{') > -1)
							{
								braceOnOwnLine = true;
							}
							else
							{
								if (StringUtil.IndexOfCode(fullLine, "=>", 0, true) > -1)
								{
									Notes.Add(NoteKind.LambdaExpressionCouldNotBeConverted);
								}

								if (FinalPassStatements.FixConstAndReadOnlyVariables(fullLine, lines, ref tempLoopVar_i, comment))
								{
									continue;
								}
								else if (StringUtil.StartsWithToken(fullLine, 0, "template", true, true) && i + 1 < lines.Count && PreFinalPass.IsTemplateTag(lines[i + 1]))
								{
									// The template tag on the next line is emitted ahead of the
									// current line and marked "ignore" so it is not written twice.
									string templateTag = lines[i + 1].TrimEnd('\r');
									templateTag = StringHelper.TrimEndComment(templateTag);
									output.Append("\r\n" + templateTag);
									lines[i + 1] = "ignore";
								}

								FinalPassMethodAndVariableFragments.FixMethodAndVariableFragments(ref fullLine);
								FinalPassStatements.FixReadonlyDeclarations(ref fullLine);

								if (!(FinalPassDeclarations.KeepsModifiers(fullLine)))
								{
									fullLine = StringUtil.ReplaceWord(fullLine, Constants.Partial + " ", "", true, true);
									fullLine = StringUtil.ReplaceWord(fullLine, Keywords.Static + " ", "", true, true);
								}

								if (StringUtil.StartsWithToken(fullLine, 0, "yield ", true, true) && !StringUtil.StartsWithToken(fullLine, 0, "yield =", true, true))
								{
									Notes.Add(NoteKind.YieldKeyword);
								}

								FinalPassProperties.FixPropertyAccess(ref fullLine, lines, i);
								FinalPassFragments.FixFragmentsByPreference(ref fullLine, lines, i);
								PreFinalPass.FixDefaultKeyword(ref fullLine);
								PreFinalPass.FixVoidFragments(ref fullLine);
								PreFinalPass.FixBooleanValueFragments(ref fullLine);
								PreFinalPass.FixReadonlyAliases(ref fullLine, lines, i);
								FinalPassFragments.FixEventFragments(ref fullLine, lines, i);
								FinalPassFragments.FixDelegateFragments(ref fullLine, lines, i);

								// A fragment fix can empty out the line by setting it to "ignore";
								// such a line produces no output.
								if (fullLine == "ignore")
								{
									continue;
								}

								PreFinalPass.FixInitializers(ref fullLine);
								PreFinalPass.FixKeywords(ref fullLine);
								PreFinalPass.FixStringLiterals(ref fullLine, ref hasStringLiteralOperator);
								FormattingHelper.FixEventRegistration(ref fullLine);
								FinalPassFragments.FixLambdaExpressions(ref fullLine, lines, i);

								if (!(inAccessSection))
								{
									// Skipped inside an access section opened by a public:,
									// protected: or private: label.
									PreFinalPass.RemoveFunctionCallOperator(ref fullLine);
								}

								UsingStatements.ConvertUsingStatements(ref fullLine);
								// Converts digit separators from '_' to the apostrophe form, e.g.
								// 1_000 becomes 1'000.
								FinalPassStatements.FixDigitSeparators(ref fullLine, '_', '\'');
								Notes.Flush(output);
							}
						}

						if (!braceOnOwnLine)
						{
							if (!(trimIgnoredEndLineComment))
							{
								Options.Formatting.FixBraces(ref fullLine, lines, i, false);
							}

							if (trimIgnoredEndLineComment)
							{
								// For ignored full-line comments, the comment held back earlier is
								// put back before the end comment is trimmed.
								EndLineComments.RestoreIgnoredComment(ref fullLine, ref comment);
							}

							fullLine = StringHelper.TrimEndComment(fullLine);

							if (!(trimIgnoredEndLineComment))
							{
								Options.Formatting.FixSpacing(ref fullLine);
							}

							FinalPassComplexTypes.FixLineForDoubleColon(ref fullLine);
						}
					}
				}

				// The length and ':' checks are a cheap filter before the scope prefix is
				// rewritten to a bare "::".
				if (fullLine.IndexOf(':') > -1 && fullLine.Length > "TangibleGlobalScope".Length)
				{
					fullLine = StringHelper.ReplaceCode(fullLine, "TangibleGlobalScope::", "::", true, true);
				}

				if (trimIgnoredEndLineComment)
				{
					fullLine = Options.Formatting.FormatComment(fullLine);
					PreFinalPass.RevertTempFlagReplacements(ref fullLine);
				}

				ConvertVerbatimStringLiterals(ref fullLine);

				if (!(trimIgnoredEndLineComment) && !(braceOnOwnLine) && !StringUtil.StartsWithToken(fullLine, 0, '#', true))
				{
					if (Options.Formatting.NoteParameterTypeChanges)
					{
						Options.Formatting.CheckForParameterTypeChanges(fullLine, lines, i);
					}

					bool skipLineFinalization;
					// May advance `i` and ask for the rest of this line's handling to be skipped,
					// in which case nothing is appended.
					Options.Formatting.FixLambdaParameterTypes(ref fullLine, lines, ref i, out skipLineFinalization);

					if (skipLineFinalization)
					{
						continue;
					}

					Options.Conversion.FixConstructors(ref fullLine, lines, i);
				}
				// No separator is added before the very first line or for a line joined to the
				// previous one.
				if (output.Length == 0 || finalizeNewLine)
				{
					output.Append(fullLine);
				}
				else
				{
					output.Append("\r\n" + fullLine);
				}

				if (comment.Length > 0)
				{
					output.Append(" " + Options.Formatting.FormatComment(Comments.LineCommentPrefix + comment));
				}

				else if (classConstraint.Length > 0)
				{
					output.Append(" " + classConstraint);
					classConstraint = "";
				}
			}

			catch
			{
				// A failure on one line is handed to the exception handler with the output so far,
				// and the loop goes on with the next line.
				Maintainer.HandleExecuteException(output);
			}
		}

		// Removes the temporary flag and private prefixes that earlier passes left in the text.
		output.Replace("TangibleTempFlag_", "");
		output.Replace(MainPass.TempPrivatePrefix, "");

		if (!(ConversionState.IsSnippet) && !(TextHelper.EndsWith(output.ToString(), "\r\n")))
		{
			output.Append("\r\n");
		}

		if (isSourceFile)
		{
			if (hasStringLiteralOperator)
			{
				// After the leading include lines: the directive needs <string>, which they bring in.
				string text = output.ToString();
				int at = 0;
				// Skips each leading line that starts exactly with #include, e.g. "#include
				// <a>\r\n#include <b>\r\nclass X" leaves `at` at the start of "class X".
				while (text.IndexOf("#include", at, StringComparison.Ordinal) == at && text.IndexOf('\n', at) > -1)
				{
					at = text.IndexOf('\n', at) + 1;
				}
				// A nonzero `at` adds an extra CRLF, so a blank line separates the includes from
				// the directive.
				output.Insert(at, (at > 0 ? "\r\n" : "") + "using namespace std::literals::string_literals;\r\n\r\n");
			}
		}

		string done = output.ToString();
		LineBreakHelper.SequenceLineBreaksToDouble(ref done);

		if (debug)
		{
			Profiler.Record(originalPath, Environment.TickCount - startTicks, "FP");
		}

		if (!(isSourceFile) && Options.Conversion.OuterCLIOpenCode.Length > 0)
		{
			done = Options.Conversion.OuterCLIOpenCode + done;
		}
		else if (isSourceFile && Options.Conversion.OuterCLIOpenCodeSourceSupplement.Length > 0)
		{
			done = Options.Conversion.OuterCLIOpenCodeSourceSupplement + done;
		}

		if (ModuleOptions.ConvertToModule)
		{
			if (ConversionState.IsSnippet)
			{
				// A snippet with no exported class gets a commented supplement line and tag at the
				// top.
				if (TextUtil.IndexOfText(done, "export class ") == -1)
				{
					done = "//" + Options.Conversion.CLIMainSupplement + PreFinalPass.DedicatedFileTag + "\r\n\r\n" + done;
				}

				done = "export module snippet;\r\n\r\n" + done;
			}
			else
			{
				// Non-snippet modules are named after the formatted full path of the source file.
				done = "export module " + PathHelper.FormatFullFilePath(originalPath) + ";\r\n\r\n" + done;
			}
		}
		else if (!(ConversionState.IsSnippet) && !(isSourceFile))
		{
			if (Options.General.UsePragmaOnce)
			{
				done = "#pragma once\r\n\r\n" + done;
			}
			else
			{
				done = PreFinalPass.AddPreAndPostFormatting(done, originalPath);
			}

		}

		return done;
	}

	/// <summary>
	/// Rewrites each quoted open-tag ... close-tag span into R"d(...)d". It restores quotes, line
	/// joins and backslashes from their tag forms inside the span.
	/// </summary>
	private static void ConvertVerbatimStringLiterals(ref string line)
	{
		int searchStartFlagIndex = -1;

		while ((searchStartFlagIndex = TextUtil.IndexOfText(line, "\"TangibleTempVerbatimOpenTag", searchStartFlagIndex + 1)) > -1)
		{
			if (App.Canceled)
			{
				return;
			}

			int closeTagIndex = TextUtil.IndexOfText(line, "TangibleTempVerbatimCloseTag", searchStartFlagIndex + "TangibleTempVerbatimOpenTag".Length);
			if (closeTagIndex == -1)
			{
				// An unmatched open tag stops the scan, leaving the rest of the line unchanged.
				break;
			}

			string verbatimStringLiteralReplacementSpecifier = "";
			int tangibleTagEndIndex = searchStartFlagIndex + "\"".Length + "TangibleTempVerbatimOpenTag".Length;
			string substring = line.Substring(tangibleTagEndIndex, closeTagIndex - tangibleTagEndIndex);
			// Lengthens the delimiter with '*' until no ")" + delimiter + quote occurs in the
			// content. For example, content a)"b needs "*", giving R"*(a)"b)*".
			while (substring.Contains(")" + verbatimStringLiteralReplacementSpecifier + "TangibleTempVerbatimDoubleQuote"))
			{
				verbatimStringLiteralReplacementSpecifier = verbatimStringLiteralReplacementSpecifier + "*";
			}
			substring = substring.Replace("TangibleTempVerbatimDoubleQuote", "\"");
			substring = substring.Replace("TangibleTempVerbatimStringLiteralLineJoin", "\r\n");
			substring = substring.Replace("TangibleTempVerbatimBackslash", "\\");

			// The replaced span runs from the opening quote through the first quote after the
			// close tag.
			int tangibleTagEndQuoteIndex = TextUtil.IndexOfText(line, "\"", closeTagIndex);
			if (tangibleTagEndQuoteIndex == -1)
			{
				break;
			}

			// The next search starts one character past the previous match, so the text just
			// inserted is scanned again only from that point.
			line = TextUtil.ReplaceAt(line, searchStartFlagIndex, 1 + tangibleTagEndQuoteIndex - searchStartFlagIndex, "R\"" + verbatimStringLiteralReplacementSpecifier + "(" + substring + ")" + verbatimStringLiteralReplacementSpecifier + "\"");

		}

	}

}
