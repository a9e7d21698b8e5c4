/// <summary>
/// The samples listed in the window.
/// </summary>
internal static class Samples {
	public static readonly Sample[] All = {
		new Sample("Counter", @"public class Counter
{
    private int count;

    public string Name { get; set; }

    public void Add(int step)
    {
        if (step > 0)
            count += step;
    }

    public int Total()
    {
        return count;
    }
}
"),
		new Sample("Basket", @"using System.Collections.Generic;

public class Basket
{
    private List<double> prices = new List<double>();

    public void Add(double price)
    {
        prices.Add(price);
    }

    public double Sum()
    {
        double total = 0;
        foreach (double price in prices)
            total += price;
        return total;
    }
}
"),
		new Sample("Greeter", @"public class Greeter
{
    public static string Greet(string name, int times)
    {
        string text = """";
        for (int i = 0; i < times; i++)
            text += ""Hello, "" + name + ""! "";
        return text;
    }
}
"),
	};

	/// <summary>
	/// The sample's code and the name of the file its conversion would be saved to: a .cpp file,
	/// or a .txt file when formatting is skipped (the unformatted text is not C++ yet).
	/// </summary>
	public static void GetSourceAndTarget(Sample sample, out string source, out string targetName, bool skipFormatting) {
		source = sample.Code;
		targetName = sample.Name + (skipFormatting ? ".txt" : ".cpp");
	}
}
