/*
 * Makes an identifier from a path's file name without extension, replacing each non-ASCII or
 * non-identifier character with '_'.
 */
using System.IO;
using System.Text;

internal static class PathHelper
{
	public static string FormatFullFilePath(string path)
	{
		string name = Path.GetFileNameWithoutExtension(path ?? "");
		var result = new StringBuilder(name.Length + 1);
		foreach (char c in name)
		{
			result.Append(StringUtil.IsIdentifierChar(c) && c < 128 ? c : '_');
		}
		// A leading '_' is added when the name is empty or starts with a digit, so "3d-view.cs"
		// gives "_3d_view" and a null path gives "_".
		if (result.Length == 0 || char.IsDigit(result[0]))
		{
			result.Insert(0, '_');
		}
		return result.ToString();
	}
}
