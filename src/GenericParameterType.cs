using System.Collections.Generic;
using System.Text;

// The generic type of a member (a type parameter of its owner) and the type it stands for.
internal sealed class GenericParameterType {
	public readonly string TypeName, Key, TypeArguments, ArraySuffix;
	public readonly TypeParameterIndex TypeParameter;
	// Qualified only when Options.Qualification.QualifyGenericTypes allows it; only where written with type arguments.
	public readonly bool IsGeneric, NeedsTypeArguments;

	public GenericParameterType(string typeName, string key, string typeArguments, string arraySuffix, bool option1, bool option2, bool option3, bool option4, TypeParameterIndex source, bool isGeneric, bool needsTypeArguments) {
		TypeName = typeName;
		Key = key;
		TypeArguments = typeArguments;
		ArraySuffix = arraySuffix;
		TypeParameter = source;
		IsGeneric = isGeneric;
		NeedsTypeArguments = needsTypeArguments;
	}

	// Writes the type for its key in the call's explicit type arguments ("Get<T>(" gives "Get<int>(").
	public static void WriteTypeArguments(GenericParameterType type, ref string code, ref int leftParenPos, ref int rightParenPos, List<string> lines, int lineIndex, ref int position, StringBuilder output, MainPass commands) {
		int at = StringUtil.CharBefore(code, leftParenPos - 1) == '>' ? Brackets.FindOpenAngle(code, code.LastIndexOf('>', leftParenPos)) : -1;
		while (at > -1 && (at = StringUtil.IndexOfWord(code, type.Key, at + 1, true)) > -1 && at < leftParenPos) {
			new TypeReplacement(type.Key, at, type.Key.Length, type.TypeName + type.TypeArguments + type.ArraySuffix, -1, false, false).Apply("");
		}
		int length = code.Length;
		TypeMapper.Instance.ApplyReplacements(ref code);
		leftParenPos += code.Length - length;
		rightParenPos += code.Length - length;
	}
}
