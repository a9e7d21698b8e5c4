internal static class TypeLocations {
	// The namespace of a known type, or "".
	public static string NamespaceOf(string typeName) {
		return SymbolTable.Current.FindType(typeName)?.Namespace ?? "";
	}

	// The types a known type is nested in ("Outer" for Outer.Inner), or "".
	public static string EnclosingTypesOf(string typeName) {
		string name = SymbolTable.Current.FindType(typeName)?.QualifiedName ?? "";
		return name.Substring(0, System.Math.Max(name.LastIndexOf('.'), 0));
	}
}
