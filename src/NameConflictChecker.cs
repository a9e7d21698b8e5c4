/*
 * Decides whether a type, method or field name in the class being converted (ClassContext.Current)
 * clashes with types, fields, methods or enclosing type names found through MemberTables.Instance.
 * A non-empty newName means a proposed rename is checked; an empty newName means the original name
 * is checked. Results come back as blocked, which refuses the new name, and conflict, which
 * reports a kind of clash. A check may instead call MarkForRename on the other member.
 */
using System.Collections.Generic;

internal static class NameConflictChecker
{
    private static bool IsEnclosingTypeName(string name)
    {
        string currentTypeName = ClassContext.Current.GetClassName();
        if (currentTypeName.Length == 0)
        {
            return false;
        }
        string simpleTypeName = Identifiers.LastSegment(currentTypeName, -1);
        if (simpleTypeName.Length > 0 && name.TrimStart(new char[] { '@' }) == simpleTypeName.TrimStart(new char[] { '@' }))
        {
            return true;
        }
        List<string> enclosingTypeNames;
        if (MemberTables.Instance.TryGetEnclosingTypeNames(ClassContext.Current.QualifiedName, out enclosingTypeNames))
        {
            foreach (string enclosingTypeName in enclosingTypeNames)
            {
                string simpleEnclosingTypeName = Identifiers.LastSegment(enclosingTypeName, -1);
                if (simpleEnclosingTypeName.Length > 0 && name.TrimStart(new char[] { '@' }) == simpleEnclosingTypeName.TrimStart(new char[] { '@' }))
                {
                    return true;
                }
                if (simpleEnclosingTypeName.Length == 0 && name.TrimStart(new char[] { '@' }) == enclosingTypeName.TrimStart(new char[] { '@' }))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Override, virtual or abstract answers true without any lookup. Otherwise each collected base
    /// type is searched for a method with exactly the same, case-sensitive name and matching
    /// parameters. A base type with a null method list is skipped.
    /// </summary>
    public static bool MatchesBaseTypeMethod(string methodName, IReadOnlyList<VariableRecord> parameters, bool isOverride, bool isVirtual, bool isAbstract)
    {
        if (isOverride | isVirtual | isAbstract)
        {
            return true;
        }
        var baseTypes = new HashSet<TypeRecord>();
        MemberTables.Instance.CollectBaseTypes(ClassContext.Current.QualifiedName, ClassContext.Current.NamespaceName, baseTypes);
        foreach (TypeRecord baseType in baseTypes)
        {
            IReadOnlyList<VariableRecord> methods = MemberTables.Instance.GetMethods(baseType.Namespace, baseType.Name);
            if (methods != null)
            {
                foreach (VariableRecord method in methods)
                {
                    if (method.Name == methodName && MemberTables.Instance.ParametersMatch(parameters, method.Parameters))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// This check only blocks, and conflict is always None. The checks run in the order type name,
    /// nested type under name, inherited field, own field; the first hit blocks, and an empty
    /// newName is never blocked.
    /// </summary>
    public static void CheckTypeName(string name, string newName, out NameConflictKind conflict, out bool blocked)
    {
        blocked = false;
        conflict = NameConflictKind.None;
        if (newName.Length > 0)
        {
            if (MemberTables.Instance.IsTypeName(newName))
            {
                blocked = true;
                return;
            }
            if (MemberTables.Instance.IsNestedTypeName(name, newName))
            {
                blocked = true;
                return;
            }
            if (MemberTables.Instance.HasInheritedField(newName))
            {
                blocked = true;
                return;
            }
            if (MemberTables.Instance.HasField(newName))
            {
                blocked = true;
            }
        }
    }

    /// <summary>
    /// skipCheck returns None and not blocked without any lookups. The newName branch decides
    /// whether a rename may proceed; the original-name branch sets conflict or marks the other
    /// member but never blocks.
    /// </summary>
    public static void CheckMethodName(string name, string newName, bool renameRequested, bool isOverride, bool isVirtual, bool isAbstract, bool skipCheck, IReadOnlyList<VariableRecord> parameters, out NameConflictKind conflict, out bool blocked)
    {
        conflict = NameConflictKind.None;
        blocked = false;
        if (skipCheck)
        {
            return;
        }
        if (newName.Length > 0)
        {
            if (!App.AllowEnclosingTypeNameMembers && IsEnclosingTypeName(newName))
            {
                blocked = true;
                return;
            }
            if (!renameRequested && MemberRenames.IsRenamed(name))
            {
                blocked = true;
                return;
            }
            VariableRecord field;
            VariableRecord method;
            // A method already named newName blocks only when its parameters match; an overload
            // returns unblocked and skips the field checks. With matching parameters, a virtual,
            // abstract or overriding method marks the other method instead, unless that method
            // overrides, implements an interface or is extern.
            if (MemberTables.Instance.HasMethod(newName, out method))
            {
                if (MemberTables.Instance.ParametersMatch(parameters, method.Parameters))
                {
                    if (renameRequested)
                    {
                        blocked = true;
                        return;
                    }
                    if (isOverride || isVirtual || isAbstract)
                    {
                        if (!method.IsOverride && !method.ImplementsInterface && !method.IsExtern)
                        {
                            method.MarkForRename(NameConflictKind.MethodSameNameAsChangedMethodName, renameRequested);
                            return;
                        }
                        return;
                    }
                    else
                    {
                        blocked = true;
                    }
                }
                return;
            }
            if (MemberTables.Instance.HasInheritedField(newName, out field))
            {
                if (renameRequested)
                {
                    blocked = true;
                    return;
                }
                if (isOverride || isVirtual || isAbstract)
                {
                    field.MarkForRename(NameConflictKind.FieldSameNameAsClassMethod, renameRequested);
                    return;
                }
                blocked = true;
                return;
            }
            else if (MemberTables.Instance.HasField(newName, out field))
            {
                if (renameRequested && !field.IsPrivate)
                {
                    blocked = true;
                    return;
                }
                field.MarkForRename();
                return;
            }
            else if (MemberTables.Instance.HasInheritedMethod(newName, out method) && name != method.Name && MemberTables.Instance.ParametersMatch(parameters, method.Parameters))
            {
                if (renameRequested)
                {
                    blocked = true;
                    return;
                }
                if (isOverride || isVirtual || isAbstract)
                {
                    if (!method.IsOverride && !method.ImplementsInterface && !method.IsExtern)
                    {
                        method.MarkForRename();
                        return;
                    }
                    return;
                }
                else
                {
                    blocked = true;
                }
            }
            return;
        }
        if (IsEnclosingTypeName(name))
        {
            conflict = NameConflictKind.MemberSameNameAsEnclosingType;
            return;
        }
        VariableRecord sameNameField;
        if (!App.AllowEnclosingTypeNameMembers && MemberTables.Instance.HasField(name, out sameNameField))
        {
            sameNameField.MarkForRename();
            return;
        }
        VariableRecord sameNameMethod;
        // A private inherited method is always marked. When this method is virtual, abstract or
        // override, the inherited method is marked unless it overrides, implements an interface or
        // is extern. Otherwise such an inherited method yields a conflict, and any other is
        // marked.
        if (MemberTables.Instance.HasInheritedMethod(name, out sameNameMethod) && MemberTables.Instance.ParametersMatch(parameters, sameNameMethod.Parameters))
        {
            if (sameNameMethod.IsPrivate)
            {
                sameNameMethod.MarkForRename();
                return;
            }
            if (isOverride || isVirtual || isAbstract)
            {
                if (!sameNameMethod.IsOverride && !sameNameMethod.ImplementsInterface && !sameNameMethod.IsExtern)
                {
                    sameNameMethod.MarkForRename();
                    return;
                }
                return;
            }
            else
            {
                if (sameNameMethod.IsOverride || sameNameMethod.ImplementsInterface || sameNameMethod.IsExtern)
                {
                    conflict = NameConflictKind.MethodSameNameAsChangedMethodName;
                    return;
                }
                sameNameMethod.MarkForRename();
            }
        }
    }

    /// <summary>
    /// Fields are stricter than methods: an inherited field always blocks newName, and without
    /// AllowEnclosingTypeNameMembers any own or inherited method named newName blocks too.
    /// Parameters play no part.
    /// </summary>
    public static void CheckFieldName(string name, string newName, bool renameRequested, out NameConflictKind conflict, out bool blocked)
    {
        conflict = NameConflictKind.None;
        blocked = false;
        if (newName.Length > 0)
        {
            if (!App.AllowEnclosingTypeNameMembers && IsEnclosingTypeName(newName))
            {
                blocked = true;
                return;
            }
            if (MemberTables.Instance.HasInheritedField(newName))
            {
                blocked = true;
                return;
            }
            if (!App.AllowEnclosingTypeNameMembers && MemberTables.Instance.HasMethod(newName))
            {
                blocked = true;
                return;
            }
            VariableRecord field;
            if (MemberTables.Instance.HasField(newName, out field))
            {
                // A private field holding newName is marked only when no rename was requested;
                // otherwise the new name is blocked.
                if (!renameRequested && field.IsPrivate)
                {
                    field.MarkForRename();
                    return;
                }
                blocked = true;
                return;
            }
            else if (!App.AllowEnclosingTypeNameMembers && MemberTables.Instance.HasInheritedMethod(newName))
            {
                blocked = true;
            }
            return;
        }
        if (IsEnclosingTypeName(name))
        {
            conflict = NameConflictKind.MemberSameNameAsEnclosingType;
            return;
        }
        VariableRecord sameNameField;
        // Unlike CheckMethodName, a same-name field is marked regardless of
        // AllowEnclosingTypeNameMembers.
        if (MemberTables.Instance.HasField(name, out sameNameField))
        {
            sameNameField.MarkForRename();
            return;
        }
        VariableRecord sameNameMethod;
        if (MemberTables.Instance.HasInheritedMethod(name, out sameNameMethod))
        {
            // An inherited method that is an override, implements an interface or is extern yields
            // FieldSameNameAsClassMethod; any other is marked.
            if (sameNameMethod.IsOverride || sameNameMethod.ImplementsInterface || sameNameMethod.IsExtern)
            {
                conflict = NameConflictKind.FieldSameNameAsClassMethod;
                return;
            }
            sameNameMethod.MarkForRename();
        }
    }
}
