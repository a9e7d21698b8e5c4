internal static class TargetNamespace {
	// The namespace the converted code is put in, or "".
	public static string Name { get; set; } = "";
}
