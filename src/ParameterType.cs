using System.Globalization;

// The parameter type an argument is passed as.
internal sealed class ParameterType {
	private readonly string typeName;

	public ParameterType(string typeName, string typeArguments, string arraySuffix) {
		this.typeName = typeName + typeArguments + arraySuffix;
	}

	// A decimal literal passed as float gets its "f", as a braced list does not narrow.
	public bool Fit(ref string argument, bool option) {
		bool isDouble = typeName == "float" && argument.Contains(".") && double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
		argument += isDouble ? "f" : "";
		return isDouble;
	}
}
