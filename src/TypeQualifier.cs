internal static class TypeQualifier {
	// Writes the namespace and enclosing types before the type at namePos unless it is qualified.
	public static void Qualify(ref string code, string name, string typeName, string namespaceName, int namePos) {
		string qualifier = (namespaceName + "." + typeName + ".").TrimStart('.').Replace("..", ".").Replace(".", "::");
		if (CallSyntax.Receiver(code, namePos).Length == 0) {
			code = code.Insert(namePos, qualifier);
		}
	}
}
