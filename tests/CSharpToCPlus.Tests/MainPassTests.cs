/*
 * Drives MainPass on C# text and checks how it splits into header declarations and separate
 * definitions. It also checks the kinds LineClassifier assigns to single lines, that nested blocks
 * close in balance, and that enums keep their values and underlying type. Shapes and Convert are
 * also used by FinalPassTests, which run FinalPass over the same output.
 */
using System.Collections.Generic;
using Xunit;

public class MainPassTests
{
    /// <summary>
    /// Shapes covers an enum with an explicit value, an interface and a class implementing it,
    /// field initializers, a List field, an auto property, string concatenation, for and foreach
    /// loops, and an if/else.
    /// </summary>
    internal const string Shapes = @"using System;
using System.Collections.Generic;

namespace Geometry
{
    public enum Color
    {
        Red,
        Green = 5,
        Blue
    }

    public interface IShape
    {
        double Area();
    }

    public class Circle : IShape
    {
        private double radius;
        private int count = 0;
        private List<int> sizes = new List<int>();

        public Circle(double radius)
        {
            this.radius = radius;
        }

        public string Name { get; set; }

        public double Area()
        {
            return 3.14 * radius * radius;
        }

        public string Describe(int times)
        {
            string text = ""Circle "" + Name + "": "";
            for (int i = 0; i < times; i++)
            {
                text = text + i.ToString();
            }
            foreach (int size in sizes)
            {
                count++;
            }
            if (count > 2)
            {
                text += "" big"";
            }
            else
            {
                text += "" small"";
            }
            return text;
        }
    }
}
";

    internal static void Convert(string source, out string header, out string definitions)
    {
        // The file names Shapes.cpp and Shapes.h are fixed here, so every caller converts under
        // the same names.
        MainPass.Execute(source, false, false, false, true, out header, out definitions, "Shapes.cpp", "Shapes.h");
    }

    [Fact]
    public void FileGivesHeaderDeclarationsAndDefinitionBodies()
    {
        Convert(Shapes, out string header, out string definitions);
        Assert.Contains("enum class Color", header);
        Assert.Contains("Green = 5,", header);
        // An interface method becomes a pure virtual declaration.
        Assert.Contains("virtual double Area() = 0;", header);
        Assert.Contains("class Circle : public IShape", header);
        Assert.Contains("std::vector<int> sizes", header);
        Assert.Contains("std::wstring Describe(int times);", header);
        // Method bodies must stay out of the header and appear only in the definitions.
        Assert.DoesNotContain("return 3.14", header);
        // The constructor's "this.radius = radius;" becomes a member initializer list.
        Assert.Contains("Circle::Circle(double radius) : radius(radius)", definitions);
        Assert.Contains("for (int i = 0; i < times; i++)", definitions);
        // The foreach element may come out as either int or auto, and both are accepted.
        Assert.Matches(@"for \((int|auto) size : sizes\)", definitions);
        Assert.Contains("L\"Circle \"", definitions);
        // String literals become wide L"..." literals and i.ToString() becomes std::to_wstring(i),
        // matching string mapped to std::wstring.
        Assert.Contains("std::to_wstring(i)", definitions);
    }

    [Theory]
    [InlineData("namespace Geometry", "NamespaceStatement")]
    [InlineData("using System.Text;", "UsingDirective")]
    [InlineData("public sealed class Circle : Shape", "ClassHeader")]
    [InlineData("internal struct Point", "StructureHeader")]
    [InlineData("public interface IShape", "InterfaceHeader")]
    [InlineData("public enum Color", "EnumHeader")]
    [InlineData("private int count = 0;", "FieldDeclaration")]
    [InlineData("public string Name { get; set; }", "AutomaticProperty")]
    [InlineData("public delegate void Handler(int x);", "DelegateDeclaration")]
    [InlineData("public event Handler Changed;", "EventDeclaration")]
    public void LinesAreClassified(string line, string kind)
    {
        // Classify gets the trimmed line, a flag and the current class name, and its LineKind is
        // compared by enum name.
        Assert.Equal(kind, LineClassifier.Classify(line, false, "Circle", out _).ToString());
    }

    [Fact]
    public void MethodHeadersDependOnTheirBody()
    {
        // A header followed by a body gives MethodHeader, and an abstract header ending in a
        // semicolon gives AbstractMethodHeader.
        Assert.Equal(LineKind.MethodHeader, LineClassifier.Classify("public int Add(int a, int b)", true, "Calc", out _));
        Assert.Equal(LineKind.AbstractMethodHeader, LineClassifier.Classify("public abstract int Add(int a, int b);", false, "Calc", out _));
    }

    [Fact]
    public void NestedBlocksCloseInOrder()
    {
        Convert(@"class A
{
    int F(int x)
    {
        while (x > 0)
        {
            if (x == 3)
            {
                return x;
            }
            x--;
        }
        return 0;
    }
}
", out string header, out string definitions);
        // Balanced brace counts in both outputs show that every opened block was closed.
        Assert.Equal(Count(definitions, '{'), Count(definitions, '}'));
        Assert.Equal(Count(header, '{'), Count(header, '}'));
        // The pattern fixes the order in which while, if and their closing braces must appear.
        Assert.Matches(@"while \(x > 0\)\s*\{\s*if \(x == 3\)\s*\{\s*return x;\s*\}\s*x--;\s*\}\s*return 0;", definitions);
    }

    [Fact]
    public void EnumLinesKeepValuesAndUnderlyingType()
    {
        Convert("enum Size : byte\n{\n    Small = 1,\n    Large = Small * 4\n}\n", out string header, out _);
        // The underlying type byte maps to unsigned char, and an initializer that refers to an
        // earlier member is kept as written.
        Assert.Contains("enum class Size : unsigned char", header);
        Assert.Contains("Small = 1,", header);
        Assert.Contains("Large = Small * 4", header);
    }

    /// <summary>
    /// Counts plain occurrences of c, so braces inside string literals would count too; the block
    /// sample has none.
    /// </summary>
    private static int Count(string text, char c)
    {
        int n = 0;
        foreach (char ch in text)
            if (ch == c)
                n++;
        return n;
    }
}
