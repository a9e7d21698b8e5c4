using System;

/// <summary>
/// The program's start. With "-console" as the last argument the conversion runs without a
/// window; otherwise the main window opens and converts the arguments, if any, once shown.
/// </summary>
internal static class CSharpToCPlusConsole
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[args.Length - 1] == "-console")
            ConsoleStarter.ConsoleConvert(args, true);
        else
            System.Windows.Forms.Application.Run(new CSharptoCPlus.MainWindow(args));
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
