/*
 * Checks how calls come out after conversion. Params arguments are packed into one std::vector,
 * out variables are declared before the call, keyword-clashing names get a _Keyword suffix, and
 * names listed under bypass_conversion pass through as written.
 */
using Xunit;

public class CallSiteTests
{
    private const string Calc = @"namespace Demo
{
    public class Calc
    {
        public static int Sum(params int[] values)
        {
            return values.Length;
        }

        public static bool TryHalf(int x, out int half)
        {
            half = x / 2;
            return x % 2 == 0;
        }

        public int Run(int[] all)
        {
            int a = Sum(1, 2, 3);
            if (TryHalf(a, out var h))
            {
                a += h;
            }
            return a + Sum(all) + Calc.Sum(4);
        }
    }
}
";

    [Fact]
    public void ParamsArgumentsBecomeOneVector()
    {
        string converted = TestData.ConvertFile(Calc);
        // The loose arguments 1, 2, 3 become one vector initializer, while the existing array
        // passed as all is left as it is.
        Assert.Contains("Sum(std::vector<int> { 1, 2, 3 })", converted);
        Assert.Contains("Calc::Sum(std::vector<int> { 4 })", converted);
        Assert.Contains("Sum(all)", converted);
    }

    [Fact]
    public void OutVariableIsDeclaredBeforeTheCall()
    {
        string converted = TestData.ConvertFile(Calc);
        // "out var h" turns into a separate "int h;" line before the if, and the call then passes
        // plain h.
        Assert.Matches(@"int h;\s*\r?\n\s*if \(TryHalf\(a, h\)\)", converted);
    }

    [Fact]
    public void RenamedStaticMethodIsQualifiedWhereALocalTakesItsName()
    {
        string converted = TestData.ConvertFile(@"public class Kw
{
    public static int union(int x)
    {
        return x + 1;
    }

    public int delete_Keyword(params int[] values)
    {
        return values.Length;
    }

    public int Run(int a)
    {
        int union_Keyword = 2;
        int delete = 3;
        return union(a) + union_Keyword + delete_Keyword(delete);
    }
}
");
        // The static method union is renamed to union_Keyword, which is the name a local already
        // holds, so the call is qualified as Kw::union_Keyword to keep it distinct.
        Assert.Contains("Kw::union_Keyword(a) + union_Keyword", converted);
        // The local delete is renamed to delete_Keyword as well, so the instance method with that
        // name is reached through this->.
        Assert.Contains("this->delete_Keyword(std::vector<int> { delete_Keyword })", converted);
    }

    [Fact]
    public void BypassedNamesComeThroughUnconverted()
    {
        TestData.WithSetting("bypass_conversion", "Math", "", () =>
        {
            string converted = TestData.ConvertFile("public class M\n{\n    public double Root(double x)\n    {\n        return Math.Sqrt(x);\n    }\n}\n");
            Assert.Contains("Math.Sqrt(x)", converted);
            Assert.DoesNotContain("bypass", converted);
        });
    }
}
