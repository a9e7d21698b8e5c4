/*
 * Runs the console entry point on project, folder, single-file and group sources and checks the
 * files it writes. Also checks the messages for bad arguments, target path validation, linked-file
 * depth rules, and project file reading. ProjectFile.Instance is shared state, so it is reset
 * around direct reads.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class ConsoleTests
{
    [Fact]
    public void ProjectGivesHeaderAndSourceForEachFile()
    {
        string target = TestData.NewFolder();
        string output = TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("Shop/Shop.csproj"), target, "-console" }, true));
        // Shop.csproj lists Cart, Model/Item and Program, so Draft.cs gets no output.
        Assert.Contains("3 files converted", output);
        foreach (string name in new[] { "Cart", "Program", "Model/Item" })
        {
            Assert.StartsWith("#pragma once", File.ReadAllText(Path.Combine(target, name + ".h")));
            Assert.Contains("#include \"" + Path.GetFileName(name) + ".h\"", File.ReadAllText(Path.Combine(target, name + ".cpp")));
        }
        Assert.Contains("std::vector<int> quantities", File.ReadAllText(Path.Combine(target, "Cart.h")));
        Assert.Contains("int Cart::Count()", File.ReadAllText(Path.Combine(target, "Cart.cpp")));
        Assert.False(File.Exists(Path.Combine(target, "Draft.h")));
    }

    [Fact]
    public void MembersOfTypesFromOtherFilesAreKnown()
    {
        string target = TestData.NewFolder();
        TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("Shop/Shop.csproj"), target, "-console" }, true));
        // Cart.Halve uses Item.Price from another file, and the property access becomes getter and
        // setter calls, so Item's members must be known while Cart is converted.
        Assert.Contains("item->setPrice(item->getPrice() / 2);", File.ReadAllText(Path.Combine(target, "Cart.cpp")));
    }

    [Fact]
    public void FolderConvertsEveryCodeFile()
    {
        string target = TestData.NewFolder();
        string output = TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("Shop"), target }, false));
        // Folder conversion takes every .cs file, Draft.cs included, which gives four, and it
        // mirrors the Model subfolder.
        Assert.Contains("4 files converted", output);
        Assert.Contains("class Item", File.ReadAllText(Path.Combine(target, "Model", "Item.h")));
    }

    [Fact]
    public void SingleFileGivesTargetFileAndHeader()
    {
        // When the target is a .cpp path, the header is written beside it with the same name and a
        // .h extension.
        string target = Path.Combine(TestData.NewFolder(), "Cart.cpp");
        TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("Shop/Cart.cs"), target }, false));
        Assert.Contains("Cart::Add(int quantity)", File.ReadAllText(target));
        Assert.Contains("class Cart", File.ReadAllText(Path.ChangeExtension(target, ".h")));
    }

    [Fact]
    public void GroupConvertsEachProject()
    {
        string first = TestData.NewFolder(), second = TestData.NewFolder();
        // Each groups-file line holds a group name, project and target separated by tabs. The name
        // comes from a fresh folder, so earlier runs cannot collide with it.
        string group = "group-" + Path.GetFileName(first);
        Directory.CreateDirectory(App.SettingsFolder);
        File.AppendAllText(Migrations.GroupsFile, group + "\t" + TestData.Path("Shop/Shop.csproj") + "\t" + first + "\n" + group + "\t" + TestData.Path("Zoo/Zoo.csproj") + "\t" + second + "\n");
        TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { group, "-console" }, true));
        Assert.True(File.Exists(Path.Combine(first, "Cart.cpp")));
        // Zoo's linked Counter.cs lands in the second target under its link folder, Shared.
        Assert.True(File.Exists(Path.Combine(second, "Shared", "Counter.h")));
    }

    [Theory]
    [InlineData("missing.csproj", "The C# project specified does not exist.")]
    [InlineData("missing-folder", "The first argument should be a project, folder, or file.")]
    public void MissingSourceIsReported(string source, string message)
    {
        Assert.Contains(message, TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { Path.Combine(TestData.NewFolder(), source), TestData.NewFolder() }, false)));
    }

    [Fact]
    public void WrongArgumentsAreReported()
    {
        // A target folder inside the source folder is rejected before any conversion starts.
        Assert.Contains("The target folder cannot be the source folder or inside it.", TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("Shop"), TestData.Path("Shop/out") }, false)));
        Assert.Contains("The project group specified does not exist.", TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { "no such group" }, false)));
        Assert.Contains("Expected 1, 2, or 3 arguments.", TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { "a", "b", "c" }, false)));
    }

    [Fact]
    public void TargetMustBeValidAndOutsideTheSource()
    {
        string source = TestData.NewFolder();
        // The same folder, a subfolder and an empty path are rejected. The sibling source + "-out"
        // is accepted even though its text starts with the source path.
        Assert.False(FileSystem.ValidateTargetPath(source, source, out _));
        Assert.False(FileSystem.ValidateTargetPath(Path.Combine(source, "sub"), source, out _));
        Assert.False(FileSystem.ValidateTargetPath("", source, out _));
        Assert.True(FileSystem.ValidateTargetPath(source + "-out", source, out _));
    }

    [Fact]
    public void LinkedFilesNeedADeepEnoughTargetOutsideTheSource()
    {
        var files = new List<string> { "a.cs", "b.cs" };
        var linked = new List<string> { "", "../../x/b.cs" };
        // The link "../../x/b.cs" climbs two levels, which "/t" cannot absorb. "/src/p/out/deep"
        // is deep enough but lies inside the source, while "/out/a/b" climbs to "/out", outside
        // it. An empty link entry marks a file that is not linked.
        Assert.False(ConsoleStarter.LinkedFilesFitTargetFolder("/t", files, "/src/p", linked));
        Assert.False(ConsoleStarter.LinkedFilesFitTargetFolder("/src/p/out/deep", files, "/src/p", linked));
        Assert.True(ConsoleStarter.LinkedFilesFitTargetFolder("/out/a/b", files, "/src/p", linked));
    }

    [Fact]
    public void ProjectFileReadsBothStyles()
    {
        var sdkItems = new List<string>();
        var sdkLinked = new List<string>();
        ProjectFile.Instance.GetDataFromProjectFile(TestData.Path("Shop"), TestData.Path("Shop/Shop.csproj"), out _, out _, out _, sdkItems, sdkLinked, new List<string>(), new List<string>(), new List<string>(), new List<string>(), out bool legacy);
        Assert.False(legacy);
        // SDK-style items come back as paths relative to the project folder, and Draft.cs is
        // absent.
        Assert.Equal(new[] { "Cart.cs", Path.Combine("Model", "Item.cs"), "Program.cs" }, sdkItems);

        // ProjectFile.Instance keeps data between calls, so it is reset before the second read and
        // again afterwards, leaving other tests a clean state.
        ProjectFile.Instance.ResetConversionData();
        var items = new List<string>();
        var linked = new List<string>();
        ProjectFile.Instance.GetDataFromProjectFile(TestData.Path("Zoo"), TestData.Path("Zoo/Zoo.csproj"), out _, out _, out _, items, linked, new List<string>(), new List<string>(), new List<string>(), new List<string>(), out legacy);
        Assert.Equal(new[] { "Keeper.cs", Path.Combine("..", "Common", "Counter.cs") }, items);
        // Items and links are parallel lists: Keeper.cs has no link, and the Counter.cs taken from
        // ../Common is linked as Shared/Counter.cs.
        Assert.Equal(new[] { "", Path.Combine("Shared", "Counter.cs") }, linked);
        // The reference path comes back exactly as the project file writes it, backslash included.
        Assert.Equal("lib\\Missing.Library.dll", ProjectFile.Instance.ReferenceItems.Find(r => r.Key == "Missing.Library").Value);
        ProjectFile.Instance.ResetConversionData();
    }
}
