using System.Text;

/// <summary>
/// The code file a part of a partial type came from (public: PartialTypeMerger takes it).
/// </summary>
public sealed class SourceFile
{
	public SourceFile(string path, string text, Encoding encoding)
	{
		Path = path;
		Text = text;
		Encoding = encoding;
	}

	public string Path { get; }
	public string Text { get; }
	public Encoding Encoding { get; }
}
