using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// File and folder services of the conversions: target checks, file lists, reading code files and
/// tidying the target folder.
/// </summary>
internal static class FileSystem
{
    /// <summary>
    /// The target must be a valid path and may not be the source folder or lie inside it.
    /// </summary>
    public static bool ValidateTargetPath(string targetPath, string sourceFolder, out string exceptionMessage)
    {
        exceptionMessage = "";
        string target, source;
        try
        {
            if (targetPath.Trim().Length == 0)
                throw new ArgumentException("The path is empty.");
            target = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar);
            source = Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            exceptionMessage = "The target path is not valid: " + ex.Message;
            return false;
        }
        if (target == source || target.StartsWith(source + Path.DirectorySeparatorChar))
        {
            exceptionMessage = "The target folder cannot be the source folder or inside it.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds the full path of every file under the folder that matches the pattern, bin and obj
    /// folders left out.
    /// </summary>
    public static void GetFilesFromProjectSourceFilesFolder(string folder, string pattern, List<string> files)
    {
        foreach (string file in Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            if (!IsBuildOutput(GetRelativePath(folder, file)))
                files.Add(file);
        }
    }

    public static bool IsBuildOutput(string relativePath)
    {
        string first = relativePath.Split('/', '\\')[0];
        return first.Equals("bin", StringComparison.OrdinalIgnoreCase) || first.Equals("obj", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the relative path of each folder under the source that already stands under the
    /// target before the conversion, so that only folders the run creates are tidied afterwards.
    /// </summary>
    public static void GetIncludedFilesRelativePaths(string sourceFolder, string targetFolder, string folder, string targetSubFolder, List<string> relativePaths)
    {
        foreach (string subFolder in Directory.GetDirectories(folder))
        {
            string relative = GetRelativePath(sourceFolder, subFolder);
            string targetPath = Path.Combine(targetFolder, relative);
            if (Directory.Exists(targetPath))
                relativePaths.Add(relative);
            GetIncludedFilesRelativePaths(sourceFolder, targetFolder, subFolder, targetPath, relativePaths);
        }
    }

    /// <summary>
    /// Removes the empty folders under the target that the run created (those not in
    /// existingRelativePaths), deepest first.
    /// </summary>
    public static void RemoveEmptyUnlinkedUserInFolders(string targetFolder, List<string> existingRelativePaths)
    {
        if (!Directory.Exists(targetFolder))
            return;
        foreach (string folder in Directory.GetDirectories(targetFolder, "*", SearchOption.AllDirectories).OrderByDescending(f => f.Length))
        {
            if (!existingRelativePaths.Contains(GetRelativePath(targetFolder, folder)) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
    }

    /// <summary>
    /// True when one folder is the other or lies inside it.
    /// </summary>
    public static bool AreOnCommonPath(string firstFolder, string secondFolder)
    {
        string first = Path.GetFullPath(firstFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string second = Path.GetFullPath(secondFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return first.StartsWith(second) || second.StartsWith(first);
    }

    /// <summary>
    /// Reads a code file, detecting its encoding from the byte order mark (UTF-8 otherwise), and
    /// returns that encoding.
    /// </summary>
    public static Encoding ReadFileText(string path, out string text)
    {
        using (var reader = new StreamReader(path, new UTF8Encoding(false), true))
        {
            text = reader.ReadToEnd();
            return reader.CurrentEncoding;
        }
    }

    /// <summary>
    /// The base name the converted files of a single target file take, e.g. "Shapes" for
    /// "/out/Shapes.cpp".
    /// </summary>
    public static string GetRelativeTargetPath(string targetFile)
    {
        return Path.GetFileNameWithoutExtension(targetFile);
    }

    public static string GetRelativePath(string folder, string path)
    {
        var folderUri = new Uri(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        string relative = Uri.UnescapeDataString(folderUri.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
        return relative.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Copies every file under the source folder that is not a code file (bin and obj left out)
    /// to the same relative path under the target.
    /// </summary>
    public static void CopyNonCodeFiles(string sourceFolder, string targetFolder, List<string> codeFiles)
    {
        var files = new List<string>();
        GetFilesFromProjectSourceFilesFolder(sourceFolder, "*", files);
        foreach (string file in files)
        {
            string relative = GetRelativePath(sourceFolder, file);
            if (file.EndsWith(App.ProductFileExtension, StringComparison.OrdinalIgnoreCase) || codeFiles.Contains(relative))
                continue;
            string target = Path.Combine(targetFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Writes the list of code files for which no converted file stands under the target to
    /// "unconverted.txt" in the target folder.
    /// </summary>
    public static void LogUnconvertedFiles(string sourceFolder, string targetFolder, List<string> files)
    {
        var unconverted = new List<string>();
        foreach (string file in files)
        {
            string relative = GetRelativePath(sourceFolder, Path.Combine(sourceFolder, file));
            if (!File.Exists(Path.Combine(targetFolder, Path.ChangeExtension(relative, ".cpp"))))
                unconverted.Add(relative);
        }
        if (unconverted.Count > 0)
            File.WriteAllLines(Path.Combine(targetFolder, "unconverted.txt"), unconverted);
    }
}
