/*
 * Splits a type argument list such as "<int, Map<K, V>>" into trimmed top-level arguments ("int"
 * and "Map<K, V>"), and Join builds such a list back; every accessor goes through Split.
 */
using System.Collections.Generic;

internal static class GenericArgs
{
  public static List<string> Split(string typeArguments)
  {
    var arguments = new List<string>();
    string inner = (typeArguments ?? "").Trim();
    // The outer brackets are dropped only when the first '<' closes at the last character, so
    // "A<B>" is split as it stands.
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

  public static string GetArgument(string typeArguments, int index)
  {
    List<string> arguments = Split(typeArguments);
    // An index that is out of range gives "" instead of throwing.
    return index >= 0 && index < arguments.Count ? arguments[index] : "";
  }

  public static string GetSingleArgument(string typeArguments)
  {
    List<string> arguments = Split(typeArguments);
    return arguments.Count == 1 ? arguments[0] : "";
  }

  public static string Join(List<string> arguments)
  {
    // Null or empty gives "" rather than "<>", so a non-generic name stays bare.
    if (arguments == null || arguments.Count == 0)
    {
      return "";
    }
    return "<" + string.Join(", ", arguments) + ">";
  }
}
