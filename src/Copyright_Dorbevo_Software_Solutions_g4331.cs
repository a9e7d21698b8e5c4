using System.Collections.Generic;

// A method of a type the symbol table read (ConverterParameters.FromMethod).
internal sealed class Copyright_Dorbevo_Software_Solutions_g4331 {
	private readonly VariableRecord member;
	private readonly TypeRecord owner;

	public Copyright_Dorbevo_Software_Solutions_g4331(VariableRecord member, TypeRecord owner) {
		this.member = member;
		this.owner = owner;
		foreach (VariableRecord parameter in member.Parameters) {
			_g158.Add(new Copyright_Dorbevo_Software_Solutions_g4341(parameter, owner.TypeParameters));
		}
		int count = _g158.Count;
		bool variadic = count > 0 && _g158[count - 1].IsParams;
		_g157 = new Copyright_Dorbevo_Software_Solutions_g451(_g149, member.Flags.IsMethod, false, false, count, variadic ? count - 1 : -1, false, _g150, variadic);
	}

	// The name as the line has it by now, a C++ keyword renamed.
	public string _g149 => member.CppName;
	public bool _g150 => member.Flags.IsStatic;
	public string _g152 => owner.Name;
	// Called without a receiver inside its type; qualified with namespace or type only if a type.
	public bool _g154 => true;
	public bool _g159 => false;
	public bool _g160 => false;
	public Copyright_Dorbevo_Software_Solutions_g451 _g157 { get; }
	public List<Copyright_Dorbevo_Software_Solutions_g4341> _g158 { get; } = new List<Copyright_Dorbevo_Software_Solutions_g4341>();

	// The member's type when it is a type parameter of its owner, else "". A static member's type
	// does not follow an object's type arguments.
	public void _g165(out string typeName, out string typeArguments, out string arraySuffix, out bool isStatic) {
		TypeRecord type = owner.TypeParameters.Contains(member.TypeInfo?.TypeName) ? member.TypeInfo : new TypeRecord("", "", "", "");
		typeName = type.TypeName;
		typeArguments = type.TypeArguments;
		arraySuffix = type.ArraySuffix;
		isStatic = _g150;
	}
}
