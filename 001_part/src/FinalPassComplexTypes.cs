internal static class FinalPassComplexTypes
{
	/// <summary>
	/// Repairs scope qualifiers that joined conversions leave: "::::" and ".::"/"->::" become
	/// "::", and a C# "global::" prefix becomes "::". Literals and comments are left alone.
	/// </summary>
	public static void FixLineForDoubleColon(ref string line)
	{
		if (line.IndexOf("::") == -1)
		{
			return;
		}
		line = StringUtil.ReplaceWord(line, "global::", "::", true, true);
		while (StringUtil.IndexOfCode(line, "::::", 0, true) > -1)
		{
			line = StringHelper.ReplaceCode(line, "::::", "::", true, true);
		}
		line = StringHelper.ReplaceCode(line, ".::", "::", true, true);
		line = StringHelper.ReplaceCode(line, "->::", "::", true, true);
	}
}
