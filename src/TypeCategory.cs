// A value type, or an object (reference) type that C++ holds through a pointer.
internal enum TypeCategory
{
	Value,
	Object
}
