/*
 * Runs the main pass and then FinalPass over both outputs, and checks the finished text. It covers
 * header guards or a module line, raw string literals, helper classes, dropped ignore lines, and
 * whether the results compile.
 */
using Xunit;

public class FinalPassTests
{
    /// <summary>
    /// FinalPass.Execute gets false for the header text and true for the source text, both under
    /// the name Shapes.cs.
    /// </summary>
    private static void Convert(string source, out string header, out string code)
    {
        MainPassTests.Convert(source, out header, out code);
        header = FinalPass.Execute(header, false, "Shapes.cs");
        code = FinalPass.Execute(code, true, "Shapes.cs");
    }

    [Fact]
    public void PassesGiveHeaderAndSourceThatCompile()
    {
        // Adds a verbatim string whose value is C:\dir\"x", with its quotes doubled; it must come
        // out as the wide raw literal LR"(C:\dir\"x")".
        Convert(MainPassTests.Shapes.Replace("string text = ", "string path = @\"C:\\dir\\\"\"x\"\"\";\n            string text = "), out string header, out string code);
        Assert.StartsWith("#pragma once", header);
        Assert.Contains("LR\"(C:\\dir\\\"x\")\"", code);
        Assert.DoesNotContain("Tangible", code);
        // Neither Tangible nor MainPass.TempPrivatePrefix may survive in either output.
        Assert.DoesNotContain(MainPass.TempPrivatePrefix, header + code);
        TestData.AssertCompiles("Shapes", header, code);
    }

    [Fact]
    public void StringMembersAndDisposableGetTheirHelperClasses()
    {
        MainPassTests.Convert("using System;\npublic class Words : IDisposable\n{\n    private string text = \" a,b \";\n\n    public string Shout()\n    {\n        string upper = text.ToUpper();\n        string trimmed = upper.Trim();\n        return trimmed.Replace(\"A\", \"C\") + text.Split(',')[0];\n    }\n\n    public void Dispose()\n    {\n    }\n}\n", out string header, out string code);
        header = FinalPass.Execute(header, false, "Shapes.cs");
        // A class implementing IDisposable derives from Disposable, and string calls such as
        // ToUpper go through StringHelper.
        Assert.Contains("class Words : public Disposable", header);
        Assert.Contains("StringHelper::toUpper(text)", code);
        TestData.AssertCompiles("Shapes", header, FinalPass.Execute(code, true, "Shapes.cs"));
    }

    [Fact]
    public void RawLiteralDelimiterGrowsWhenTheTextHoldsItsEnd()
    {
        Convert("class A\n{\n    string F()\n    {\n        return @\"a)\"\"b\";\n    }\n}\n", out _, out string code);
        // The value a)"b contains )", which would end a plain R"( literal early, so the delimiter
        // grows to * and gives R"*(a)"b)*".
        Assert.Contains("R\"*(a)\"b)*\"", code);
    }

    [Fact]
    public void IgnoreLinesAreDropped()
    {
        Assert.DoesNotContain("ignore", FinalPass.Execute("int a;\r\nignore\r\nint b;\r\n", true, "A.cs"));
    }

    [Fact]
    public void HeaderTakesGuardOrModuleFromTheSettings()
    {
        TestData.WithSetting("use_pragma_once", "False", "True", () =>
        {
            // With use_pragma_once set to False the header gets an #ifndef guard, and with
            // convert_to_module set to True it starts with export module instead.
            string guarded = FinalPass.Execute("class A\r\n{\r\n};\r\n", false, "/src/Shapes.cs");
            Assert.Contains("#ifndef", guarded);
            Assert.DoesNotContain("#pragma once", guarded);
            TestData.WithSetting("convert_to_module", "True", "False", () =>
                Assert.StartsWith("export module", FinalPass.Execute("class A\r\n{\r\n};\r\n", false, "/src/Shapes.cs")));
        });
    }
}
