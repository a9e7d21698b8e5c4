// The index of the type parameter a generic type names, or -1.
internal sealed class _g935 {
	public int _g828 = -1;

	public _g935() {
	}

	// key names a type parameter of the type being converted.
	public _g935(string key, string namespaceName) {
		_g828 = SymbolTable.Current.CurrentType?.TypeParameters.IndexOf(key) ?? -1;
	}
}
