using System.Collections.Generic;

internal static class CallTypes {
	private static readonly List<string> namespaces = new List<string>();

	// The call's explicit type arguments ("Get<int>(" gives "<int>"), or "".
	public static string ExplicitTypeArguments(string code, int namePos, int rightParenPos, IReadOnlyList<MethodParameter> parameters) {
		int open = Brackets.FindOpen(code, rightParenPos);
		int angle = open > 0 && code[open - 1] == '>' ? Brackets.FindOpenAngle(code, open - 1) : -1;
		return angle > -1 ? code.Substring(angle, open - angle) : "";
	}

	// The argument of objectText ("<int, string>") at the index of the type parameter source names.
	public static bool ArgumentForTypeParameter(string objectText, TypeParameterIndex source, string leftOperand, ref string typeName, ref string typeArguments, ref string arraySuffix, bool option) {
		string argument = GenericArgs.GetArgument(objectText, source.Index);
		if (argument.Length > 0) {
			ExprUtil.SplitType(argument, out typeName, out typeArguments, out arraySuffix);
		}
		return argument.Length > 0;
	}

	// A number for the namespace, the same during a run.
	public static int NamespaceNumber(string namespaceKey) {
		if (!namespaces.Contains(namespaceKey)) {
			namespaces.Add(namespaceKey);
		}
		return namespaces.IndexOf(namespaceKey);
	}
}
