using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Project groups, kept in "groups.txt" in the program's settings folder: one line per project,
/// "group&lt;TAB&gt;project file&lt;TAB&gt;target folder"; a line with the group name alone
/// declares an empty group.
/// </summary>
internal static class Migrations
{
    public static string GroupsFile => Path.Combine(App.SettingsFolder, "groups.txt");

    public static bool ProjectGroupExists(string projectGroup)
    {
        return GetProjectPaths(projectGroup) != null;
    }

    /// <summary>
    /// The projects of the group, or null when there is no such group.
    /// </summary>
    public static List<GroupProject> GetProjectPaths(string projectGroup)
    {
        if (!File.Exists(GroupsFile))
            return null;
        List<GroupProject> projects = null;
        foreach (string line in File.ReadAllLines(GroupsFile))
        {
            string[] fields = line.Split('\t');
            if (fields[0].Trim() != projectGroup)
                continue;
            projects = projects ?? new List<GroupProject>();
            if (fields.Length >= 3)
                projects.Add(new GroupProject(fields[1].Trim(), fields[2].Trim()));
        }
        return projects;
    }
}
