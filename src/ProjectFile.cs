using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Reads a C# project file: its code files (SDK style: every .cs under the project folder but
/// bin, obj and Compile Remove items; old style: the Compile Include items), linked paths,
/// references, shared project imports and NoStdLib.
/// </summary>
internal sealed class ProjectFile
{
    public static ProjectFile Instance { get; } = new ProjectFile();

    public List<string> ReferencedAssemblies { get; } = new List<string>();
    /// <summary>
    /// The project's Reference items: the assembly name and its HintPath ("" when none).
    /// </summary>
    public List<KeyValuePair<string, string>> ReferenceItems { get; } = new List<KeyValuePair<string, string>>();
    public List<string> CompileItemPaths { get; } = new List<string>();
    public bool NoStandardLibrary { get; private set; }
    public bool HasSharedFiles { get; private set; }
    public string ProjectFolder { get; private set; } = "";

    public void ResetConversionData()
    {
        ClearConversionData();
        ReferencedAssemblies.Clear();
    }

    public void ClearConversionData()
    {
        ReferenceItems.Clear();
        CompileItemPaths.Clear();
        NoStandardLibrary = false;
        HasSharedFiles = false;
    }

    /// <summary>
    /// Fills compileItems with the code files' paths relative to the project folder and
    /// linkedCompileItems, at the same index, with the path a linked file takes under the target
    /// ("" for a file that is not linked). The other lists are kept for the caller and not filled.
    /// </summary>
    public void GetDataFromProjectFile(string sourceFolder, string projectFile, out string projectFileText, out string projectDir, out Encoding encoding,
        List<string> compileItems, List<string> linkedCompileItems, List<string> sourceItems, List<string> sourceItemExcludeFlags,
        List<string> propertySettings, List<string> additionalDirSettings, out bool isLegacyProject)
    {
        encoding = FileSystem.ReadFileText(projectFile, out projectFileText);
        projectDir = sourceFolder;
        ProjectFolder = sourceFolder;
        XElement root = XDocument.Parse(projectFileText).Root;
        isLegacyProject = root.Name.LocalName == "VisualStudioProject";
        if (isLegacyProject)
            return;

        NoStandardLibrary = Elements(root, "NoStdLib").Any(e => e.Value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
        foreach (XElement reference in Elements(root, "Reference"))
        {
            string hintPath = Elements(reference, "HintPath").Select(e => e.Value.Trim()).FirstOrDefault() ?? "";
            ReferenceItems.Add(new KeyValuePair<string, string>(((string)reference.Attribute("Include") ?? "").Split(',')[0].Trim(), hintPath));
        }

        var items = new List<XElement>(Elements(root, "Compile"));
        foreach (XElement import in Elements(root, "Import"))
        {
            string importPath = (string)import.Attribute("Project") ?? "";
            if (!importPath.EndsWith(".projitems", StringComparison.OrdinalIgnoreCase))
                continue;
            HasSharedFiles = true;
            string fullImport = Path.Combine(sourceFolder, importPath.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(fullImport))
            {
                string sharedFolder = FileSystem.GetRelativePath(sourceFolder, Path.GetDirectoryName(fullImport));
                foreach (XElement item in Elements(XDocument.Load(fullImport).Root, "Compile"))
                {
                    item.SetAttributeValue("Include", ((string)item.Attribute("Include") ?? "").Replace("$(MSBuildThisFileDirectory)", sharedFolder + Path.DirectorySeparatorChar));
                    items.Add(item);
                }
            }
        }

        var removed = new HashSet<string>(items.Select(i => Normalize((string)i.Attribute("Remove"))).Where(p => p.Length > 0));
        if ((string)root.Attribute("Sdk") != null)
        {
            var found = new List<string>();
            FileSystem.GetFilesFromProjectSourceFilesFolder(sourceFolder, "*" + App.ProductFileExtension, found);
            foreach (string file in found)
                AddCompileItem(FileSystem.GetRelativePath(sourceFolder, file), "", removed, compileItems, linkedCompileItems);
        }
        foreach (XElement item in items)
        {
            string include = Normalize((string)item.Attribute("Include"));
            if (include.Length == 0 || compileItems.Contains(include))
                continue;
            string link = Normalize(Elements(item, "Link").Select(e => e.Value).FirstOrDefault());
            if (link.Length == 0 && include.StartsWith(".."))
                link = include;
            AddCompileItem(include, link, removed, compileItems, linkedCompileItems);
        }
    }

    private void AddCompileItem(string include, string link, HashSet<string> removed, List<string> compileItems, List<string> linkedCompileItems)
    {
        if (removed.Contains(include) || !include.EndsWith(App.ProductFileExtension, StringComparison.OrdinalIgnoreCase))
            return;
        compileItems.Add(include);
        linkedCompileItems.Add(link);
        CompileItemPaths.Add(Path.Combine(ProjectFolder, include));
    }

    private static string Normalize(string path)
    {
        return (path ?? "").Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }

    private static IEnumerable<XElement> Elements(XElement element, string localName)
    {
        return element.Descendants().Where(e => e.Name.LocalName == localName);
    }

    /// <summary>
    /// Adds the folders of the ReferencePath property in the project's .user file.
    /// </summary>
    public void LoadReferencePathsFromUserFile(string userFile, List<string> referencePaths)
    {
        foreach (XElement element in Elements(XDocument.Load(userFile).Root, "ReferencePath"))
            referencePaths.AddRange(element.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => Normalize(p)));
    }

    /// <summary>
    /// Adds a named group of assemblies to the referenced ones; the shared-project group holds the
    /// assemblies every shared code file may use.
    /// </summary>
    public void LoadAssemblyGroup(string groupName, out string message)
    {
        message = "";
        if (groupName != "Default Shared Assemblies")
        {
            message = "The assembly group " + groupName + " is not known.";
            return;
        }
        foreach (string name in new[] { "mscorlib", "System", "System.Core" })
        {
            if (!ReferencedAssemblies.Contains(name))
                ReferencedAssemblies.Add(name);
        }
    }
}
