using System.Collections.Generic;

/// <summary>
/// Reads type argument lists, given with or without their angle brackets: "<int, List<string>>"
/// and "int, List<string>" both hold two arguments.
/// </summary>
internal static class GenericArgs
{
  public static List<string> Split(string typeArguments)
  {
    var arguments = new List<string>();
    string inner = (typeArguments ?? "").Trim();
    if (inner.StartsWith("<") && Brackets.FindCloseAngle(inner, 0) == inner.Length - 1)
    {
      inner = inner.Substring(1, inner.Length - 2).Trim();
    }
    if (inner.Length == 0)
    {
      return arguments;
    }
    foreach (string part in StringUtil.SplitTopLevel(inner, ',', false))
    {
      arguments.Add(part.Trim());
    }
    return arguments;
  }

  public static int Count(string typeArguments)
  {
    return Split(typeArguments).Count;
  }

  /// <summary>
  /// The argument at the index, or "" when there is none.
  /// </summary>
  public static string GetArgument(string typeArguments, int index)
  {
    List<string> arguments = Split(typeArguments);
    return index >= 0 && index < arguments.Count ? arguments[index] : "";
  }

  /// <summary>
  /// The one argument of a single-argument list such as "<T>", or "" when there is not exactly one.
  /// </summary>
  public static string GetSingleArgument(string typeArguments)
  {
    List<string> arguments = Split(typeArguments);
    return arguments.Count == 1 ? arguments[0] : "";
  }

  /// <summary>
  /// The argument list in angle brackets, such as "<K, V>", or "" for no arguments.
  /// </summary>
  public static string Join(List<string> arguments)
  {
    if (arguments == null || arguments.Count == 0)
    {
      return "";
    }
    return "<" + string.Join(", ", arguments) + ">";
  }
}
