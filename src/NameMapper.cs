using System;
using System.Collections.Generic;
using System.Text;

internal static class NameMapper
{
  // Names renamed so far in the current namespace, applied to every later line.
  private static readonly Dictionary<string, Dictionary<string, string>> mappedNames = new Dictionary<string, Dictionary<string, string>>();
  private static string currentNamespace = "";

  // The naming conventions come from the settings; None (the default) keeps the C# names.
  public static NameMappingMode Mode => Setting("naming_mode");

  public static NameMappingMode EnumMode => Setting("enum_naming_mode");

  private static NameMappingMode Setting(string name)
  {
    return Enum.TryParse(ApplicationRegistryKey.GetString(name, ""), out NameMappingMode mode) ? mode : NameMappingMode.None;
  }

  public static string GetterPrefix
  {
    get
    {
      switch (Mode)
      {
        case NameMappingMode.PascalCase:
          return "Get";
        case NameMappingMode.SnakeCase:
        case NameMappingMode.UpperSnakeCase:
          return Keywords.Get + "_";
        default:
          return Keywords.Get;
      }
    }
  }

  public static string SetterPrefix
  {
    get
    {
      switch (Mode)
      {
        case NameMappingMode.PascalCase:
          return "Set";
        case NameMappingMode.SnakeCase:
        case NameMappingMode.UpperSnakeCase:
          return Keywords.Set + "_";
        default:
          return Keywords.Set;
      }
    }
  }

  public static void SetNamespace(string namespaceName)
  {
    currentNamespace = namespaceName ?? "";
  }

  public static void Apply(ref string line)
  {
    if (string.IsNullOrEmpty(line) || mappedNames.Count == 0)
    {
      return;
    }
    ApplyScope(ref line, "");
    if (currentNamespace.Length > 0)
    {
      ApplyScope(ref line, currentNamespace);
    }
  }

  public static bool TryMapType(string typeName, out string mappedName)
  {
    // Types keep an initial capital under camelCase.
    NameMappingMode mode = Mode == NameMappingMode.CamelCase ? NameMappingMode.PascalCase : Mode;
    return TryMap(typeName, mode, currentNamespace, out mappedName);
  }

  public static bool TryMapEnumMember(string memberName, out string mappedName)
  {
    return TryMap(memberName, EnumMode, currentNamespace, out mappedName);
  }

  // A public imported function keeps its name, since code outside the converted files may call it.
  public static bool TryMapFunction(string functionName, bool isPrivate, out string mappedName)
  {
    if (!isPrivate)
    {
      mappedName = functionName;
      return false;
    }
    return TryMap(functionName, Mode, currentNamespace, out mappedName);
  }

  public static bool TryMapBackingField(string propertyName, bool isPrivate, out string mappedName)
  {
    mappedName = propertyName;
    if (Mode == NameMappingMode.None && !string.IsNullOrEmpty(propertyName) && SymbolTable.Current.FindType(propertyName.TrimStart('@'), -1) != null)
    {
      // A field named like a type ("Color Color") would hide the type from the members after it.
      mappedName = propertyName.TrimStart('@') + "_";
      return true;
    }
    if (Mode == NameMappingMode.None || string.IsNullOrEmpty(propertyName))
    {
      return false;
    }
    NameMappingMode mode = Mode == NameMappingMode.PascalCase ? NameMappingMode.CamelCase : Mode;
    string name = Convert(propertyName.TrimStart('@'), mode);
    if (CppKeywords.IsReserved(name))
    {
      name = Options.Naming.Escape(name);
    }
    mappedName = isPrivate ? name + "_" : name;
    return true;
  }

  private static void ApplyScope(ref string line, string scope)
  {
    if (mappedNames.TryGetValue(scope, out Dictionary<string, string> names))
    {
      foreach (KeyValuePair<string, string> pair in names)
      {
        line = StringUtil.ReplaceWord(line, pair.Key, pair.Value, true, true);
      }
    }
  }

  private static bool TryMap(string name, NameMappingMode mode, string scope, out string mappedName)
  {
    mappedName = name;
    if (mode == NameMappingMode.None || string.IsNullOrEmpty(name))
    {
      return false;
    }
    string converted = Convert(name.TrimStart('@'), mode);
    if (CppKeywords.IsReserved(converted))
    {
      converted = Options.Naming.Escape(converted);
    }
    if (converted == name)
    {
      return false;
    }
    if (!mappedNames.TryGetValue(scope, out Dictionary<string, string> names))
    {
      names = new Dictionary<string, string>();
      mappedNames[scope] = names;
    }
    names[name] = converted;
    mappedName = converted;
    return true;
  }

  // Splits the name into words at case changes and underscores and joins them in the
  // convention's form.
  private static string Convert(string name, NameMappingMode mode)
  {
    var words = new List<string>();
    var word = new StringBuilder();
    for (int i = 0; i < name.Length; i++)
    {
      char c = name[i];
      if (c == '_')
      {
        Flush(words, word);
        continue;
      }
      bool boundary = char.IsUpper(c) && word.Length > 0 && (char.IsLower(word[word.Length - 1]) || char.IsDigit(word[word.Length - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1]));
      if (boundary)
      {
        Flush(words, word);
      }
      word.Append(c);
    }
    Flush(words, word);
    if (words.Count == 0)
    {
      return name;
    }
    var result = new StringBuilder();
    for (int i = 0; i < words.Count; i++)
    {
      string lower = words[i].ToLowerInvariant();
      switch (mode)
      {
        case NameMappingMode.SnakeCase:
          result.Append(i > 0 ? "_" : "").Append(lower);
          break;
        case NameMappingMode.UpperSnakeCase:
          result.Append(i > 0 ? "_" : "").Append(words[i].ToUpperInvariant());
          break;
        case NameMappingMode.CamelCase:
          result.Append(i == 0 ? lower : char.ToUpperInvariant(lower[0]) + lower.Substring(1));
          break;
        default:
          result.Append(char.ToUpperInvariant(lower[0]) + lower.Substring(1));
          break;
      }
    }
    return result.ToString();
  }

  private static void Flush(List<string> words, StringBuilder word)
  {
    if (word.Length > 0)
    {
      words.Add(word.ToString());
      word.Clear();
    }
  }
}
