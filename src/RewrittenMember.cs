// The member whose uses ConverterParameters rewrites.
internal sealed class RewrittenMember {
	public readonly string Name;
	public readonly bool IsMethod, ClassOnly, IsType, IsStatic, IsVariadic;
	public readonly int ParameterCount, VariadicIndex;
	public string Namespace { get; private set; } = "";
	public string QualifiedName { get; private set; } = "";

	// isMethod: uses are calls; classOnly: reached only through its class; variadicIndex: the params parameter.
	public RewrittenMember(string name, bool isMethod, bool classOnly, bool isType, int parameterCount, int variadicIndex, bool parameterOption, bool isStatic, bool isVariadic) {
		Name = name;
		IsMethod = isMethod;
		ClassOnly = classOnly;
		IsType = isType;
		ParameterCount = parameterCount;
		VariadicIndex = variadicIndex;
		IsStatic = isStatic;
		IsVariadic = isVariadic;
	}

	public bool VariadicIsLast => IsVariadic && VariadicIndex == ParameterCount - 1;

	public void SetQualifiedName(string namespaceName, string qualifiedName) {
		Namespace = namespaceName;
		QualifiedName = qualifiedName;
	}
}
