using System;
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
}
