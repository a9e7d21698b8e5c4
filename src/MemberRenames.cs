/*
 * Keeps a static list of member renames and answers lookups on it. MarkForRename escapes a
 * member's name and records it. Methods are renamed through the symbol table; other members get
 * the new name directly.
 */
using System.Collections.Generic;

internal static class MemberRenames
{
    private static readonly List<MemberRename> renames = new List<MemberRename>();

    public static bool IsRenamed(string name)
    {
        // A rename counts only for the class currently being converted.
        return renames.Exists(r => r.Name == ClassContext.Current.QualifiedName && r.Original == name);
    }

    public static void MarkForRename(this VariableRecord member, NameConflictKind kind = NameConflictKind.None, bool renameRequested = false)
    {
        string newName = Options.Naming.Escape(member.Name);
        renames.Add(new MemberRename(member.Owner.QualifiedName, kind.ToString(), member.Name, newName));
        if (member.Flags.IsMethod)
        {
            SymbolTable.Current.AddMethodRename(member.Owner.QualifiedName, member.Name, newName, RenameKind.NameConflict);
        }
        else
        {
            member.NewName = newName;
        }
    }

    public static bool TryGetRenamedField(string name, out string newName)
    {
        newName = "";
        // The list is searched by original name alone, across all classes. The new name then comes
        // from the matching field in the current type or its base types; false means none was
        // found or it was empty.
        VariableRecord variable = renames.Exists(r => r.Original == name) ? SymbolTable.Current.FindVariable(name) : null;
        if (variable == null || !(variable.Flags.IsField || variable.Flags.IsMethod || variable.Flags.IsProperty))
        {
            return false;
        }
        if (MemberTables.Instance.HasField(name, out VariableRecord field) || MemberTables.Instance.HasInheritedField(name, out field))
        {
            newName = field.NewName;
        }
        return newName.Length > 0;
    }
}
