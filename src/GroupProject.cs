/// <summary>
/// One project of a project group and the folder it converts into.
/// </summary>
internal sealed class GroupProject
{
    public string ProjectFilePath { get; }
    public string TargetPath { get; }

    public GroupProject(string projectFilePath, string targetPath)
    {
        ProjectFilePath = projectFilePath;
        TargetPath = targetPath;
    }
}
