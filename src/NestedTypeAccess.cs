using System.Collections.Generic;
using System.Text;

internal static class NestedTypeAccess {
	// A type named through its enclosing type ("Outer.Inner") is reached with "::".
	public static void UseScopeOperator(ref string code, string name, ref int leftParenPos, ref int namePos, ref int rightParenPos, string leftOperand, List<string> lines, ref int position, StringBuilder output, bool isStatic, MainPass commands) {
		if (leftOperand.Length > 0 && code[namePos - 1] == '.') {
			code = TextUtil.ReplaceAt(code, namePos - 1, 1, "::");
			namePos++;
			leftParenPos++;
			rightParenPos++;
		}
	}
}
