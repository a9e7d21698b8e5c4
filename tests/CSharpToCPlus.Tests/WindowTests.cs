/*
 * Drives the main window and the conversion entry points through real WinForms forms. Each test
 * shows a fresh MainWindow and runs a conversion: a project, a folder, a group, a snippet, a
 * sample, command-line arguments or startup arguments. Answer dismisses the boxes the conversion
 * raises, and the test then checks files in a new folder or the window's properties. xUnit builds
 * a new instance for each test, so each test gets its own window, which Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests : IDisposable
{
    /// <summary>
    /// With no startup arguments the window converts nothing when shown.
    /// </summary>
    private readonly CSharptoCPlus.MainWindow window = new CSharptoCPlus.MainWindow(new string[0]);

    public WindowTests()
    {
        window.Show();
    }

    public void Dispose()
    {
        window.Dispose();
    }

    // Runs the action and answers every modal box or dialog it opens the way a user would (the
    // progress dialogs close by themselves),
    // returning how many were answered.
    private static int Answer(Action action, DialogResult result = DialogResult.OK)
    {
        int answered = 0;
        // A WinForms Timer ticks on the UI thread, so the handler runs only while the action pumps
        // messages, such as inside a modal box's loop, which is how it reaches boxes opened during
        // the action.
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                // ToList copies the list first, because setting DialogResult closes a modal form
                // and changes OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is ProgressDialog)).ToList())
                {
                    form.DialogResult = result;
                    answered++;
                }
            };
            timer.Start();
            action();
        }
        return answered;
    }

    [Fact]
    public void BrowseOpensTheFileDialog()
    {
        string chosen = null;
        // Cancelling the file dialog must give an empty string.
        Assert.Equal(1, Answer(() => chosen = ProjectConversion.BrowseForProject(""), DialogResult.Cancel));
        Assert.Equal("", chosen);
    }

    [Fact]
    public void ProjectAndFolderConvertAndReport()
    {
        string target = TestData.NewFolder();
        // A successful conversion raises exactly one box, the final report.
        Assert.Equal(1, Answer(() => Assert.True(ProjectConversion.ConvertProject(TestData.Path("Shop/Shop.csproj"), target, false))));
        Assert.Contains("class Cart", File.ReadAllText(Path.Combine(target, "Cart.h")));
        Assert.True(window.HasResults);
        string folderTarget = TestData.NewFolder();
        Assert.Equal(1, Answer(() => Assert.True(ProjectConversion.ConvertFolder(TestData.Path("Shop"), folderTarget, false))));
        Assert.True(File.Exists(Path.Combine(folderTarget, "Model", "Item.cpp")));
    }

    [Fact]
    public void UnresolvedReferencesAskWhetherToContinue()
    {
        string target = TestData.NewFolder();
        // Cancelling the unresolved-reference prompt must stop the run before any output is
        // written; accepting it on the second run writes the files, including Shared/Counter.cpp.
        Answer(() => ProjectConversion.ConvertProject(TestData.Path("Zoo/Zoo.csproj"), target, false), DialogResult.Cancel);
        Assert.False(File.Exists(Path.Combine(target, "Keeper.h")));
        Answer(() => Assert.True(ProjectConversion.ConvertProject(TestData.Path("Zoo/Zoo.csproj"), target, false)));
        Assert.True(File.Exists(Path.Combine(target, "Shared", "Counter.cpp")));
    }

    [Fact]
    public void EmptyProjectPathWarns()
    {
        // An empty project path raises one warning and returns false.
        Assert.Equal(1, Answer(() => Assert.False(ProjectConversion.ConvertProject("", TestData.NewFolder(), false))));
    }

    [Fact]
    public void GroupConvertsEachProject()
    {
        string first = TestData.NewFolder(), second = TestData.NewFolder();
        string group = "window-" + Path.GetFileName(first);
        Directory.CreateDirectory(App.SettingsFolder);
        // Each groups-file line is the group name, project path and target folder separated by
        // tabs; the group name is made from the first folder's name so that it is unique.
        File.AppendAllText(Migrations.GroupsFile, group + "\t" + TestData.Path("Shop/Shop.csproj") + "\t" + first + "\n" + group + "\t" + TestData.Path("Zoo/Zoo.csproj") + "\t" + second + "\n");
        Answer(() => ProjectConversion.ConvertProjectGroup(group));
        Assert.True(File.Exists(Path.Combine(first, "Program.h")));
        Assert.True(File.Exists(Path.Combine(second, "Keeper.cpp")));
    }

    [Fact]
    public void SnippetConvertsIntoTheConvertedCodeBox()
    {
        window.SourceCode = "public class A\n{\n    private int x;\n\n    public int Get()\n    {\n        return x;\n    }\n}\n";
        Answer(() => ConversionRunner.ConvertCode(window.SourceCode, "", "", true));
        Assert.Contains("int A::Get()", window.ConvertedCode);
        // A snippet of only whitespace raises one box.
        Assert.Equal(1, Answer(() => ConversionRunner.ConvertCode("  ", "", "", true)));
        Assert.ThrowsAny<Exception>(() => ConversionRunner.RunConversion(new FileConversionTask("class A { }", true, null, "", false)));
    }

    [Fact]
    public void SampleConverts()
    {
        ConversionRunner.ConvertSample(true, Samples.All[0]);
        Assert.Contains("class Counter", window.ConvertedCode);
    }

    [Fact]
    public void CommandLineRoutesByArguments()
    {
        // A single argument only fills in the source project path.
        ProjectConversion.RunCommandLine(new[] { "/x/App.csproj" }, false);
        Assert.Equal("/x/App.csproj", window.SourceProjectPath);
        string target = TestData.NewFolder();
        // A folder, a target and an extra flag convert the folder into the target.
        Answer(() => ProjectConversion.RunCommandLine(new[] { TestData.Path("Shop"), target, "-x" }, true));
        Assert.Equal(TestData.Path("Shop"), window.SourceFolderPath);
        Assert.True(File.Exists(Path.Combine(target, "Cart.h")));
        Assert.Contains("Expected 1, 2, or 3 arguments.", TestData.Output(() => ProjectConversion.RunCommandLine(new[] { "a", "b", "c" }, false)));
    }

    [Fact]
    public void ProjectGivenAtStartConvertsOnceShown()
    {
        string target = TestData.NewFolder();
        using (var started = new CSharptoCPlus.MainWindow(new[] { TestData.Path("Shop/Shop.csproj"), target }))
        {
            Answer(() =>
            {
                started.Show();
                // Polls up to 300 times at 20 ms, about six seconds, pumping messages so the
                // conversion started by Show can run.
                for (int i = 0; i < 300 && !File.Exists(Path.Combine(target, "Cart.cpp")); i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
            });
        }
        Assert.True(File.Exists(Path.Combine(target, "Cart.cpp")));
    }

    [Fact]
    public void LinkedFilesNeedADeepEnoughTarget()
    {
        var files = new List<string> { "a.cs" };
        // ../../a.cs climbs two folders, so /t is too shallow (one box, false), while /out/a/b
        // leaves room.
        Assert.Equal(1, Answer(() => Assert.False(ProjectConversion.CheckLinkedFileDepth("/t", files, "/src", new List<string> { "../../a.cs" }))));
        Assert.True(ProjectConversion.CheckLinkedFileDepth("/out/a/b", files, "/src", new List<string> { "../../a.cs" }));
    }
}
