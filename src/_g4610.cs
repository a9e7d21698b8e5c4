internal static class _g4610 {
	// A type name without namespace, type arguments or array suffix.
	public static string Copyright_Dorbevo_Software_Solutions_g4616(string typeName) {
		ExprUtil.SplitType(typeName, out string name, out _, out _);
		return name.Substring(name.LastIndexOf('.') + 1);
	}
}
