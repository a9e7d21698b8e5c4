// Where an unqualified member name is looked up: in its class, or at any scope of the file.
internal enum Scope {
	Global,
	ClassLevel
}
