using System.Linq;
using System.Collections.Generic;

internal static class MemberUses {
	// Finds the use of member at namePos (name is the member, or "this", "base" or a type before
	// ".member"): the receiver before it, the parentheses a method's call must have, and the
	// receiver's type arguments.
	public static bool FindUse(string code, string name, int namePos, RewrittenMember member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText) {
		leftOperand = CallSyntax.Receiver(code, namePos);
		objectText = "";
		leftParenPos = rightParenPos = -1;
		int memberPos = name == member.Name ? namePos : StringUtil.IndexOfWord(code, member.Name, namePos + name.Length, true);
		if (memberPos == -1 || (memberPos > namePos && !new[] { ".", "->", "::" }.Contains(code.Substring(namePos + name.Length, memberPos - namePos - name.Length).Trim()))) {
			return false;
		}
		leftParenPos = CallSyntax.OpenParen(code, memberPos, member.Name, out objectText);
		rightParenPos = leftParenPos > -1 ? Brackets.FindClose(code, leftParenPos) : -1;
		return !member.IsMethod || rightParenPos > -1;
	}

	// Whether the use names this project member: no receiver, this or base inside its type (or one
	// nested in it), its type for a static member, a variable of its type for an instance member.
	// The parameters then take the types of this call.
	public static bool NamesMember(string code, string name, int namePos, Scope scope, bool isStatic, string namespaceName, int namespaceId, List<string> enclosingTypes, string leftOperand, string context, RewrittenMember member, bool option, CodeOrigin assemblyCode, IReadOnlyList<MethodParameter> parameters, bool changesApplied, bool changesPending, bool option2, bool option3) {
		TypeRecord type = SymbolTable.Current.FindVariable(leftOperand)?.TypeInfo;
		bool found = leftOperand.Length == 0 || leftOperand == Keywords.This || leftOperand == Keywords.Base ? ClassContext.Current.QualifiedName.Split('.').Any(enclosingTypes.Contains)
			: enclosingTypes.Contains(leftOperand) ? isStatic : !isStatic && type != null && enclosingTypes.Contains(type.OriginalTypeName);
		if (found && assemblyCode == CodeOrigin.UserCode) {
			parameters?.ToList().ForEach(parameter => parameter.Resolve(type?.TypeArguments ?? ""));
			return true;
		}
		return false;
	}
}
