internal static class ArgumentTypes {
	// The type of a variable or std::vector literal, split; false when not known.
	public static bool TryGetType(string expression, out string typeName, out string typeArguments, out string arraySuffix, bool option1, bool option2) {
		TypeRecord type = SymbolTable.Current.FindVariable(expression)?.TypeInfo;
		string text = type != null ? type.TypeName + type.TypeArguments + type.ArraySuffix : expression.StartsWith("std::vector<") ? expression.Substring(0, Brackets.FindCloseAngle(expression, 11) + 1) : "";
		ExprUtil.SplitType(text, out typeName, out typeArguments, out arraySuffix);
		return text.Length > 0;
	}
}
