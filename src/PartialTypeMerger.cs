/*
 * Combines several partial declarations of one type into a single source text. The constructor
 * takes the first part, and each Merge call folds in another part's header pieces, directives,
 * leading lines, base types and body. Build then writes the usings, the opening namespace lines,
 * the leading lines, the header with merged bases and constraints, the joined bodies and the
 * closing braces. Build pops every entry off the namespace stack, so only its first call emits
 * namespace lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public sealed class PartialTypeMerger
{
	private readonly List<string> _usings;
	private readonly List<string> _leadingLines;
	/// <summary>
	/// Trimmed base type names in output order; a class base found later may be moved to the front.
	/// </summary>
	private readonly List<string> _baseTypes;
	private readonly Encoding _encoding;
	private readonly string _filePath;
	private readonly SourceFile _sourceFile;
	/// <summary>
	/// Copying a Stack through its constructor reverses it, so Build pops first the entry that was
	/// at the bottom of the stack passed in.
	/// </summary>
	private readonly Stack<string> _namespaces;
	private readonly List<string> _bodyLines;
	private string _declaration;
	private string _typeParameters;
	private string _constraints;
	/// <summary>
	/// Set once a non-interface base has been moved ahead of an interface; after that, new bases
	/// are only appended.
	/// </summary>
	private bool _classBaseFirst;

	public PartialTypeMerger(SourceFile sourceFile, string declaration, string typeParameters, string constraints, List<string> usings, List<string> leadingLines, string baseList, List<string> bodyLines, Stack<string> namespaces, string filePath, Encoding encoding)
	{
		_sourceFile = sourceFile;
		_declaration = declaration;
		_typeParameters = typeParameters;
		_constraints = constraints;
		_usings = new List<string>(usings);
		_leadingLines = new List<string>(leadingLines);
		_bodyLines = new List<string>(bodyLines);
		_namespaces = new Stack<string>(namespaces);
		_filePath = filePath;
		_encoding = encoding;

		_baseTypes = new List<string>();
		if (baseList.Length > 0)
		{
			foreach (var baseType in StringUtil.SplitTopLevel(baseList, ',', false))
				_baseTypes.Add(baseType.Trim());
		}
	}

	public void Merge(string declaration, string typeParameters, string constraints, List<string> usings, List<string> leadingLines, string baseList, List<string> bodyLines)
	{
		// The longest trimmed header wins, so modifiers written on only one part survive; for
		// example "public partial class A" replaces "partial class A".
		if (declaration.Trim().Length > _declaration.Trim().Length)
			_declaration = declaration;

		// Type parameters and constraints come from the first part that has them; later values are
		// ignored.
		if (_typeParameters.Length == 0)
			_typeParameters = typeParameters;

		if (_constraints.Length == 0)
			_constraints = constraints;

		foreach (var usingLine in usings)
		{
			// Blank lines are always appended; other lines, using directives too, only if new.
			if (usingLine.Length == 0 || !_usings.Contains(usingLine))
				_usings.Add(usingLine);
		}

		// Leading lines follow the same rule as usings: blanks always kept, other lines only if
		// new.
		foreach (var line in leadingLines)
		{
			if (line.Length == 0 || !_leadingLines.Contains(line))
				_leadingLines.Add(line);
		}

		if (baseList.Length > 0)
		{
			foreach (var baseType in StringUtil.SplitTopLevel(baseList, ',', false))
			{
				// A base type already listed by any earlier part is skipped, so repeated
				// interfaces appear once.
				if (!_baseTypes.Contains(baseType.Trim()))
				{
					if (!_classBaseFirst && _baseTypes.Count > 0)
					{
						int arity;
						// For a generic base such as "Base<int, string>", the text from the
						// matching '<' ("<int, string>") gives the arity used for the lookup;
						// non-generic names use 0.
						if (StringUtil.EndsWithToken(baseType, baseType.Length - 1, '>', true))
						{
							var closeIndex = baseType.LastIndexOf('>');
							var openIndex = Brackets.FindOpenAngle(baseType, closeIndex);
							if (openIndex > -1)
								arity = GenericArgs.Count(baseType.Substring(openIndex).TrimEnd());
							else
								arity = 0;
						}
						else
							arity = 0;

						ExprUtil.SplitBaseType(_baseTypes[0], out _, out string firstArguments);
						// When the current first entry is reported as an interface and the new
						// type is not, the new type goes to index 0 so the class base precedes the
						// interfaces, as C# requires.
						if (TypeLookup.IsInterface(_baseTypes[0], GenericArgs.Count(firstArguments)) && !TypeLookup.IsInterface(baseType, arity))
						{
							_baseTypes.Insert(0, baseType.Trim());
							_classBaseFirst = true;
						}
						else
							_baseTypes.Add(baseType.Trim());
					}
					else
						_baseTypes.Add(baseType.Trim());
				}
			}
		}

		// Build prefixes every element with a line break, so this element yields one blank line
		// between the bodies of two parts.
		_bodyLines.Add("\r\n");
		_bodyLines.AddRange(bodyLines);
	}

	public string Build(string context, out string filePath, out Encoding encoding)
	{
		// Captured before the loop empties the stack; the closing loop needs it.
		int namespaceCount = _namespaces.Count;

		var builder = new StringBuilder();

		foreach (var line in _usings)
			builder.Append("\r\n" + line);

		var depth = 0;
		while (_namespaces.Count > 0)
		{
			var namespaceName = _namespaces.Pop();
			depth++;

			string indent;
			// The outermost namespace is not indented; each deeper one is indented one level less
			// than its depth.
			if (depth == 1)
				indent = "";
			else
				indent = TextUtil.Indentation(depth - 1);

			builder.Append("\r\n" + indent + "namespace " + namespaceName);
			builder.Append("\r\n" + indent + "{");
		}

		if (_leadingLines.Count > 0)
		{
			// In Java mode a blank line separates a non-blank last directive from the leading
			// lines.
			if (App.IsCSharpToJava && _usings.Count > 0 && _usings[_usings.Count - 1].Length > 0)
				builder.Append("\r\n");
			foreach (var line in _leadingLines)
				builder.Append("\r\n" + line);
		}

		builder.Append("\r\n" + _declaration);
		builder.Append(_typeParameters);

		var typeIndent = StringUtil.GetIndent(_declaration);
		if (_baseTypes.Count > 0)
		{
			builder.Append(": ");

			for (var index = 0; index < _baseTypes.Count; index++)
			{
				if (index > 0)
					builder.Append(", ");

				builder.Append(_baseTypes[index]);
			}
		}

		builder.Append(_constraints);

		builder.Append("\r\n" + typeIndent + "{");
		foreach (var line in _bodyLines)
			builder.Append("\r\n" + line);
		builder.Append("\r\n" + typeIndent + "}");

		// Closes innermost first: with two namespaces, the first brace is indented one level and
		// the last has no indent, mirroring the opening lines.
		for (var index = 1; index <= namespaceCount; index++)
		{
			string indent;
			if (index == namespaceCount)
				indent = "";
			else
				indent = TextUtil.Indentation(namespaceCount - index);
			builder.Append("\r\n" + indent + "}");
		}

		filePath = _filePath;
		encoding = _encoding;

		// The text begins with a line break, because every piece is prefixed with one.
		return builder.ToString();
	}
}
