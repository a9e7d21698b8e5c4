using System.Collections.Generic;

// A method of a type the symbol table read (ConverterParameters.FromMethod).
internal sealed class KnownMethod {
	private readonly VariableRecord member;
	private readonly TypeRecord owner;

	public KnownMethod(VariableRecord member, TypeRecord owner) {
		this.member = member;
		this.owner = owner;
		foreach (VariableRecord parameter in member.Parameters) {
			Parameters.Add(new MethodParameter(parameter, owner.TypeParameters));
		}
		int count = Parameters.Count;
		bool variadic = count > 0 && Parameters[count - 1].IsParams;
		Member = new RewrittenMember(Name, member.Flags.IsMethod, false, false, count, variadic ? count - 1 : -1, false, IsStatic, variadic);
	}

	// The name as the line has it by now, a C++ keyword renamed.
	public string Name => member.CppName;
	public bool IsStatic => member.Flags.IsStatic;
	public string OwnerName => owner.Name;
	// Called without a receiver inside its type; qualified with namespace or type only if a type.
	public bool AllowGlobalScope => true;
	public bool QualifyWithNamespace => false;
	public bool QualifyWithType => false;
	public RewrittenMember Member { get; }
	public List<MethodParameter> Parameters { get; } = new List<MethodParameter>();

	// The member's type when it is a type parameter of its owner, else "". A static member's type
	// does not follow an object's type arguments.
	public void GetGenericType(out string typeName, out string typeArguments, out string arraySuffix, out bool isStatic) {
		TypeRecord type = owner.TypeParameters.Contains(member.TypeInfo?.TypeName) ? member.TypeInfo : new TypeRecord("", "", "", "");
		typeName = type.TypeName;
		typeArguments = type.TypeArguments;
		arraySuffix = type.ArraySuffix;
		isStatic = IsStatic;
	}
}
