using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class FinalPassProperties
{
	private static readonly Regex accessorList = new Regex("\\s*\\{\\s*(?:(?:public|protected|private|internal)\\s+)?get\\s*;\\s*(?:(?:(?:public|protected|private|internal)\\s+)?(?:set|init)\\s*;)?\\s*\\}\\s*(;?)");

	/// <summary>
	/// A C# auto-property accessor list left on a declaration ("int X { get; set; }", "int X {
	/// get; } = 5;") has no C++ form: the member becomes a plain data member ("int X;",
	/// "int X = 5;").
	/// </summary>
	public static void FixPropertyAccess(ref string line, List<string> lines, int index)
	{
		if (line.IndexOf("get") == -1 || line.IndexOf('{') == -1)
		{
			return;
		}
		Match m = accessorList.Match(line);
		if (!m.Success || StringUtil.IndexOfCode(line, '{', 0) != line.IndexOf('{', m.Index))
		{
			return;
		}
		string rest = line.Substring(m.Index + m.Length).TrimStart();
		if (rest.StartsWith("="))
		{
			line = line.Substring(0, m.Index) + " " + rest;
		}
		else
		{
			line = line.Substring(0, m.Index) + ";" + (rest.Length > 0 ? " " + rest : "");
		}
	}
}
