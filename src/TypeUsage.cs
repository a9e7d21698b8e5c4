/*
 * Registers C++ type declarations for types the converted code uses. Each type name is split into
 * a base name and its type arguments, and each distinct pair is reported to HeaderWriter once.
 */
using System.Collections.Generic;

internal static class TypeUsage
{
  private static readonly HashSet<string> usedTypes = new HashSet<string>();

  public static void Register(string typeName)
  {
    ExprUtil.SplitType(typeName, out string name, out string typeArguments, out _);
    // Empty names and built-in kinds are skipped.
    if (name.Length == 0 || TypeResolver.GetBuiltInKind(name) != BuiltInType.None)
    {
      return;
    }
    string cppType = TypeMapper.ToCpp(name);
    // Mapped framework types (std::...) and primitives need no declaration of their own.
    if (cppType != name.Replace(".", "::"))
    {
      return;
    }
    // HashSet.Add returns false on a repeat, so HeaderWriter sees each name-plus-arguments pair
    // only once.
    if (usedTypes.Add(cppType + typeArguments))
    {
      HeaderWriter.RegisterTypeUsage(cppType, GenericArgs.Count(typeArguments));
    }
  }
}
