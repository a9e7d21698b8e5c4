using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Merges each partial type declared in more than one part across the files of a conversion: the
/// merged type goes into its first part's file, and the parts leave every file.
/// </summary>
internal static class PartialTypes
{
    private static readonly Regex TypeDeclaration = new Regex(@"^[ \t]*(?:\w+[ \t]+)*?partial[ \t]+(?:\w+[ \t]+)*?(?:class|struct|interface|record)[ \t]+(\w+)", RegexOptions.Multiline);
    private static readonly Regex Namespace = new Regex(@"^[ \t]*namespace[ \t]+([\w.]+)[ \t]*(;?)", RegexOptions.Multiline);
    private static readonly Regex UsingLine = new Regex(@"^[ \t]*using[ \t]+[^(\r\n]*;[ \t]*(\r?\n|$)", RegexOptions.Multiline);
    private static readonly Regex LeadingLine = new Regex(@"^([ \t]*(?:\[|//)[^\r\n]*)\r?\n\z", RegexOptions.Multiline | RegexOptions.RightToLeft);

    /// <summary>
    /// The code to convert in place of each file that held a merged part, by path.
    /// </summary>
    public static Dictionary<string, SourceFile> Merge(List<string> paths)
    {
        var files = new List<SourceFile>();
        var usings = new List<Match[]>();
        var parts = new List<(string Key, int File, int Start, int End, string Declaration, string TypeParameters, string Constraints, List<string> Leading, string Bases, List<string> Body, Stack<string> Namespaces)>();
        foreach (string path in paths.Where(File.Exists))
        {
            string text;
            Encoding encoding = FileSystem.ReadFileText(path, out text);
            files.Add(new SourceFile(path, text, encoding));
            bool[] code = StringUtil.CodeMask(text);
            int firstBrace = StringUtil.IndexOfCode(text, '{', 0);
            usings.Add(UsingLine.Matches(text).Cast<Match>().Where(u => code[u.Index + 1] && (firstBrace < 0 || u.Index < firstBrace)).ToArray());
            foreach (Match m in TypeDeclaration.Matches(text))
            {
                var namespaces = new Stack<string>();
                int depth = 0, blocks = 0;
                foreach (Match n in Namespace.Matches(text))
                {
                    int open = StringUtil.IndexOfCode(text, '{', n.Index);
                    if (code[n.Groups[1].Index] && n.Index < m.Index && (n.Groups[2].Length > 0 || Brackets.FindClose(text, open) > m.Index))
                    {
                        namespaces.Push(n.Groups[1].Value);
                        blocks += n.Groups[2].Length > 0 ? 0 : 1;
                    }
                }
                for (int i = 0; i < m.Index; i++)
                    depth += !code[i] ? 0 : text[i] == '{' ? 1 : text[i] == '}' ? -1 : 0;
                // Only types declared in a namespace or at the top level.
                if (!code[m.Groups[1].Index] || depth != blocks)
                    continue;
                int bodyOpen = StringUtil.IndexOfCode(text, '{', m.Index + m.Length);
                int bodyClose = Brackets.FindClose(text, bodyOpen);
                string header = text.Substring(m.Index + m.Length, bodyOpen - m.Index - m.Length).Trim();
                string typeParameters = header.StartsWith("<") ? header.Substring(0, Brackets.FindCloseAngle(header, 0) + 1) : "";
                header = header.Substring(typeParameters.Length).Trim();
                int where = StringUtil.IndexOfWord(header, "where", 0, true);
                var leading = new List<string>();
                int start = m.Index;
                for (Match line; (line = LeadingLine.Match(text.Substring(0, start))).Success; start = line.Index)
                    leading.Insert(0, line.Groups[1].Value);
                int end = text.IndexOf('\n', bodyClose) < 0 ? text.Length : text.IndexOf('\n', bodyClose) + 1;
                string body = Regex.Replace(text.Substring(bodyOpen + 1, bodyClose - bodyOpen - 1), @"^[ \t]*\r?\n|\r?\n[ \t]*$", "");
                string key = string.Join(".", namespaces.Reverse()) + "." + m.Groups[1].Value + "`" + GenericArgs.Count(typeParameters);
                parts.Add((key, files.Count - 1, start, end, m.Value, typeParameters, where < 0 ? "" : " " + header.Substring(where),
                    leading, (where < 0 ? header : header.Substring(0, where)).TrimStart(':').Trim(), StringUtil.SplitLines(body).ToList(), namespaces));
            }
        }

        var merged = new Dictionary<int, string>();
        var removed = new Dictionary<int, List<(int Start, int End)>>();
        foreach (var group in parts.GroupBy(p => p.Key).Where(g => g.Count() > 1))
        {
            var first = group.First();
            var merger = new PartialTypeMerger(files[first.File], first.Declaration, first.TypeParameters, first.Constraints, usings[first.File].Select(u => u.Value.TrimEnd()).ToList(),
                first.Leading, first.Bases, first.Body, first.Namespaces, files[first.File].Path, files[first.File].Encoding);
            foreach (var part in group.Skip(1))
                merger.Merge(part.Declaration, part.TypeParameters, part.Constraints, usings[part.File].Select(u => u.Value.TrimEnd()).ToList(), part.Leading, part.Bases, part.Body);
            string path;
            Encoding encoding;
            merged[first.File] = (merged.ContainsKey(first.File) ? merged[first.File] : "") + merger.Build(group.Key, out path, out encoding);
            foreach (var part in group)
            {
                if (!removed.ContainsKey(part.File))
                    removed[part.File] = new List<(int Start, int End)>();
                removed[part.File].Add((part.Start, part.End));
            }
        }

        var result = new Dictionary<string, SourceFile>();
        foreach (var file in removed)
        {
            // The first part's file takes the merged usings; the others keep their own.
            string text = files[file.Key].Text;
            foreach (var span in file.Value.OrderByDescending(s => s.Start))
                text = text.Remove(span.Start, span.End - span.Start);
            if (merged.ContainsKey(file.Key))
            {
                foreach (Match u in usings[file.Key].Reverse())
                    text = text.Remove(u.Index, u.Length);
                text = merged[file.Key] + (Regex.IsMatch(text, @"\b(class|struct|interface|enum|record|delegate)\b") ? "\r\n" + text : "");
            }
            result[files[file.Key].Path] = new SourceFile(files[file.Key].Path, text, files[file.Key].Encoding);
        }
        return result;
    }
}
