/// <summary>
/// Decides whether a line keeps its `static`/`partial` modifiers. A line without either always
/// keeps them. A class, struct, interface or enum declaration does not, when its keyword comes
/// before any `(` or `=`, and neither does a static definition with a qualified member name.
/// </summary>
internal static class FinalPassDeclarations
{
	public static bool KeepsModifiers(string line)
	{
		if (StringUtil.IndexOfWord(line, Keywords.Static, 0, true) == -1 && StringUtil.IndexOfWord(line, Constants.Partial, 0, true) == -1)
		{
			return true;
		}
		foreach (string typeKeyword in new[] { Constants.Class, "struct", "interface", "enum" })
		{
			int at = StringUtil.IndexOfWord(line, typeKeyword, 0, true);
			if (at > -1 && line.Substring(0, at).IndexOf('(') == -1 && line.Substring(0, at).IndexOf('=') == -1)
			{
				return false;
			}
		}
		int open = StringUtil.IndexOfCode(line, '(', 0);
		// Only a qualified member name ("static T C::F(") marks a definition; "std::" in the type does not.
		string head = open > -1 ? line.Substring(0, open).TrimEnd() : "";
		if (open > -1 && head.Substring(head.LastIndexOfAny(new[] { ' ', '*', '&', '>' }) + 1).Contains("::") && StringUtil.StartsWithToken(line, 0, Keywords.Static, true, true))
		{
			return false;
		}
		return true;
	}
}
