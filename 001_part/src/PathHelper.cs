using System.IO;
using System.Text;

internal static class PathHelper
{
	/// <summary>
	/// The name a file path gives in C++ (a module name, an include guard): the file name without
	/// its extension, with every character that cannot be in an identifier turned into '_', and
	/// a leading '_' when it would start with a digit.
	/// </summary>
	public static string FormatFullFilePath(string path)
	{
		string name = Path.GetFileNameWithoutExtension(path ?? "");
		var result = new StringBuilder(name.Length + 1);
		foreach (char c in name)
		{
			result.Append(StringUtil.IsIdentifierChar(c) && c < 128 ? c : '_');
		}
		if (result.Length == 0 || char.IsDigit(result[0]))
		{
			result.Insert(0, '_');
		}
		return result.ToString();
	}
}
