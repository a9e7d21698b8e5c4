/*
 * Rewrites C# type header lines as C++ headers. ParseHeader splits a header into modifiers, the
 * generic parameter list with any where clauses, and trimmed base types. The Convert methods then
 * rebuild the line from its indent, an access prefix, the keyword and the name. The template text
 * and a public-qualified base list go back through out parameters. Interfaces become classes,
 * structs always get final, and sealed classes get final.
 */
using System.Collections.Generic;

internal static class TypeHeaderConverter
{
  public static void ConvertClass(ref string line, string className, bool isTopLevel, out string baseTypeText, out bool isStatic, out bool isAbstract, out string templateParameters, List<string> typeParameterNames, out string baseList)
  {
    ParseHeader(line, "class", out List<string> modifiers, out templateParameters, typeParameterNames, out List<string> bases);
    isStatic = modifiers.Contains("static");
    isAbstract = modifiers.Contains("abstract");
    baseTypeText = "";
    // Only the first base can be a class; an interface name there leaves the base type empty.
    if (bases.Count > 0 && !IsInterfaceName(bases[0]))
    {
      baseTypeText = bases[0];
    }
    baseList = JoinBases(bases);
    RequireDisposable(bases);
    // The rebuilt line ends at the name or " final"; the trimmed '{', template list and bases are
    // no longer on it.
    line = StringUtil.GetIndent(line) + AccessPrefix(modifiers, isTopLevel) + "class " + className + (modifiers.Contains("sealed") ? " final" : "");
  }

  public static void ConvertStruct(ref string line, string structName, bool isTopLevel, out string templateParameters, List<string> typeParameterNames, out string baseList)
  {
    ParseHeader(line, "struct", out List<string> modifiers, out templateParameters, typeParameterNames, out List<string> bases);
    baseList = JoinBases(bases);
    RequireDisposable(bases);
    // A C# struct cannot be derived from, so the C++ struct is final.
    line = StringUtil.GetIndent(line) + AccessPrefix(modifiers, isTopLevel) + "struct " + structName + " final";
  }

  public static void ConvertInterface(ref string line, string interfaceName, bool isTopLevel, out string templateParameters, out string baseList)
  {
    // A fresh list is passed, so an interface's type parameter names are collected nowhere.
    ParseHeader(line, "interface", out List<string> modifiers, out templateParameters, new List<string>(), out List<string> bases);
    baseList = JoinBases(bases);
    line = StringUtil.GetIndent(line) + AccessPrefix(modifiers, isTopLevel) + "class " + interfaceName;
  }

  public static void ConvertEnum(ref string line, string enumName)
  {
    string text = line.Trim().TrimEnd('{').TrimEnd();
    List<string> modifiers = LineClassifier.GetModifiers(text, out _);
    string underlying = "";
    int enumIndex = StringUtil.IndexOfWord(text, "enum", 0, true);
    // The colon is searched only after "enum", so "enum E : byte" maps "byte" through
    // TypeMapper.ToCpp.
    int colon = enumIndex == -1 ? -1 : text.IndexOf(':', enumIndex);
    if (colon > -1)
    {
      underlying = TypeMapper.ToCpp(text.Substring(colon + 1).Trim());
    }
    // Top level is judged from ClassContext depth here, since this method takes no isTopLevel
    // argument.
    bool isTopLevel = ClassContext.Current.Depth == 0;
    line = StringUtil.GetIndent(line) + AccessPrefix(modifiers, isTopLevel) + "enum class " + enumName + (underlying.Length > 0 ? " : " + underlying : "");
  }

  private static void ParseHeader(string line, string keyword, out List<string> modifiers, out string templateParameters, List<string> typeParameterNames, out List<string> bases)
  {
    string text = line.Trim().TrimEnd('{').TrimEnd();
    modifiers = LineClassifier.GetModifiers(text, out int rest);
    templateParameters = "";
    bases = new List<string>();
    string body = text.Substring(rest);
    int keywordIndex = StringUtil.IndexOfWord(body, keyword, 0, true);
    // Without the keyword, the text after the modifiers is read as starting at the name.
    string afterKeyword = keywordIndex == -1 ? body : body.Substring(keywordIndex + keyword.Length).TrimStart();
    string name = Identifiers.FirstIdentifier(afterKeyword, 0);
    string afterName = afterKeyword.Substring(name.Length).TrimStart();
    string whereText = "";
    // The where clause is cut off first: "class A<T> : B where T : C" leaves "<T> : B" with
    // whereText "where T : C".
    int whereIndex = StringUtil.IndexOfWord(afterName, "where", 0, true);
    if (whereIndex > -1)
    {
      whereText = afterName.Substring(whereIndex).Trim();
      afterName = afterName.Substring(0, whereIndex).TrimEnd();
    }
    if (afterName.StartsWith("<"))
    {
      int close = Brackets.FindCloseAngle(afterName, 0);
      if (close > -1)
      {
        string parameters = afterName.Substring(0, close + 1);
        foreach (string parameter in StringUtil.SplitTopLevel(parameters.Substring(1, parameters.Length - 2), ',', false))
        {
          // The last identifier is taken, so "out T" records "T".
          string parameterName = Identifiers.LastIdentifier(parameter.Trim(), -1);
          if (parameterName.Length > 0 && typeParameterNames != null)
          {
            typeParameterNames.Add(parameterName);
          }
        }
        // The where clauses stay after the list; the final pass turns them into C++ constraints.
        templateParameters = parameters + (whereText.Length > 0 ? " " + whereText : "");
        // An unclosed '<' leaves afterName starting with '<', so neither a template nor bases are
        // parsed.
        afterName = afterName.Substring(close + 1).TrimStart();
      }
    }
    if (afterName.StartsWith(":"))
    {
      foreach (string baseType in StringUtil.SplitTopLevel(afterName.Substring(1), ',', false))
      {
        // Empty entries, such as one after a trailing comma, are skipped.
        if (baseType.Trim().Length > 0)
        {
          bases.Add(baseType.Trim());
        }
      }
    }
  }

  private static string JoinBases(List<string> bases)
  {
    var parts = new List<string>();
    foreach (string baseType in bases)
    {
      // Every base is inherited with Keywords.Public in front.
      parts.Add(Keywords.Public + " " + baseType);
    }
    return string.Join(", ", parts);
  }

  private static string AccessPrefix(List<string> modifiers, bool isTopLevel)
  {
    if (isTopLevel)
    {
      return "";
    }
    // "private protected" falls to the protected branch, and "protected internal" to the public
    // branch.
    if (modifiers.Contains("private") && !modifiers.Contains("protected"))
    {
      return Keywords.Private + " ";
    }
    if (modifiers.Contains("protected") && !modifiers.Contains("internal"))
    {
      return Keywords.Protected + " ";
    }
    if (modifiers.Contains("public") || modifiers.Contains("internal"))
    {
      return Keywords.Public + " ";
    }
    // A nested C# type without a modifier is private.
    return Keywords.Private + " ";
  }

  private static bool IsInterfaceName(string baseType)
  {
    ExprUtil.SplitBaseType(baseType, out string name, out _);
    string shortName = Identifiers.LastSegment(name, -1);
    // A kind recorded by the pre-scan decides; otherwise the name must be 'I' plus an uppercase
    // letter, so "IList" counts and "Item" does not.
    string declared = LinePreScan.GetDeclaredKind(shortName);
    if (declared.Length > 0)
    {
      return declared == "interface";
    }
    return shortName.Length > 1 && shortName[0] == 'I' && char.IsUpper(shortName[1]);
  }

  // FinalPass turns IDisposable into the Disposable interface unless the setting keeps it.
  private static void RequireDisposable(List<string> bases)
  {
    // Only bases that are exactly "IDisposable" or "System.IDisposable" after trimming match.
    if (!Options.Output.IncludeDisposableInterface && bases.Exists(b => b.Trim() == "IDisposable" || b.Trim() == "System.IDisposable"))
    {
      HelperRegistry.Require(HelperKind.Disposable);
    }
  }
}
