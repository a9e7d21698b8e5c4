/*
 * Records one type-name replacement at a text position and length, and hands it to
 * TypeMapper.Instance when Apply is called, optionally substituting one of the supplied generic
 * arguments for TypeName. The constructor also sets an object-type flag from TypeName.
 */
using System;

internal sealed class TypeReplacement
{
	private readonly string _name;
	private readonly int _length;
	private readonly bool _isQualified;
	private readonly int _argumentIndex;
	private readonly bool _isDeclaration;
	private readonly bool _isObjectType;
	private readonly int _position;

	public string TypeName { get; }

	public TypeReplacement(string name, int position, int length, string typeName, int argumentIndex, bool isQualified, bool isDeclaration)
	{
		_name = name;
		_position = position;
		_length = length;
		TypeName = typeName;
		_argumentIndex = argumentIndex;
		_isQualified = isQualified;
		_isDeclaration = isDeclaration;

		// In VB mode a name ending in ')' skips classification; in other modes names ending in '>'
		// or ']' do.
		if (App.IsCSharpToVb)
		{
			if (!TextUtil.EndsWithChar(TypeName, ')'))
				_isObjectType = TypeClassifier.Classify(TypeName) == TypeCategory.Object;
			else
				_isObjectType = false;
		}
		else
		{
			if (!TextUtil.EndsWithChar(TypeName, '>') && !TextUtil.EndsWithChar(TypeName, ']'))
				_isObjectType = TypeClassifier.Classify(TypeName) == TypeCategory.Object;
			else
				_isObjectType = false;
		}
	}

	public void Apply(string typeArguments)
	{
		var typeName = TypeName;

		// An index of -1 keeps TypeName. Otherwise, for index 1 and "<int, string>", the second
		// split entry is used; with too few entries, TypeName stays.
		if (_argumentIndex > -1 && typeArguments.Length > 0)
		{
			var arguments = GenericArgs.Split(typeArguments);

			if (arguments.Count > _argumentIndex)
				typeName = arguments[_argumentIndex];
		}

		TypeMapper.Instance.AddReplacement(_position, _length, _name, typeName, _isQualified);
	}

	public bool IsAt(int position)
	{
		return _position == position;
	}

	public bool IsNamed(string name)
	{
		return _name == name;
	}

	public void AdjustReference(ref string text, string replacement, ref int start, ref int end)
	{
		return;
	}

	public void AdjustText(ref string text, bool force = false)
	{
		return;
	}
}
