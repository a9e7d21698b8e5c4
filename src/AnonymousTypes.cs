/*
 * Hands out numbered names (AnonymousType1, AnonymousType2, ...) and records which variable
 * received the latest one. The state is static and shared, so Register must follow the NextName
 * read it refers to.
 */
using System.Collections.Generic;

internal static class AnonymousTypes
{
  private static int counter;
  private static string lastName = "";
  private static readonly Dictionary<string, string> variables = new Dictionary<string, string>();

  public static string NextName
  {
    get
    {
      counter++;
      lastName = "AnonymousType" + counter;
      return lastName;
    }
  }

  public static void Register(string variableName)
  {
    if (lastName.Length > 0 && !string.IsNullOrEmpty(variableName))
    {
      variables[variableName.Trim()] = lastName;
    }
  }

  public static bool TryGetTypeName(string variableName, out string typeName)
  {
    return variables.TryGetValue((variableName ?? "").Trim(), out typeName);
  }
}
