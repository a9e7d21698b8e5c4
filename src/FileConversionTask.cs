using System;
using System.IO;

/// <summary>
/// Converts one C# code text: the main pass gives the header and definitions, and the final pass
/// finishes each of them unless formatting is off.
/// </summary>
internal sealed class FileConversionTask
{
    private readonly string _sourceCode;
    private readonly bool _trackLines;
    private readonly string _fileName;
    private readonly string _headerFileName;
    private readonly bool _format;

    public FileConversionTask(string sourceCode, bool trackLines, string fileName, string headerFileName, bool format)
    {
        _sourceCode = sourceCode;
        _trackLines = trackLines;
        _fileName = fileName;
        _headerFileName = headerFileName;
        _format = format;
    }

    /// <summary>
    /// The C++ source (.cpp) text.
    /// </summary>
    public string ConvertedCode { get; private set; } = "";

    /// <summary>
    /// The C++ header (.h) text.
    /// </summary>
    public string HeaderResult { get; private set; } = "";

    public void FinishConversionSynchronously()
    {
        string baseName = Path.GetFileNameWithoutExtension(_fileName);
        string headerFileName = _headerFileName.Length > 0 ? _headerFileName : (baseName.Length > 0 ? baseName + ".h" : "");
        string header, source;
        Notes.Recorded.Clear();
        // The names of the bypass list are tagged so that the passes leave them alone.
        string code = _sourceCode;
        BypassMarkers.MarkBypassed(ref code);
        MainPass.Execute(code, false, _trackLines, false, true, out header, out source, _fileName, headerFileName);
        if (_format)
        {
            header = FinalPass.Execute(header, false, _fileName);
            source = FinalPass.Execute(source, true, _fileName);
        }
        BypassMarkers.RemoveMarkers(ref header);
        BypassMarkers.RemoveMarkers(ref source);
        foreach (string note in Notes.Recorded)
            StatusBarWin.AddWarning(_fileName + ": " + note.Trim());
        HeaderResult = header;
        ConvertedCode = source;
    }
}
