using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Loads the types the project's own code files declare, on a background task.
/// </summary>
internal sealed class SourceTypesLoader
{
    private static readonly Regex Declaration = new Regex(@"^\s*(?:(?:public|private|protected|internal|static|sealed|abstract|partial|readonly|unsafe|new|ref)\s+)*(namespace|class|struct|interface|enum|record|delegate\s+[\w.<>,\[\]]+)\s+([\w.]+)\s*(<[^>]*>)?");
    private readonly SymbolTables _tables;
    private Task _task = Task.CompletedTask;

    public SourceTypesLoader(SymbolTables tables)
    {
        _tables = tables;
    }

    public bool IsLoadingCompleted()
    {
        return _task.IsCompleted;
    }

    public void StartLoading()
    {
        var files = ProjectFile.Instance.CompileItemPaths.ToArray();
        _task = Task.Run(() =>
        {
            foreach (string file in files)
            {
                if (File.Exists(file))
                    LoadDeclarations(file);
            }
        });
    }

    private void LoadDeclarations(string file)
    {
        string ns = "";
        foreach (string line in File.ReadAllLines(file))
        {
            Match match = Declaration.Match(line);
            if (!match.Success)
                continue;
            string kind = match.Groups[1].Value.Split(' ')[0];
            string name = match.Groups[2].Value;
            if (kind == "namespace")
                ns = name.TrimEnd(';');
            else
            {
                SymbolTables.Instance.TypeFiles.TryAdd(name, Path.GetFileNameWithoutExtension(file));
                if (match.Groups[3].Success)
                    name += "`" + match.Groups[3].Value.Split(',').Length;
                _tables.AddType(ns, name, kind == "record" ? "class" : kind);
            }
        }
    }
}
