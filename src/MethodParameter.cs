using System.Collections.Generic;

// A parameter of a method whose calls ConverterParameters rewrites. For each call its type is reset
// to the declared one, then takes the type arguments of the call's object in place of the owner's
// type parameters.
internal sealed class MethodParameter {
	private readonly string declared;
	private readonly List<TypeReplacement> sites = new List<TypeReplacement>();
	private string typeName, typeArguments, arraySuffix;

	public MethodParameter(VariableRecord parameter, List<string> typeParameters) {
		declared = parameter.TypeInfo.TypeName + parameter.TypeInfo.TypeArguments + parameter.TypeInfo.ArraySuffix;
		IsParams = parameter.Flags.IsParams;
		for (int i = 0; i < typeParameters.Count; i++) {
			for (int at = -1; (at = StringUtil.IndexOfWord(declared, typeParameters[i], at + 1, true)) > -1;) {
				sites.Add(new TypeReplacement(typeParameters[i], at, typeParameters[i].Length, typeParameters[i], i, false, false));
			}
		}
		TypeParameter.Index = typeParameters.IndexOf(declared);
		Reset();
	}

	public bool IsParams { get; }
	public string TypeName => typeName;
	public string TypeArguments => typeArguments;
	public string ArraySuffix => arraySuffix;
	public TypeParameterIndex TypeParameter { get; } = new TypeParameterIndex();
	public ParameterType ParameterType => new ParameterType(typeName, typeArguments, arraySuffix);
	public MethodParameter Copy => (MethodParameter) MemberwiseClone();

	public void Reset() {
		Resolve("");
	}

	// objectTypeArguments: those of the call's object, such as "<int>".
	public void Resolve(string objectTypeArguments) {
		string text = declared;
		sites.ForEach(site => site.Apply(objectTypeArguments));
		TypeMapper.Instance.ApplyReplacements(ref text);
		ExprUtil.SplitType(text, out typeName, out typeArguments, out arraySuffix);
	}
}
