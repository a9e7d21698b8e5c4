using System.Linq;
using System.Collections.Generic;

internal static class _g3083 {
	// Finds the use of member at namePos (name is the member, or "this", "base" or a type before
	// ".member"): the receiver before it, the parentheses a method's call must have, and the
	// receiver's type arguments.
	public static bool Copyright_Dorbevo_Software_Solutions_g3091(string code, string name, int namePos, Copyright_Dorbevo_Software_Solutions_g451 member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText) {
		leftOperand = _g3560.Receiver(code, namePos);
		objectText = "";
		leftParenPos = rightParenPos = -1;
		int memberPos = name == member._g452 ? namePos : StringUtil.IndexOfWord(code, member._g452, namePos + name.Length, true);
		if (memberPos == -1 || (memberPos > namePos && !new[] { ".", "->", "::" }.Contains(code.Substring(namePos + name.Length, memberPos - namePos - name.Length).Trim()))) {
			return false;
		}
		leftParenPos = _g3560._g3595(code, memberPos, member._g452, out objectText);
		rightParenPos = leftParenPos > -1 ? Brackets.FindClose(code, leftParenPos) : -1;
		return !member._g453 || rightParenPos > -1;
	}

	// Whether the use names this project member: no receiver, this or base inside its type (or one
	// nested in it), its type for a static member, a variable of its type for an instance member.
	// The parameters then take the types of this call.
	public static bool _g3095(string code, string name, int namePos, Scope scope, bool isStatic, string namespaceName, int namespaceId, List<string> enclosingTypes, string leftOperand, string context, Copyright_Dorbevo_Software_Solutions_g451 member, bool option, Copyright_Dorbevo_Software_Solutions_g431 assemblyCode, IReadOnlyList<Copyright_Dorbevo_Software_Solutions_g4341> parameters, bool changesApplied, bool changesPending, bool option2, bool option3) {
		TypeRecord type = SymbolTable.Current.FindVariable(leftOperand)?.TypeInfo;
		bool found = leftOperand.Length == 0 || leftOperand == Keywords.This || leftOperand == Keywords.Base ? ClassContext.Current.QualifiedName.Split('.').Any(enclosingTypes.Contains)
			: enclosingTypes.Contains(leftOperand) ? isStatic : !isStatic && type != null && enclosingTypes.Contains(type.OriginalTypeName);
		if (found && assemblyCode == Copyright_Dorbevo_Software_Solutions_g431.UserCode) {
			parameters?.ToList().ForEach(parameter => parameter.Resolve(type?.TypeArguments ?? ""));
			return true;
		}
		return false;
	}
}
