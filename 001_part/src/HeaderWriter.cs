using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The text around the converted code of one file: the include lines of the header, the include
/// lines of the definitions file, and the namespace declarations that let the header's using
/// directives compile. Track and RegisterTypeUsage record what the converted lines use; each Get
/// method hands out and clears its part, at the end of the file.
/// </summary>
internal static class HeaderWriter
{
  private static readonly IncludeTracker registered = new IncludeTracker();
  private static readonly SortedSet<string> headerTypes = new SortedSet<string>(System.StringComparer.Ordinal);
  private static readonly SortedSet<string> bodyTypes = new SortedSet<string>(System.StringComparer.Ordinal);
  private static readonly SortedSet<string> usedNamespaces = new SortedSet<string>(System.StringComparer.Ordinal);
  private static List<string> declaredTypes = new List<string>();

  /// <summary>
  /// Records what a converted line declares and uses: the namespace of a using directive, and the
  /// project types named in a declaration, for the header or, for a line written to the
  /// definitions, for the definitions file.
  /// </summary>
  public static void Track(string line, bool splitDefinitions, bool toDefinitions, List<string> declaredTypeNames, bool isMethodHeader)
  {
    if (declaredTypeNames != null)
    {
      declaredTypes = declaredTypeNames;
    }
    string code = IncludeTracker.CodeOnly(line ?? "").Trim();
    if (code.StartsWith("using namespace "))
    {
      string name = code.Substring("using namespace ".Length).TrimEnd(';', ' ').Replace(".", "::");
      if (name.Length > 0)
      {
        usedNamespaces.Add(name);
      }
      return;
    }
    // Method bodies written to the definitions file need their types only there. Headers of
    // methods and everything else in the header need them in the header.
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
  /// Records a type created with new: a standard type by its header, a project type by name.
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

  private static bool IsDeclaredHere(string name)
  {
    string simple = name.Substring(name.LastIndexOf('.') + 1);
    return declaredTypes.Any(t => t == name || t == simple || t.EndsWith("." + simple));
  }

  private static string HeaderOf(string typeName)
  {
    return typeName.Substring(typeName.LastIndexOf('.') + 1) + ".h";
  }

  /// <summary>
  /// The include lines of the header: the standard headers recorded by the include tracker and by
  /// RegisterTypeUsage, the headers of the project types the file uses, and the source of the
  /// required helper classes.
  /// </summary>
  public static string GetIncludes(string headerFileName, IncludeTracker includes, bool needsHelpers, bool splitDefinitions)
  {
    var standard = new SortedSet<string>(System.StringComparer.Ordinal);
    if (includes != null)
    {
      standard.UnionWith(includes.Headers.Where(h => h.StartsWith("<")));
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
    var local = new SortedSet<string>(System.StringComparer.Ordinal);
    if (includes != null)
    {
      local.UnionWith(includes.Headers.Where(h => h.StartsWith("\"")));
    }
    var types = new List<string>(headerTypes);
    if (!splitDefinitions)
    {
      types.AddRange(bodyTypes);
      bodyTypes.Clear();
    }
    foreach (var type in types)
    {
      if (!IsDeclaredHere(type) && HeaderOf(type) != ownHeader)
      {
        local.Add("\"" + HeaderOf(type) + "\"");
      }
    }
    var text = new StringBuilder();
    foreach (var header in standard)
    {
      text.Append("#include " + header + "\r\n");
    }
    foreach (var header in local)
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
    return text.Length > 0 ? text.ToString() + "\r\n" : "";
  }

  /// <summary>
  /// Empty declarations of the namespaces named by the file's using directives. A using directive
  /// compiles only when its namespace is declared before it, and the namespace may be declared by
  /// a header that is not included, or later in this file. The definitions file includes the
  /// header, so it gets them too in split mode.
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
    return text.Length > 0 ? text.ToString() + "\r\n" : "";
  }

  /// <summary>
  /// The include lines of the definitions file: its own header, then the headers of the project
  /// types used only in the method bodies.
  /// </summary>
  public static string GetDefinitionInclude(string headerFileName)
  {
    string ownHeader = System.IO.Path.GetFileName(headerFileName ?? "");
    var text = new StringBuilder();
    if (ownHeader.Length > 0)
    {
      text.Append("#include \"" + ownHeader + "\"\r\n");
    }
    foreach (var type in bodyTypes)
    {
      if (!IsDeclaredHere(type) && HeaderOf(type) != ownHeader)
      {
        text.Append("#include \"" + HeaderOf(type) + "\"\r\n");
      }
    }
    bodyTypes.Clear();
    return text.Length > 0 ? text.ToString() + "\r\n" : "";
  }
}
