using System.Globalization;

// The parameter type an argument is passed as.
internal sealed class Copyright_Dorbevo_Software_Solutions_g4546 {
	private readonly string typeName;

	public Copyright_Dorbevo_Software_Solutions_g4546(string typeName, string typeArguments, string arraySuffix) {
		this.typeName = typeName + typeArguments + arraySuffix;
	}

	// A decimal literal passed as float gets its "f", as a braced list does not narrow.
	public bool _g4554(ref string argument, bool option) {
		bool isDouble = typeName == "float" && argument.Contains(".") && double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
		argument += isDouble ? "f" : "";
		return isDouble;
	}
}
