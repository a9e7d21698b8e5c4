/*
 * Removes the `this` marker from a parameter that opens the first parenthesis, so `static int
 * F(this string s)` becomes `static int F(string s)`. Only the first `(` on the line is checked.
 */
using System;

internal static class FinalPassMethodAndVariableFragments
{
	// C# modifiers with no C++ spelling: they are dropped from declarations.
	private static readonly string[] droppedModifiers = { "sealed ", "unsafe ", "internal ", "async ", "params ", "scoped " };

	public static void FixMethodAndVariableFragments(ref string line)
	{
		foreach (string modifier in droppedModifiers)
		{
			line = StringUtil.ReplaceWord(line, modifier, "", true, true);
		}
		int open = StringUtil.IndexOfCode(line, '(', 0);
		if (open > -1 && StringUtil.StartsWithToken(line, open + 1, Keywords.This + " ", true, true))
		{
			int thisIndex = line.IndexOf(Keywords.This + " ", open + 1, StringComparison.Ordinal);
			line = line.Remove(thisIndex, Keywords.This.Length + 1);
		}
	}
}
