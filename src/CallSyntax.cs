using System.Linq;
using System.Collections.Generic;
using System.Text;

internal static class CallSyntax {
	// The '(' of the call named at namePos, after any type arguments, or -1; objectText: the type
	// arguments of the receiver's type.
	public static int OpenParen(string code, int namePos, string name, out string objectText) {
		objectText = SymbolTable.Current.FindVariable(Receiver(code, namePos))?.TypeInfo?.TypeArguments ?? "";
		int i = code.Length - code.Substring(namePos + name.Length).TrimStart().Length;
		if (i < code.Length && code[i] == '<') {
			i = Brackets.FindCloseAngle(code, i) + 1;
		}
		return i > 0 && i < code.Length && code[i] == '(' ? i : -1;
	}

	public static int OpenParen(string code, int namePos, string name) {
		return OpenParen(code, namePos, name, out _);
	}

	// The operand before a ".", "->" or "::" that precedes namePos, or "".
	public static string Receiver(string code, int namePos) {
		string before = code.Substring(0, namePos).TrimEnd();
		string separator = new[] { ".", "->", "::" }.FirstOrDefault(before.EndsWith);
		return separator == null ? "" : ExprUtil.OperandBefore(before, before.Length - separator.Length, OperandOptions.None).Trim();
	}

	// Puts the declaration before the statement; reparsed: the line itself changed.
	public static void InsertBeforeStatement(ref string code, StatementContext context, StringBuilder output, string declaration, List<string> lines, int index, out bool reparsed, MainPass state, string assignment, string extra) {
		string old = code;
		ExprUtil.InsertBefore(ref code, context, output, declaration, lines, index, out _, state, assignment, extra);
		reparsed = code != old;
	}
}
