// The index of the type parameter a generic type names, or -1.
internal sealed class TypeParameterIndex {
	public int Index = -1;

	public TypeParameterIndex() {
	}

	// key names a type parameter of the type being converted.
	public TypeParameterIndex(string key, string typeArguments) {
		Index = SymbolTable.Current.CurrentType?.TypeParameters.IndexOf(key) ?? -1;
	}
}
