internal static class TypeArgumentUse {
	// Whether the name at namePos is written with type arguments ("Box<int>").
	public static bool HasTypeArguments(string code, string name, int namePos) {
		return StringUtil.CharAfter(code, namePos + name.Length) == '<';
	}
}
