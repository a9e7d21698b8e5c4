internal static class TypeNames {
	// A type name without namespace, type arguments or array suffix.
	public static string ShortName(string typeName) {
		ExprUtil.SplitType(typeName, out string name, out _, out _);
		return name.Substring(name.LastIndexOf('.') + 1);
	}
}
