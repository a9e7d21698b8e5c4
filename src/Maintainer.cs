using System.Text;

internal static class Maintainer
{
	/// <summary>
	/// Called when the final pass throws on a line: the line as it stood before the rewrites is
	/// written with an error note, so the output keeps it and says it is unfinished.
	/// </summary>
	public static void HandleExecuteException(StringBuilder output)
	{
		string line = SpecialInstructions.LastLineProcessed;
		SpecialInstructions.LastLineProcessed = "";
		if (output.Length > 0)
		{
			output.Append("\r\n");
		}
		output.Append(line + (line.Trim().Length > 0 ? " " : StringUtil.GetIndent(line)) + "//ERROR: the final pass could not finish this line");
	}
}
