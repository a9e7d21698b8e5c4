/*
 * Immutable pairing of a name with an integer index.
 */
using System;

internal sealed class NamedIndex
{
	public string Name { get; }
	public int Index { get; }
	public NamedIndex(string name, int index)
	{
		Name = name;
		Index = index;
	}
}
