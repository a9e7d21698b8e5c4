/// <summary>
/// A short C# program shipped with the window to show a conversion.
/// </summary>
internal sealed class Sample {
	public Sample(string name, string code) {
		Name = name;
		Code = code;
	}

	public string Name { get; }
	public string Code { get; }

	public override string ToString() => Name;
}
