// The member whose uses ConverterParameters rewrites.
internal sealed class Copyright_Dorbevo_Software_Solutions_g451 {
	public readonly string _g452;
	public readonly bool _g453, _g454, _g455, Copyright_Dorbevo_Software_Solutions_g456, Copyright_Dorbevo_Software_Solutions_g461;
	public readonly int _g458, _g459;
	public string Namespace { get; private set; } = "";
	public string QualifiedName { get; private set; } = "";

	// isMethod: uses are calls; classOnly: reached only through its class; variadicIndex: the params parameter.
	public Copyright_Dorbevo_Software_Solutions_g451(string name, bool isMethod, bool classOnly, bool isType, int parameterCount, int variadicIndex, bool parameterOption, bool isStatic, bool isVariadic) {
		_g452 = name;
		_g453 = isMethod;
		_g454 = classOnly;
		_g455 = isType;
		_g458 = parameterCount;
		_g459 = variadicIndex;
		Copyright_Dorbevo_Software_Solutions_g456 = isStatic;
		Copyright_Dorbevo_Software_Solutions_g461 = isVariadic;
	}

	public bool _g460 => Copyright_Dorbevo_Software_Solutions_g461 && _g459 == _g458 - 1;

	public void _g464(string namespaceName, string qualifiedName) {
		Namespace = namespaceName;
		QualifiedName = qualifiedName;
	}
}
