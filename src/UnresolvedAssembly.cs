using System;

/// <summary>
/// A referenced assembly whose file could not be found.
/// </summary>
internal sealed class UnresolvedAssembly
{
    public string Name { get; }
    public string HintPath { get; }

    public UnresolvedAssembly(string name, string hintPath)
    {
        Name = name;
        HintPath = hintPath;
    }

    public void DisplayToConsole()
    {
        Console.WriteLine("Unresolved assembly reference: " + Name + (HintPath.Length > 0 ? " (hint path: " + HintPath + ")" : ""));
    }
}
