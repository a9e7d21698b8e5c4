/// <summary>
/// The state the passes keep across the files of one run, cleared before a project or folder.
/// </summary>
internal static class CodePostProcessor
{
    public static void Reset()
    {
        SymbolTables.Instance.KnownTypes.Clear();
        SymbolTables.Instance.TypeFiles.Clear();
        SymbolTable.Current.ClearAddedTypes();
    }
}
