/*
 * Named, indexed container that collects TypeReplacement entries in insertion order; Add appends
 * to the exposed Replacements list.
 */
using System;
using System.Collections.Generic;

internal sealed class TypeReplacementGroup : CodeElement
{
	public int Index { get; }
	public string Name { get; }
	public List<TypeReplacement> Replacements { get; } = new List<TypeReplacement>();

	public TypeReplacementGroup(string name, int index)
	{
		Name = name;
		Index = index;
	}

	public void Add(TypeReplacement replacement)
	{
		Replacements.Add(replacement);
	}
}
