/*
 * Reads code files on a background task and records the types they declare, in two passes. First a
 * line regex registers each namespace-qualified type name, kind and generic arity with the shared
 * tables. Then each file's text is scanned by a fresh SymbolTable, and the types it finds, members
 * included, are added to SymbolTable.Current. StartLoading replaces the tracked task, so
 * IsLoadingCompleted reports only on the latest load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Loads the types the project's own code files declare, on a background task.
/// </summary>
internal sealed class SourceTypesLoader
{
    /// <summary>
    /// Leading modifiers are skipped. Group 1 is the declaration keyword (for a delegate,
    /// "delegate" plus its return type), group 2 the dotted name, and group 3 an optional generic
    /// list up to the first '&gt;'.
    /// </summary>
    private static readonly Regex Declaration = new Regex(@"^\s*(?:(?:public|private|protected|internal|static|sealed|abstract|partial|readonly|unsafe|new|ref)\s+)*(namespace|class|struct|interface|enum|record|delegate\s+[\w.<>,\[\]]+)\s+([\w.]+)\s*(<[^>]*>)?");
    private readonly SymbolTables _tables;
    /// <summary>
    /// Starts completed, so IsLoadingCompleted is true before any load.
    /// </summary>
    private Task _task = Task.CompletedTask;

    public SourceTypesLoader(SymbolTables tables)
    {
        _tables = tables;
    }

    public bool IsLoadingCompleted()
    {
        return _task.IsCompleted;
    }

    /// <summary>
    /// Loads the given code files, or the project's compile items.
    /// </summary>
    public void StartLoading(List<string> paths = null)
    {
        // Copied to an array before the task runs, so later changes to the source list don't reach
        // this load.
        var files = (paths ?? ProjectFile.Instance.CompileItemPaths).ToArray();
        _task = Task.Run(() =>
        {
            // Paths that don't exist are skipped. A path listed twice makes ToDictionary throw,
            // which faults the task.
            var texts = files.Where(File.Exists).ToDictionary(file => file, File.ReadAllLines);
            foreach (var text in texts)
                LoadDeclarations(text.Key, text.Value);
            // The members come from the symbol table's own declaration scan, once every name is known.
            foreach (string[] lines in texts.Values)
            {
                // A separate table per file, because BeginFile clears its per-file state.
                var scan = new SymbolTable();
                scan.BeginFile(lines);
                foreach (TypeRecord type in scan.FileTypes)
                    SymbolTable.Current.AddType(type);
            }
        });
    }

    private void LoadDeclarations(string file, string[] lines)
    {
        string ns = "";
        foreach (string line in lines)
        {
            Match match = Declaration.Match(line);
            if (!match.Success)
                continue;
            // For a delegate, group 1 is "delegate Ret", and splitting on the space keeps
            // "delegate".
            string kind = match.Groups[1].Value.Split(' ')[0];
            string name = match.Groups[2].Value;
            if (kind == "namespace")
                ns = name.TrimEnd(';');
            else
            {
                // TryAdd keeps the first file that declares a name. The key has no arity suffix.
                SymbolTables.Instance.TypeFiles.TryAdd(name, Path.GetFileNameWithoutExtension(file));
                if (match.Groups[3].Success)
                    name += "`" + match.Groups[3].Value.Split(',').Length;
                _tables.AddType(ns, name, kind == "record" ? "class" : kind);
            }
        }
    }
}
