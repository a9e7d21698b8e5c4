/*
 * Checks every type a file declares, except enums and delegates, for names that clash with C++
 * keywords or other names. It keeps the results as notes keyed by qualified name. CheckFile fills
 * that table once per file and rebuilds a class context for each type, so the conflict checkers
 * see the scope they see during conversion. NoteConflict reads the table later as each type is
 * converted. The remaining members look up types, base types, fields and methods in the symbol
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class MemberTables
{
    public static MemberTables Instance { get; } = new MemberTables();

    private readonly Dictionary<string, NoteKind> notes = new Dictionary<string, NoteKind>();
    /// <summary>
    /// The member being checked. Find skips it, so a member never clashes with itself.
    /// </summary>
    private VariableRecord checking;

    public void CheckFile()
    {
        // The current context is swapped out for each type and restored at the end.
        ClassContext saved = ClassContext.Current;
        notes.Clear();
        foreach (TypeRecord type in SymbolTable.Current.FileTypes.Where(t => !t.IsEnum && !t.IsDelegate).ToList())
        {
            ClassContext.Current = new ClassContext();
            ClassContext.Current.EnterNamespace(type.Namespace);
            // "Outer.Inner" begins Outer and then Inner, so nested types get their full scope.
            foreach (string part in type.QualifiedName.Split('.'))
            {
                ClassContext.Current.BeginType(part, null, null, type.Kind, false, false, null, false, "");
            }
            NameConflictChecker.CheckTypeName(type.Name, KeywordName(type.Name), out NameConflictKind conflict, out bool blocked);
            // For "A.B.C" the enclosing scope is "A.B". A name without dots gives an empty scope
            // and a bare key.
            string enclosing = type.QualifiedName.Substring(0, Math.Max(0, type.QualifiedName.LastIndexOf('.')));
            // A type name reserved in C++ is keyed under its escaped form.
            Record(Key(enclosing, CppKeywords.IsReserved(type.Name) ? Options.Naming.Escape(type.Name) : type.Name), conflict, blocked);
            foreach (VariableRecord member in type.Declared.ToList())
            {
                checking = member;
                if (member.Flags.IsMethod)
                {
                    NameConflictChecker.CheckMethodName(member.Name, KeywordName(member.Name), false, member.IsOverride || member.ImplementsInterface, member.IsVirtual, member.IsAbstract, false, member.Parameters, out conflict, out blocked);
                }
                else if (member.Flags.IsField)
                {
                    NameConflictChecker.CheckFieldName(member.Name, KeywordName(member.Name), false, out conflict, out blocked);
                }
                else
                {
                    // Only methods and fields are checked; every other member kind is skipped.
                    continue;
                }
                Record(Key(type.QualifiedName, member.CppName), conflict, blocked);
            }
            checking = null;
        }
        ClassContext.Current = saved;
    }

    private static string KeywordName(string name) => CppKeywords.IsReserved(name) ? Options.Naming.Escape(name) : "";

    private void Record(string key, NameConflictKind conflict, bool blocked)
    {
        if (blocked || conflict != NameConflictKind.None)
        {
            // Only clashes are stored, and blocked wins over the conflict kind. The kind is mapped
            // by name, so NoteKind needs a member for every NameConflictKind name.
            notes[key] = blocked ? NoteKind.KeywordRenameBlocked : (NoteKind)Enum.Parse(typeof(NoteKind), conflict.ToString());
        }
    }

    private static string Key(string scope, string name) => scope.Length > 0 ? scope + "." + name : name;

    public void NoteConflict(string name)
    {
        if (notes.TryGetValue(Key(ClassContext.Current.QualifiedName, name), out NoteKind kind))
        {
            Notes.Add(kind);
        }
    }

    public bool TryGetEnclosingTypeNames(string qualifiedName, out List<string> names)
    {
        names = qualifiedName.Split('.').ToList();
        // "A.B.C" gives [A, B] and true; a name without dots gives an empty list and false.
        names.RemoveAt(names.Count - 1);
        return names.Count > 0;
    }

    public void CollectBaseTypes(string typeName, string namespaceName, HashSet<TypeRecord> baseTypes)
    {
        TypeRecord type = FindType(namespaceName, typeName);
        foreach (string baseText in type == null ? new List<string>() : type.BaseTypes)
        {
            ExprUtil.SplitBaseType(baseText, out string baseName, out _);
            TypeRecord baseType = FindType(type.Namespace, baseName);
            // HashSet.Add returns false for a type already collected, which stops the recursion on
            // repeated bases. Types not found add nothing.
            if (baseType != null && baseTypes.Add(baseType))
            {
                CollectBaseTypes(baseType.QualifiedName.Length > 0 ? baseType.QualifiedName : baseType.Name, baseType.Namespace, baseTypes);
            }
        }
    }

    /// <summary>
    /// The namespace-qualified name is tried first, then the plain name.
    /// </summary>
    private static TypeRecord FindType(string namespaceName, string typeName) => SymbolTable.Current.FindType(namespaceName + "." + typeName) ?? SymbolTable.Current.FindType(typeName);

    public IReadOnlyList<VariableRecord> GetMethods(string namespaceName, string typeName)
    {
        TypeRecord type = FindType(namespaceName, typeName);
        // Null when the type is unknown.
        return type?.Declared.Where(m => m.Flags.IsMethod).ToList();
    }

    public bool ParametersMatch(IReadOnlyList<VariableRecord> parameters, IReadOnlyList<VariableRecord> others)
    {
        // The lists match only when they have the same length and the same original type names in
        // order.
        return parameters.Select(p => p.TypeInfo?.OriginalTypeName).SequenceEqual(others.Select(p => p.TypeInfo?.OriginalTypeName));
    }

    public bool IsTypeName(string name) => SymbolTable.Current.FindType(name) != null;

    public bool IsNestedTypeName(string name, string newName)
    {
        string qualified = ClassContext.Current.QualifiedName;
        // Also true when newName equals any enclosing name of the current class, such as Outer
        // while inside Outer.Inner.
        return SymbolTable.Current.FindType(qualified + "." + newName) != null || qualified.Split('.').Contains(newName);
    }

    public bool HasField(string name) => HasField(name, out _);

    public bool HasField(string name, out VariableRecord field) => (field = Find(name, false, false)) != null;

    public bool HasInheritedField(string name) => HasInheritedField(name, out _);

    public bool HasInheritedField(string name, out VariableRecord field) => (field = Find(name, true, false)) != null;

    public bool HasMethod(string name) => HasMethod(name, out _);

    public bool HasMethod(string name, out VariableRecord method) => (method = Find(name, false, true)) != null;

    public bool HasInheritedMethod(string name) => HasInheritedMethod(name, out _);

    public bool HasInheritedMethod(string name, out VariableRecord method) => (method = Find(name, true, true)) != null;

    private VariableRecord Find(string name, bool inherited, bool isMethod)
    {
        var types = new HashSet<TypeRecord>();
        // Inherited searches look only at base types, not the current type. Plain searches look
        // only at the current type.
        if (inherited)
        {
            CollectBaseTypes(ClassContext.Current.QualifiedName, ClassContext.Current.NamespaceName, types);
        }
        else if (SymbolTable.Current.CurrentType != null)
        {
            types.Add(SymbolTable.Current.CurrentType);
        }
        return types.SelectMany(t => t.Declared).FirstOrDefault(m => m != checking && m.Name == name && (isMethod ? m.Flags.IsMethod : m.Flags.IsField));
    }
}
