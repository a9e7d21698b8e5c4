/*
 * Each load runs Load on a thread-pool task. Load opens every named assembly from its resolved
 * path, or else by name. It adds each exported type to the shared SymbolTables with its namespace
 * ("" for the global one) and the kind word from KindOf. _task holds only the most recently
 * started load, and IsLoadingCompleted reports on that one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// Loads the public types of the framework assemblies and of the project's resolved references by
/// reflection, on a background task.
/// </summary>
internal sealed class AssemblyTypesLoader
{
    private static readonly string[] FrameworkAssemblies = { "mscorlib", "System", "System.Core" };
    private readonly SymbolTables _tables;
    /// <summary>
    /// Starts completed, so IsLoadingCompleted is true before any load begins.
    /// </summary>
    private Task _task = Task.CompletedTask;

    public AssemblyTypesLoader(SymbolTables tables)
    {
        _tables = tables;
    }

    public bool LoadsAsynchronously => true;

    public bool IsLoadingCompleted()
    {
        return _task.IsCompleted;
    }

    public void LoadFrameworkAssemblies(out string message)
    {
        message = "";
        _task = Task.Run(() => Load(FrameworkAssemblies, new Dictionary<string, string>()));
    }

    /// <summary>
    /// Loads the framework assemblies and every assembly the project references.
    /// </summary>
    public void LoadProjectAssemblies(out string message)
    {
        message = "";
        var names = new List<string>(FrameworkAssemblies);
        foreach (string name in ProjectFile.Instance.ReferencedAssemblies)
        {
            if (!names.Contains(name))
                names.Add(name);
        }
        // The copy is taken on the calling thread, so a later ResolveProjectReferences, which
        // clears ResolvedPaths, cannot change what the running task looks up.
        var paths = new Dictionary<string, string>(AssemblyResolver.ResolvedPaths);
        _task = Task.Run(() => Load(names, paths));
    }

    private void Load(IEnumerable<string> names, Dictionary<string, string> paths)
    {
        foreach (string name in names)
        {
            // Only I/O, bad-image and type-load failures are caught, logged and skipped, so one
            // unreadable reference does not stop the remaining assemblies.
            try
            {
                string path;
                Assembly assembly = paths.TryGetValue(name, out path) ? Assembly.LoadFrom(path) : Assembly.Load(name);
                foreach (Type type in assembly.GetExportedTypes())
                    _tables.AddType(type.Namespace ?? "", type.Name, KindOf(type));
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is BadImageFormatException || ex is ReflectionTypeLoadException)
            {
                Console.WriteLine("The types of " + name + " could not be loaded: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The checks run in this order because enums are also value types and delegates are classes.
    /// </summary>
    private static string KindOf(Type type)
    {
        if (type.IsEnum)
            return "enum";
        if (type.IsInterface)
            return "interface";
        if (type.IsValueType)
            return "struct";
        return typeof(Delegate).IsAssignableFrom(type) ? "delegate" : "class";
    }
}
