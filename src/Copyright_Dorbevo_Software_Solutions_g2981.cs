internal static class Copyright_Dorbevo_Software_Solutions_g2981 {
	// The namespace of a known type, or "".
	public static string _g3000(string typeName) {
		return SymbolTable.Current.FindType(typeName)?.Namespace ?? "";
	}

	// The types a known type is nested in ("Outer" for Outer.Inner), or "".
	public static string _g3003(string typeName) {
		string name = SymbolTable.Current.FindType(typeName)?.QualifiedName ?? "";
		return name.Substring(0, System.Math.Max(name.LastIndexOf('.'), 0));
	}
}
