/*
 * Tests the merging of partial class parts. One test converts a whole project whose Person class
 * is split over several files and checks that one class results, in the header of its first file.
 * The others use PartialTypeMerger directly: it is built from a first part, takes later parts
 * through Merge, and Build returns the combined source and the path it belongs to.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class PartialTests
{
    [Fact]
    public void PartsSpreadOverFilesBecomeOneClassInTheFirstFile()
    {
        string target = TestData.NewFolder();
        // The project is converted through the console entry point, with its console output
        // captured by TestData.Output.
        TestData.Output(() => ConsoleStarter.ConsoleConvert(new[] { TestData.Path("People/Person.csproj"), target }, false));
        string header = File.ReadAllText(Path.Combine(target, "Person.h"));
        // The class base Base comes before the generic and interface bases in the single merged
        // Person declaration.
        Assert.Contains("class Person : public Base, public Ranked<std::shared_ptr<Person>>, public IComparable", header);
        Assert.Contains("#include \"PersonMethods.h\"", header);
        // IComparable gets no include of its own.
        Assert.DoesNotContain("IComparable.h", header);
        Assert.Contains("std::vector<std::wstring> tags", header);
        Assert.Contains("int CompareTo(", header);
        Assert.Contains("Person::Rank()", File.ReadAllText(Path.Combine(target, "Person.cpp")));
        string other = File.ReadAllText(Path.Combine(target, "PersonMethods.h"));
        Assert.Contains("class Base", other);
        // PersonMethods.h keeps only its own class Base and holds nothing of Person.
        Assert.DoesNotContain("Person", other);
    }

    private static PartialTypeMerger NewMerger(string declaration, string baseList)
    {
        // Every merger starts from a.cs with one using, a comment "// a", the member "int a;" and
        // the namespace N; only the declaration and base list vary.
        return new PartialTypeMerger(new SourceFile("a.cs", "", Encoding.UTF8), declaration, "", "", new List<string> { "using System;" }, new List<string> { "// a" }, baseList, new List<string> { "int a;" }, new Stack<string>(new[] { "N" }), "a.cs", Encoding.UTF8);
    }

    [Fact]
    public void MergeKeepsTheLongestDeclarationAndEveryUsing()
    {
        var merger = NewMerger("partial class P", "");
        // This part has the longer, modified declaration, repeats "using System;" and "// a", and
        // adds "// b" and "int b;".
        merger.Merge("public sealed partial class P", "", "", new List<string> { "using System;", "// b" }, new List<string> { "// a" }, "", new List<string> { "int b;" });
        string merged = merger.Build("", out string path, out _);
        Assert.Contains("public sealed partial class P", merged);
        // Splitting on a string gives one more piece than its occurrences, so a result of 1 means
        // the repeated using was kept only once.
        Assert.Equal(1, merged.Split(new[] { "using System;" }, System.StringSplitOptions.None).Length - 1);
        Assert.Equal(1, merged.Split(new[] { "// a" }, System.StringSplitOptions.None).Length - 1);
        Assert.Contains("int a;", merged);
        Assert.Contains("int b;", merged);
        // The path comes from the first part's file.
        Assert.Equal("a.cs", path);
    }

    [Fact]
    public void ClassBaseMovesAheadOfInterfacesOnce()
    {
        var merger = NewMerger("partial class P", "IComparable");
        // The parts bring IComparable, then Base, then Other; the build puts the class base Base
        // first, followed by the others in order, each once.
        merger.Merge("partial class P", "", "", new List<string>(), new List<string>(), "Base", new List<string>());
        merger.Merge("partial class P", "", "", new List<string>(), new List<string>(), "Other", new List<string>());
        Assert.Contains("partial class P: Base, IComparable, Other", merger.Build("", out _, out _));
    }
}
