/// <summary>
/// Normalizes scope operators on a line: `global::` becomes a leading `::`, repeated `::::`
/// collapses to `::`, and `.::` and `-&gt;::` become `::`.
/// </summary>
internal static class FinalPassComplexTypes
{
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
