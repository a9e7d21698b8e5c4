/*
 * Collects, across the lines of one output file, what the emitted C++ needs: standard headers,
 * project types for the header and the definitions file, and namespaces named in using directives.
 * Track and RegisterTypeUsage fill the static sets. GetIncludes, GetUsingNamespace and
 * GetDefinitionInclude then write the text and clear what they consumed. Because the state is
 * static, only one file can be gathered at a time. When definitions are not split, GetIncludes
 * takes over the body types as well.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class HeaderWriter
{
  private static readonly IncludeTracker registered = new IncludeTracker();
  private static readonly SortedSet<string> headerTypes = new SortedSet<string>(System.StringComparer.Ordinal);
  private static readonly SortedSet<string> bodyTypes = new SortedSet<string>(System.StringComparer.Ordinal);
  private static readonly SortedSet<string> usedNamespaces = new SortedSet<string>(System.StringComparer.Ordinal);
  /// <summary>
  /// These are the names of the types declared in the current file, so that they get no include of
  /// their own.
  /// </summary>
  private static List<string> declaredTypes = new List<string>();

  public static void Track(string line, bool splitDefinitions, bool toDefinitions, List<string> declaredTypeNames, bool isMethodHeader)
  {
    if (declaredTypeNames != null)
    {
      // A null list keeps the names remembered from an earlier call.
      declaredTypes = declaredTypeNames;
    }
    string code = IncludeTracker.CodeOnly(line ?? "").Trim();
    if (code.StartsWith("using namespace "))
    {
      // For example, "using namespace System.Collections;" is recorded as "System::Collections".
      string name = code.Substring("using namespace ".Length).TrimEnd(';', ' ').Replace(".", "::");
      if (name.Length > 0)
      {
        usedNamespaces.Add(name);
      }
      return;
    }
    // Method bodies written to the definitions file need their types only there.
    var target = splitDefinitions && toDefinitions && !isMethodHeader ? bodyTypes : headerTypes;
    foreach (var name in TypeNamesIn(code))
    {
      if (IsProjectType(SymbolTable.Current.FindType(name)))
      {
        target.Add(name);
      }
    }
  }

  /// <summary>
  /// Trailing '*', '&amp;' and spaces are stripped first. A "std::" name only feeds the standard
  /// header scan. A project type, such as "Shapes::Circle*", is stored as "Shapes.Circle" in the
  /// body set, whatever the split mode.
  /// </summary>
  public static void RegisterTypeUsage(string cppType, int typeArgumentCount)
  {
    string name = (cppType ?? "").Trim().TrimEnd('*', '&', ' ');
    if (name.Length == 0)
    {
      return;
    }
    if (name.StartsWith("std::"))
    {
      registered.Scan(name);
      return;
    }
    if (IsProjectType(SymbolTable.Current.FindType(name.Replace("::", "."), typeArgumentCount)))
    {
      bodyTypes.Add(name.Replace("::", "."));
    }
  }

  // Framework types are known to the symbol table too; they have no header of the project.
  private static bool IsProjectType(TypeRecord type)
  {
    if (type == null || type.IsDelegate)
    {
      return false;
    }
    string space = type.Namespace ?? "";
    return !(space == "System" || space.StartsWith("System.") || space == "Microsoft" || space.StartsWith("Microsoft."));
  }

  // Capitalized names that are not reached through member access, as types usually are.
  private static IEnumerable<string> TypeNamesIn(string code)
  {
    int i = 0;
    while (i < code.Length)
    {
      if (!(char.IsLetter(code[i]) || code[i] == '_'))
      {
        i++;
        continue;
      }
      int start = i;
      // A word runs on through "::" when a letter follows, so "Point::Zero" is read as one word
      // and yields "Point.Zero".
      while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_' || (code[i] == ':' && i + 2 < code.Length && code[i + 1] == ':' && char.IsLetter(code[i + 2]))))
      {
        i += code[i] == ':' ? 2 : 1;
      }
      string word = code.Substring(start, i - start);
      bool memberAccess = start > 0 && (code[start - 1] == '.' || (start > 1 && code[start - 1] == '>' && code[start - 2] == '-'));
      if (!memberAccess && char.IsUpper(word[0]) && !word.StartsWith("std::"))
      {
        yield return word.Replace("::", ".");
      }
    }
  }

  // The quoted headers of the types not declared in this file.
  private static IEnumerable<string> ProjectIncludes(IEnumerable<string> types, string ownHeader)
  {
    foreach (var type in types)
    {
      string simple = type.Substring(type.LastIndexOf('.') + 1);
      // A type missing from TypeFiles whose kind is still known is skipped. Any other unknown type
      // is assumed to live in a header named after its simple name, so "Shapes.Circle" gives
      // "\"Circle.h\"".
      if (!SymbolTables.Instance.TypeFiles.TryGetValue(simple, out string file))
      {
        // A framework type has no header of the project's.
        if (SymbolTables.Instance.GetTypeKind(simple).Length > 0)
        {
          continue;
        }
        file = simple;
      }
      if (!declaredTypes.Any(t => t == type || t == simple || t.EndsWith("." + simple)) && file + ".h" != ownHeader)
      {
        yield return "\"" + file + ".h\"";
      }
    }
  }

  /// <summary>
  /// A non-empty block gets one extra line break to separate it. An empty block stays "", which
  /// adds no blank line.
  /// </summary>
  private static string Finish(StringBuilder text)
  {
    return text.Length > 0 ? text.ToString() + "\r\n" : "";
  }

  /// <summary>
  /// Angle-bracket headers are written before quoted ones, each group in ordinal order and without
  /// duplicates. The sources of the required helpers follow the include lines. This call clears the
  /// std registrations, the header types and the helper registry.
  /// </summary>
  public static string GetIncludes(string headerFileName, IncludeTracker includes, bool needsHelpers, bool splitDefinitions)
  {
    var standard = new SortedSet<string>(System.StringComparer.Ordinal);
    var local = new SortedSet<string>(System.StringComparer.Ordinal);
    if (includes != null)
    {
      standard.UnionWith(includes.Headers.Where(h => h.StartsWith("<")));
      local.UnionWith(includes.Headers.Where(h => h.StartsWith("\"")));
    }
    standard.UnionWith(registered.Headers);
    if (needsHelpers)
    {
      standard.Add("<cmath>");
    }
    var helpers = HelperRegistry.Required.ToList();
    foreach (var helper in helpers)
    {
      standard.UnionWith(HelperClasses.GetHeaders(helper));
    }
    string ownHeader = System.IO.Path.GetFileName(headerFileName ?? "");
    var types = new List<string>(headerTypes);
    if (!splitDefinitions)
    {
      types.AddRange(bodyTypes);
      bodyTypes.Clear();
    }
    local.UnionWith(ProjectIncludes(types, ownHeader));
    var text = new StringBuilder();
    foreach (var header in standard.Concat(local))
    {
      text.Append("#include " + header + "\r\n");
    }
    foreach (var helper in helpers)
    {
      text.Append("\r\n" + HelperClasses.GetSource(helper) + "\r\n");
    }
    registered.Clear();
    headerTypes.Clear();
    HelperRegistry.Clear();
    return Finish(text);
  }

  /// <summary>
  /// Writes an empty "namespace X {}" for each namespace collected by Track, which declares every
  /// name used in a directive. Outside split mode the body types are dropped here too.
  /// </summary>
  public static string GetUsingNamespace(bool splitDefinitions)
  {
    var text = new StringBuilder();
    foreach (var name in usedNamespaces)
    {
      text.Append("namespace " + name + " {}\r\n");
    }
    usedNamespaces.Clear();
    if (!splitDefinitions)
    {
      bodyTypes.Clear();
    }
    return Finish(text);
  }

  /// <summary>
  /// Writes the include of the file's own header first, then the project headers that the method
  /// bodies need, and then clears the body set.
  /// </summary>
  public static string GetDefinitionInclude(string headerFileName)
  {
    string ownHeader = System.IO.Path.GetFileName(headerFileName ?? "");
    var text = new StringBuilder();
    if (ownHeader.Length > 0)
    {
      text.Append("#include \"" + ownHeader + "\"\r\n");
    }
    foreach (var header in ProjectIncludes(bodyTypes, ownHeader).Distinct())
    {
      text.Append("#include " + header + "\r\n");
    }
    bodyTypes.Clear();
    return Finish(text);
  }
}
