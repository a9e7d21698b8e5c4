/*
 * Merge reads every existing path and finds each partial class, struct, interface or record
 * declared at namespace or top level. It feeds every part to one PartialTypeMerger, keyed by
 * namespace, name and type parameter count. It records each part's span, including the attribute
 * and comment lines above it. Types found only once are left where they are. For types with two or
 * more parts, every span is cut from its file, and the first part's file receives the built text
 * ahead of what remains.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the code files and merges each partial type into its first part's file: the code to
/// convert for each file.
/// </summary>
internal static class PartialTypes
{
    /// <summary>
    /// Lazy word runs allow modifiers before and after "partial". Group 1 captures the type name.
    /// </summary>
    private static readonly Regex TypeDeclaration = new Regex(@"^[ \t]*(?:\w+[ \t]+)*?partial[ \t]+(?:\w+[ \t]+)*?(?:class|struct|interface|record)[ \t]+(\w+)", RegexOptions.Multiline);
    /// <summary>
    /// Group 2 is ";" only for a file-scoped namespace.
    /// </summary>
    private static readonly Regex Namespace = new Regex(@"^[ \t]*namespace[ \t]+([\w.]+)[ \t]*(;?)", RegexOptions.Multiline);
    /// <summary>
    /// The '(' exclusion keeps out using statements such as "using (var r = Open());".
    /// </summary>
    private static readonly Regex UsingLine = new Regex(@"^[ \t]*using[ \t]+[^(\r\n]*;[ \t]*\r?\n?", RegexOptions.Multiline);
    /// <summary>
    /// Matching right to left against \z takes the last line before the cut point, and only if it
    /// starts with '[' or "//".
    /// </summary>
    private static readonly Regex LeadingLine = new Regex(@"^([ \t]*(?:\[|//)[^\r\n]*)\r?\n\z", RegexOptions.Multiline | RegexOptions.RightToLeft);

    public static Dictionary<string, SourceFile> Merge(List<string> paths)
    {
        // Files that do not exist are skipped. The indices of this list are the file numbers used
        // by usings and parts.
        var files = paths.Where(File.Exists).Select(p => { string text; Encoding encoding = FileSystem.ReadFileText(p, out text); return new SourceFile(p, text, encoding); }).ToList();
        var usings = new List<Match[]>();
        var mergers = new Dictionary<string, PartialTypeMerger>();
        var parts = new Dictionary<string, List<(int File, int Start, int End)>>();
        foreach (SourceFile file in files)
        {
            string text = file.Text;
            bool[] code = StringUtil.CodeMask(text);
            // Only usings in code that appear before the first code '{' are kept. Appending "{"
            // makes a file without braces keep all its usings.
            usings.Add(UsingLine.Matches(text).Cast<Match>().Where(u => code[u.Index + 1] && u.Index < StringUtil.IndexOfCode(text + "{", '{', 0)).ToArray());
            var usingLines = usings.Last().Select(u => u.Value.TrimEnd()).ToList();
            foreach (Match m in TypeDeclaration.Matches(text))
            {
                var namespaces = new Stack<string>();
                int depth = 0;
                // Enclosing namespaces are the file-scoped ones before the declaration and the
                // block ones whose closing brace lies after it. Each block namespace takes one off
                // depth so its own brace is not counted.
                foreach (Match n in Namespace.Matches(text))
                {
                    if (n.Index < m.Index && (n.Groups[2].Length > 0 || Brackets.FindClose(text, n.Index) > m.Index))
                    {
                        namespaces.Push(n.Groups[1].Value);
                        depth -= n.Groups[2].Length > 0 ? 0 : 1;
                    }
                }
                for (int i = 0; i < m.Index; i++)
                    depth += !code[i] ? 0 : text[i] == '{' ? 1 : text[i] == '}' ? -1 : 0;
                int open = StringUtil.IndexOfCode(text, '{', m.Index + m.Length);
                int close = Brackets.FindClose(text, open);
                // Only types declared in a namespace or at the top level.
                if (!code[m.Groups[1].Index] || depth != 0 || close < 0)
                    continue;
                // For example, "<T> : Base where T : new()" gives typeParameters "<T>",
                // constraints " where T : new()" and baseList "Base".
                string header = text.Substring(m.Index + m.Length, open - m.Index - m.Length).Trim();
                string typeParameters = header.StartsWith("<") ? header.Substring(0, Brackets.FindCloseAngle(header, 0) + 1) : "";
                header = header.Substring(typeParameters.Length).Trim();
                int where = StringUtil.IndexOfWord(header, "where", 0, true);
                string constraints = where < 0 ? "" : " " + header.Substring(where);
                string baseList = header.Substring(0, header.Length - constraints.Trim().Length).TrimStart(':').Trim();
                var leading = new List<string>();
                int start = m.Index;
                // Attribute and comment lines directly above the declaration are collected in
                // source order. Start moves to the first of them, so the removed span includes
                // them.
                for (Match line; (line = LeadingLine.Match(text.Substring(0, start))).Success; start = line.Index)
                    leading.Insert(0, line.Groups[1].Value);
                // The rest of the line after '{' and the line break before '}' are dropped before
                // splitting into lines.
                var body = StringUtil.SplitLines(Regex.Replace(text.Substring(open + 1, close - open - 1), @"^[ \t]*\r?\n|\r?\n[ \t]*$", "")).ToList();
                // For "partial class Widget<T>" in namespace N, the key is "N.Widget`" followed by
                // GenericArgs.Count of "<T>". With no namespace, it starts with ".".
                string key = string.Join(".", namespaces) + "." + m.Groups[1].Value + "`" + GenericArgs.Count(typeParameters);
                if (mergers.ContainsKey(key))
                    mergers[key].Merge(m.Value, typeParameters, constraints, usingLines, leading, baseList, body);
                else
                {
                    mergers[key] = new PartialTypeMerger(file, m.Value, typeParameters, constraints, usingLines, leading, baseList, body, namespaces, file.Path, file.Encoding);
                    parts[key] = new List<(int File, int Start, int End)>();
                }
                // The span ends just past the line break after the closing brace, or at the end of
                // the text.
                parts[key].Add((files.IndexOf(file), start, text.IndexOf('\n', close) < 0 ? text.Length : text.IndexOf('\n', close) + 1));
            }
        }

        var merged = new string[files.Count];
        string path;
        Encoding encoding;
        foreach (string key in mergers.Keys.Where(k => parts[k].Count > 1))
            merged[parts[key][0].File] += mergers[key].Build(key, out path, out encoding);
        var result = files.ToDictionary(f => f.Path);
        foreach (var spans in parts.Values.Where(p => p.Count > 1).SelectMany(p => p).ToLookup(p => p.File))
        {
            SourceFile file = files[spans.Key];
            string text = file.Text;
            // Removing from the highest start down keeps the lower offsets valid.
            foreach (var span in spans.OrderByDescending(s => s.Start))
                text = text.Remove(span.Start, span.End - span.Start);
            // The first part's file holds the merged type and usings, then whatever else it declares.
            if (merged[spans.Key] != null)
            {
                // Removed last-first so earlier match indices still point at the same text.
                foreach (Match u in usings[spans.Key].Reverse())
                    text = text.Remove(u.Index, u.Length);
                // What remains is kept after the merged text only if it still contains a type-like
                // keyword.
                text = merged[spans.Key] + (Regex.IsMatch(text, @"\b(class|struct|interface|enum|record|delegate)\b") ? "\r\n" + text : "");
            }
            result[file.Path] = new SourceFile(file.Path, text, file.Encoding);
        }
        return result;
    }
}
