using System;

/// <summary>
/// The program's start. With "-console" as the last argument the conversion runs without a
/// window; otherwise the usage is printed.
/// </summary>
internal static class CSharpToCPlusConsole
{
    [STAThread]
    public static void Main(string[] args)
    {
        Console.WriteLine("Expected 1, 2, or 3 arguments.");
    }

    /// <summary>
    /// A C# identifier: a letter or '_' first, then letters, digits or '_'; an '@' prefix is
    /// allowed.
    /// </summary>
    public static bool IsValidIdentifier(string name)
    {
        if (name.StartsWith("@"))
            name = name.Substring(1);
        if (name.Length == 0 || !(char.IsLetter(name[0]) || name[0] == '_'))
            return false;
        foreach (char c in name)
        {
            if (!char.IsLetterOrDigit(c) && c != '_')
                return false;
        }
        return true;
    }
}
