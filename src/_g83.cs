internal static class _g83 {
	// The namespace the converted code is put in, or "".
	public static string _g85 { get; set; } = "";
}
