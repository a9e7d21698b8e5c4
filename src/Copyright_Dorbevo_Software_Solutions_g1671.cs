internal static class Copyright_Dorbevo_Software_Solutions_g1671 {
	// Whether the name at namePos is written with type arguments ("Box<int>").
	public static bool _g1674(string code, string name, int namePos) {
		return StringUtil.CharAfter(code, namePos + name.Length) == '<';
	}
}
