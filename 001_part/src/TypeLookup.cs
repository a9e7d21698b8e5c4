/// <summary>
/// What the conversion knows of a type named in a base list.
/// </summary>
internal static class TypeLookup
{
	// By the declared or loaded type's kind; for an unknown type, by the naming rule IName.
	public static bool IsInterface(string name, int arity)
	{
		name = name.Trim();
		if (name.IndexOf('<') > 0)
			name = name.Substring(0, name.IndexOf('<'));
		TypeRecord type = SymbolTable.Current.FindType(name, arity);
		if (type != null)
			return type.Kind == TypeKind.InterfaceType;
		string kind = SymbolTables.Instance.GetTypeKind(arity > 0 ? name + "`" + arity : name);
		if (kind.Length > 0)
			return kind == "interface";
		name = name.Substring(name.LastIndexOf('.') + 1);
		return name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]);
	}
}
