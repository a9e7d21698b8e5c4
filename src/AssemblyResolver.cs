/*
 * Resolution runs once per project. ResolveProjectReferences clears the shared ResolvedPaths and
 * asks FindAssembly about each reference item, passing its name and hint path. A hit is recorded
 * both in ResolvedPaths and in ProjectFile.Instance.ReferencedAssemblies, and a miss goes to the
 * caller's list. AssemblyTypesLoader later copies ResolvedPaths to load the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Finds the file of each assembly the project references: a HintPath file, a file in one of the
/// .user file's reference folders, or a framework assembly of the running runtime or its GAC.
/// </summary>
internal static class AssemblyResolver
{
    /// <summary>
    /// Paths of the resolved assemblies, by assembly name.
    /// </summary>
    public static Dictionary<string, string> ResolvedPaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The message counts every entry of unresolvedAssemblies, including any the caller added
    /// before the call, and stays empty when that list is empty.
    /// </summary>
    public static void ResolveProjectReferences(string sourceFolder, string projectDir, List<UnresolvedAssembly> unresolvedAssemblies, List<string> userFileReferencePaths, out string resolutionMessage)
    {
        resolutionMessage = "";
        ResolvedPaths.Clear();
        foreach (KeyValuePair<string, string> reference in ProjectFile.Instance.ReferenceItems)
        {
            string path = FindAssembly(reference.Key, reference.Value, projectDir, userFileReferencePaths);
            if (path == null)
            {
                unresolvedAssemblies.Add(new UnresolvedAssembly(reference.Key, reference.Value));
                continue;
            }
            ResolvedPaths[reference.Key] = path;
            if (!ProjectFile.Instance.ReferencedAssemblies.Contains(reference.Key))
                ProjectFile.Instance.ReferencedAssemblies.Add(reference.Key);
        }
        if (unresolvedAssemblies.Count > 0)
            resolutionMessage = unresolvedAssemblies.Count + " assembly reference(s) could not be resolved.";
    }

    /// <summary>
    /// Candidates are tried in a fixed order: hint path, each reference folder, the runtime folder,
    /// its Facades subfolder, then every match below the GAC folder. The first existing file wins,
    /// and null is returned when none exists.
    /// </summary>
    public static string FindAssembly(string name, string hintPath, string projectDir, List<string> referencePaths)
    {
        var candidates = new List<string>();
        if (hintPath.Length > 0)
            candidates.Add(Path.Combine(projectDir, hintPath.Replace('\\', Path.DirectorySeparatorChar)));
        candidates.AddRange(referencePaths.Select(folder => Path.Combine(projectDir, folder, name + ".dll")));
        string runtimeFolder = RuntimeEnvironment.GetRuntimeDirectory();
        candidates.Add(Path.Combine(runtimeFolder, name + ".dll"));
        candidates.Add(Path.Combine(runtimeFolder, "Facades", name + ".dll"));
        // Trimming the trailing separator makes GetDirectoryName return the runtime folder's
        // parent, so for /rt/fw/ the searched folder is /rt/gac/<name>.
        string gacFolder = Path.Combine(Path.GetDirectoryName(runtimeFolder.TrimEnd(Path.DirectorySeparatorChar)), "gac", name);
        if (Directory.Exists(gacFolder))
            candidates.AddRange(Directory.GetFiles(gacFolder, name + ".dll", SearchOption.AllDirectories));
        return candidates.FirstOrDefault(File.Exists);
    }
}
