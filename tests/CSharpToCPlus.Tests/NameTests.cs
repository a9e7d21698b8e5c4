/*
 * Tests how the converter renames identifiers. C++ keywords used as C# names are renamed the same
 * way where they are declared and where they are used, and a prefix can replace the suffix. It
 * also checks member names that clash with other members or the enclosing type, overrides and
 * overloads, enum members and qualified definitions. Each test converts a source string with
 * TestData.ConvertFile and looks for substrings in the output.
 */
using Xunit;

public class NameTests
{
    /// <summary>
    /// delete and template are C++ keywords, used here as a field and a method, so each name
    /// appears both as a declaration and as a use.
    /// </summary>
    private const string Words = @"namespace Demo
{
    public class Words
    {
        private int delete = 1;

        public int template(int x)
        {
            return x + delete;
        }

        public int Run()
        {
            return template(delete);
        }
    }
}
";

    [Fact]
    public void CppKeywordsAreRenamedInDeclarationsAndUses()
    {
        string converted = TestData.ConvertFile(Words);
        Assert.Contains("int delete_Keyword = 1;", converted);
        Assert.Contains("int template_Keyword(int x);", converted);
        Assert.Contains("return template_Keyword(delete_Keyword);", converted);
        // No call site may keep the plain keyword name.
        Assert.DoesNotContain("template(", converted);
    }

    [Fact]
    public void RenamingFollowsThePrefixSettings()
    {
        // With the token set to kw_ and the suffix setting off, the token goes in front: template
        // becomes kw_template and delete becomes kw_delete.
        TestData.WithSetting("keyword_renaming_token", "kw_", "_Keyword", () => TestData.WithSetting("keyword_renaming_suffix", "False", "True", () =>
            Assert.Contains("return kw_template(kw_delete);", TestData.ConvertFile(Words))));
    }

    [Fact]
    public void CheckerSettlesClashingMemberNames()
    {
        string converted = TestData.ConvertFile(@"public class Total
{
    private int total;
    private int count;

    public int count()
    {
        return total;
    }

    public void Total()
    {
    }
}
");
        // The field count clashes with the method count, so the field takes the suffix and the
        // method keeps its name; the method Total shares the class name, which produces a note.
        Assert.Contains("int count_Keyword;", converted);
        Assert.Contains("int count();", converted);
        Assert.Contains(Notes.Message(NoteKind.MemberSameNameAsEnclosingType).Trim(), converted);
    }

    [Fact]
    public void OverridesKeepTheirNamesAndOverloadsStay()
    {
        string converted = TestData.ConvertFile(@"public abstract class Animal
{
    public abstract string Speak();
    public virtual int Legs() { return 4; }
    public int Feed(int a) { return a; }
    public int Feed(string a) { return 1; }
}

public class Dog : Animal
{
    public override string Speak() { return ""Woof""; }
    public override int Legs() { return 4; }
}
");
        // Overridden Speak and Legs, and the two Feed overloads, must not count as clashes; the
        // string parameter maps to const std::wstring &.
        Assert.DoesNotContain("_Keyword", converted);
        Assert.Contains("int Feed(const std::wstring &a);", converted);
    }

    [Fact]
    public void EnumMembersFollowTheNamingSetting()
    {
        TestData.WithSetting("enum_naming_mode", "UpperSnakeCase", "None", () =>
        {
            string converted = TestData.ConvertFile("public enum Light\n{\n    DarkRed,\n    Green\n}\npublic class Lamp\n{\n    public Light Pick()\n    {\n        return Light.DarkRed;\n    }\n}\n");
            // UpperSnakeCase turns DarkRed into DARK_RED, and the qualified use Light.DarkRed
            // becomes Light::DARK_RED.
            Assert.Contains("DARK_RED,", converted);
            Assert.Contains("return Light::DARK_RED;", converted);
        });
    }

    [Fact]
    public void DefinitionsAreQualifiedWithTheMappedTypeName()
    {
        TestData.WithSetting("naming_mode", "SnakeCase", "None", () =>
        {
            string converted = TestData.ConvertFile("public class BookShelf\n{\n    public BookShelf(int width)\n    {\n    }\n    public int Get()\n    {\n        return 1;\n    }\n}\n");
            // SnakeCase maps BookShelf to book_shelf in both the qualifier and the constructor
            // name, while the method name Get is left as is.
            Assert.Contains("book_shelf::book_shelf(int width)", converted);
            Assert.Contains("int book_shelf::Get()", converted);
        });
    }
}
