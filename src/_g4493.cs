using System.Collections.Generic;
using System.Text;

// The generic type of a member (a type parameter of its owner) and the type it stands for.
internal sealed class _g4493 {
	public readonly string _g4528, Key, _g4529, _g468;
	public readonly _g935 _g4345;
	// Qualified only when Options._g867._g877 allows it; only where written with type arguments.
	public readonly bool _g4523, _g4527;

	public _g4493(string typeName, string key, string typeArguments, string arraySuffix, bool option1, bool option2, bool option3, bool option4, _g935 source, bool isGeneric, bool needsTypeArguments) {
		_g4528 = typeName;
		Key = key;
		_g4529 = typeArguments;
		_g468 = arraySuffix;
		_g4345 = source;
		_g4523 = isGeneric;
		_g4527 = needsTypeArguments;
	}

	// Writes the type for its key in the call's explicit type arguments ("Get<T>(" gives "Get<int>(").
	public static void _g4543(_g4493 type, ref string code, ref int leftParenPos, ref int rightParenPos, List<string> lines, int lineIndex, ref int position, StringBuilder output, MainPass commands) {
		int at = StringUtil.CharBefore(code, leftParenPos - 1) == '>' ? Brackets.FindOpenAngle(code, code.LastIndexOf('>', leftParenPos)) : -1;
		while (at > -1 && (at = StringUtil.IndexOfWord(code, type.Key, at + 1, true)) > -1 && at < leftParenPos) {
			new TypeReplacement(type.Key, at, type.Key.Length, type._g4528 + type._g4529 + type._g468, -1, false, false).Apply("");
		}
		int length = code.Length;
		TypeMapper.Instance.ApplyReplacements(ref code);
		leftParenPos += code.Length - length;
		rightParenPos += code.Length - length;
	}
}
