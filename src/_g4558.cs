// Why a member's uses take a replacement name.
internal enum _g4558 {
	None,
	CppKeyword
}
