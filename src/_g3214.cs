internal static class _g3214 {
	// Writes the namespace and enclosing types before the type at namePos unless it is qualified.
	public static void Copyright_Dorbevo_Software_Solutions_g3221(ref string code, string name, string typeName, string namespaceName, int namePos) {
		string qualifier = (namespaceName + "." + typeName + ".").TrimStart('.').Replace("..", ".").Replace(".", "::");
		if (_g3560.Receiver(code, namePos).Length == 0) {
			code = code.Insert(namePos, qualifier);
		}
	}
}
