// Why a member's uses take a replacement name.
internal enum ReplacementReason {
	None,
	CppKeyword
}
