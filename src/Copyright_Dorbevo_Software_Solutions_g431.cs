// The framework's code ("System." namespaces) or the project's.
internal enum Copyright_Dorbevo_Software_Solutions_g431 {
	SystemAssemblyCode,
	UserCode
}
