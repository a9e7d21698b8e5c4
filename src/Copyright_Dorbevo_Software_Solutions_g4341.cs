using System.Collections.Generic;

// A parameter of a method whose calls ConverterParameters rewrites. For each call its type is reset
// to the declared one, then takes the type arguments of the call's object in place of the owner's
// type parameters.
internal sealed class Copyright_Dorbevo_Software_Solutions_g4341 {
	private readonly string declared;
	private readonly List<TypeReplacement> sites = new List<TypeReplacement>();
	private string typeName, typeArguments, arraySuffix;

	public Copyright_Dorbevo_Software_Solutions_g4341(VariableRecord parameter, List<string> typeParameters) {
		declared = parameter.TypeInfo.TypeName + parameter.TypeInfo.TypeArguments + parameter.TypeInfo.ArraySuffix;
		IsParams = parameter.Flags.IsParams;
		for (int i = 0; i < typeParameters.Count; i++) {
			for (int at = -1; (at = StringUtil.IndexOfWord(declared, typeParameters[i], at + 1, true)) > -1;) {
				sites.Add(new TypeReplacement(typeParameters[i], at, typeParameters[i].Length, typeParameters[i], i, false, false));
			}
		}
		_g4345._g828 = typeParameters.IndexOf(declared);
		_g4348();
	}

	public bool IsParams { get; }
	public string Copyright_Dorbevo_Software_Solutions_g466 => typeName;
	public string Copyright_Dorbevo_Software_Solutions_g846 => typeArguments;
	public string _g468 => arraySuffix;
	public _g935 _g4345 { get; } = new _g935();
	public Copyright_Dorbevo_Software_Solutions_g4546 _g4347 => new Copyright_Dorbevo_Software_Solutions_g4546(typeName, typeArguments, arraySuffix);
	public Copyright_Dorbevo_Software_Solutions_g4341 _g939 => (Copyright_Dorbevo_Software_Solutions_g4341) MemberwiseClone();

	public void _g4348() {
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
