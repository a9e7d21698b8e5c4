/*
 * Collects the name and kind of every type a file declares before the file is converted. Later
 * steps can then ask whether a name is a class, struct, interface, enum, record or delegate. Scan
 * opens the file in the symbol table, empties the shared map and records each declaration line.
 * Register can also be called directly to add a nested name under Outer.Name.
 */
using System.Collections.Generic;

internal static class LinePreScan
{
  private static readonly string[] TypeKeywords = { "class", "struct", "interface", "enum", "record", "delegate" };
  /// <summary>
  /// Shared by all files; Scan clears it at the start of each file.
  /// </summary>
  private static readonly Dictionary<string, string> declaredTypes = new Dictionary<string, string>();

  public static void Scan(List<string> lines)
  {
    SymbolTable.Current.BeginFile(lines);
    declaredTypes.Clear();
    foreach (string rawLine in lines)
    {
      string text = rawLine.Trim();
      if (text.Length == 0 || text.StartsWith("//") || text.StartsWith("#") || text.StartsWith("*"))
      {
        continue;
      }
      LineClassifier.GetModifiers(text, out int rest);
      string body = text.Substring(rest);
      string keyword = Identifiers.FirstWord(body, 0);
      if (System.Array.IndexOf(TypeKeywords, keyword) == -1)
      {
        continue;
      }
      string afterKeyword = body.Substring(keyword.Length).TrimStart();
      // "record struct" and "record class" name the kind after "record".
      if (keyword == "record" && (StringUtil.StartsWithToken(afterKeyword, 0, "struct", true, true) || StringUtil.StartsWithToken(afterKeyword, 0, "class", true, true)))
      {
        // For example "record struct Point" is stored as struct Point, and "record class Person"
        // is stored as record Person.
        keyword = Identifiers.FirstWord(afterKeyword, 0) == "struct" ? "struct" : "record";
        afterKeyword = afterKeyword.Substring(afterKeyword.IndexOf(' ') + 1).TrimStart();
      }
      string name = keyword == "delegate" ? LineClassifier.GetDelegateName(body) : Identifiers.FirstIdentifier(afterKeyword, 0);
      Register(name, keyword, "");
    }
  }

  public static void Register(string name, string keyword, string outerName)
  {
    if (name.Length == 0 || System.Array.IndexOf(TypeKeywords, keyword) == -1)
    {
      return;
    }
    // A repeated name overwrites the earlier kind. An outer name adds a second key such as
    // Outer.Inner.
    declaredTypes[name] = keyword;
    if (outerName.Length > 0)
    {
      declaredTypes[outerName + "." + name] = keyword;
    }
  }

  public static string GetDeclaredKind(string name)
  {
    // Unknown names give an empty string.
    return declaredTypes.TryGetValue(name, out string keyword) ? keyword : "";
  }
}
