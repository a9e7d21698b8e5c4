/// <summary>
/// Classifies a type name as Value when CppHelper.IsValueType, called with false, accepts it, and
/// as Object otherwise.
/// </summary>
internal static class TypeClassifier
{
	public static TypeCategory Classify(string typeName)
	{
		return CppHelper.IsValueType(typeName, false) ? TypeCategory.Value : TypeCategory.Object;
	}
}
