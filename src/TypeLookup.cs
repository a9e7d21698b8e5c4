internal static class TypeLookup
{
	// By the kind the symbol tables know; for an unknown type, by the naming rule IName.
	public static bool IsInterface(string name, int arity)
	{
		name = name.Trim();
		if (name.IndexOf('<') > 0)
			name = name.Substring(0, name.IndexOf('<'));
		TypeRecord type = SymbolTable.Current.FindType(name, arity);
		if (type != null)
			return type.Kind == TypeKind.InterfaceType;
		name = name.Substring(name.LastIndexOf('.') + 1);
		return name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]);
	}
}
