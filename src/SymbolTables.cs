using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// The types the conversion knows beside those of the file being converted: framework and
/// referenced assembly types, and the project's own declarations. Each is kept by its simple name
/// and by its full name, with its kind ("class", "struct", "interface", "enum", "delegate").
/// </summary>
internal sealed class SymbolTables
{
    public static SymbolTables Instance { get; } = new SymbolTables();

    public ConcurrentDictionary<string, string> KnownTypes { get; } = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// The base name of the code file that declares each project type.
    /// </summary>
    public ConcurrentDictionary<string, string> TypeFiles { get; } = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    public AssemblyTypesLoader FrameworkTypesLoader { get; }
    public SourceTypesLoader ProjectTypesLoader { get; }

    private SymbolTables()
    {
        FrameworkTypesLoader = new AssemblyTypesLoader(this);
        ProjectTypesLoader = new SourceTypesLoader(this);
    }

    public void AddType(string ns, string name, string kind)
    {
        KnownTypes[name] = kind;
        if (ns.Length > 0)
            KnownTypes[ns + "." + name] = kind;
    }

    /// <summary>
    /// The kind of a known type by simple or full name, or "" when it is not known.
    /// </summary>
    public string GetTypeKind(string name)
    {
        int genericStart = name.IndexOf('<');
        if (genericStart > 0)
            name = name.Substring(0, genericStart) + "`" + GenericArgs.Count(name.Substring(genericStart + 1, name.LastIndexOf('>') - genericStart - 1));
        string kind;
        return KnownTypes.TryGetValue(name, out kind) ? kind : "";
    }
}
