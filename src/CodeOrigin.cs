// The framework's code ("System." namespaces) or the project's.
internal enum CodeOrigin {
	SystemAssemblyCode,
	UserCode
}
