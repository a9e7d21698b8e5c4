using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The conversions keep run-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Paths of the test data and fresh scratch folders, and the console output of a call.
/// </summary>
internal static class TestData
{
    public static string Path(string relative)
    {
        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", relative);
    }

    public static string NewFolder()
    {
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "c2c-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Output(Action action)
    {
        TextWriter saved = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(saved);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Converts the code as a single file through the console start and gives the header and
    /// the source, joined.
    /// </summary>
    public static string ConvertFile(string code, string name = "Code")
    {
        string folder = NewFolder();
        File.WriteAllText(System.IO.Path.Combine(folder, name + ".cs"), code);
        string target = System.IO.Path.Combine(folder, "out", name + ".cpp");
        Output(() => ConsoleStarter.ConsoleConvert(new[] { System.IO.Path.Combine(folder, name + ".cs"), target, "-console" }, true));
        return File.ReadAllText(System.IO.Path.ChangeExtension(target, ".h")) + File.ReadAllText(target);
    }

    /// <summary>
    /// Runs the action with a setting changed, then sets it back.
    /// </summary>
    public static void WithSetting(string name, string value, string restored, Action action)
    {
        ApplicationRegistryKey.SetString(name, value);
        try
        {
            action();
        }
        finally
        {
            ApplicationRegistryKey.SetString(name, restored);
        }
    }

    /// <summary>
    /// Writes NAME.h and NAME.cpp and asserts that g++ accepts them as C++20.
    /// </summary>
    public static void AssertCompiles(string name, string header, string code)
    {
        string folder = NewFolder();
        File.WriteAllText(System.IO.Path.Combine(folder, name + ".h"), header);
        File.WriteAllText(System.IO.Path.Combine(folder, name + ".cpp"), code);
        var gpp = Process.Start(new ProcessStartInfo("g++", "-std=c++20 -fsyntax-only " + name + ".cpp") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true });
        string errors = gpp.StandardError.ReadToEnd();
        gpp.WaitForExit();
        Assert.True(gpp.ExitCode == 0, errors);
    }
}
