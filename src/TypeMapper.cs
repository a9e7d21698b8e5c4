/*
 * Maps C# type names to C++ spellings and answers whether a name is a collection or a delegate
 * type. ToCpp first normalises the name with StripSystem. It then checks the string, char and
 * object cases, which depend on Options.Cpp, then the fixed, collection and wrapper tables, then
 * exception mapping, and finally turns dots into "::". The shared Instance also queues text edits:
 * callers record sites with AddReplacement, and ApplyReplacements later rewrites a whole text and
 * empties the queue.
 */
using System;
using System.Collections.Generic;

internal sealed class TypeMapper
{
  /// <summary>
  /// Each entry holds the position, the length, the text expected at that position and the
  /// replacement type name.
  /// </summary>
  private readonly List<Tuple<int, int, string, string>> replacements = new List<Tuple<int, int, string, string>>();

  public static TypeMapper Instance { get; } = new TypeMapper();

  /// <summary>
  /// With isQualified set, dots in typeName become "::", so "A.B" is stored as "A::B". The expected
  /// name is kept so ApplyReplacements can check that the site still holds it.
  /// </summary>
  public void AddReplacement(int position, int length, string name, string typeName, bool isQualified)
  {
    replacements.Add(Tuple.Create(position, length, name, isQualified ? typeName.Replace(".", "::") : typeName));
  }

  public void ApplyReplacements(ref string text)
  {
    // Sorting by descending position means each edit lands after every site still to be applied,
    // so their recorded offsets stay valid.
    replacements.Sort((a, b) => b.Item1.CompareTo(a.Item1));
    foreach (var site in replacements)
    {
      // A site is skipped when it runs past the end of the text or when the text there no longer
      // equals the recorded name.
      if (site.Item1 + site.Item2 <= text.Length && text.Substring(site.Item1, site.Item2) == site.Item3)
      {
        text = TextUtil.ReplaceAt(text, site.Item1, site.Item2, site.Item4);
      }
    }
    // Emptying the queue means sites never carry over to the next text.
    replacements.Clear();
  }

  /// <summary>
  /// Only names whose C++ spelling differs are listed; "int", "short", "bool", "double" and "float"
  /// fall through ToCpp unchanged.
  /// </summary>
  private static readonly Dictionary<string, string> fixedTypes = new Dictionary<string, string>
  {
    { "Int32", "int" },
    { "long", "long long" }, { "Int64", "long long" },
    { "Int16", "short" },
    { "byte", "unsigned char" }, { "Byte", "unsigned char" },
    { "sbyte", "signed char" }, { "SByte", "signed char" },
    { "uint", "unsigned int" }, { "UInt32", "unsigned int" },
    { "ulong", "unsigned long long" }, { "UInt64", "unsigned long long" },
    { "ushort", "unsigned short" }, { "UInt16", "unsigned short" },
    { "Boolean", "bool" },
    { "Double", "double" },
    { "Single", "float" },
    { "decimal", "long double" }, { "Decimal", "long double" },
    { "nint", "std::intptr_t" }, { "IntPtr", "std::intptr_t" },
    { "nuint", "std::uintptr_t" }, { "UIntPtr", "std::uintptr_t" },
    { "Void", "void" }
  };

  private static readonly Dictionary<string, string> collectionTypes = new Dictionary<string, string>
  {
    { "List", "std::vector" }, { "IList", "std::vector" }, { "ICollection", "std::vector" },
    { "IEnumerable", "std::vector" }, { "IReadOnlyList", "std::vector" }, { "IReadOnlyCollection", "std::vector" },
    { "Collection", "std::vector" }, { "ObservableCollection", "std::vector" }, { "ArrayList", "std::vector" },
    { "Dictionary", "std::unordered_map" }, { "IDictionary", "std::unordered_map" },
    { "IReadOnlyDictionary", "std::unordered_map" }, { "ConcurrentDictionary", "std::unordered_map" }, { "Hashtable", "std::unordered_map" },
    { "SortedDictionary", "std::map" }, { "SortedList", "std::map" },
    { "HashSet", "std::unordered_set" }, { "ISet", "std::unordered_set" },
    { "SortedSet", "std::set" },
    { "Queue", "std::queue" }, { "ConcurrentQueue", "std::queue" },
    { "Stack", "std::stack" }, { "ConcurrentStack", "std::stack" },
    { "LinkedList", "std::list" }
  };

  private static readonly Dictionary<string, string> wrapperTypes = new Dictionary<string, string>
  {
    { "KeyValuePair", "std::pair" }, { "Tuple", "std::tuple" }, { "ValueTuple", "std::tuple" },
    { "Nullable", "std::optional" }, { "Lazy", "std::optional" }
  };

  /// <summary>
  /// Read only by IsCollection, so names already in C++ form, the string classes included, also
  /// count as collections.
  /// </summary>
  private static readonly HashSet<string> cppCollections = new HashSet<string>
  {
    "std::vector", "std::unordered_map", "std::map", "std::unordered_set", "std::set", "std::queue", "std::stack",
    "std::list", "std::deque", "std::array", "std::multimap", "std::multiset",
    "std::wstring", "std::string", "std::u16string", "std::u32string"
  };

  /// <summary>
  /// Expects a bare name without type arguments. "System.Collections.Generic.List" is stripped to
  /// "List" and becomes "std::vector". "List&lt;int&gt;" matches no table and comes back with only
  /// its dots changed.
  /// </summary>
  public static string ToCpp(string typeName)
  {
    string name = StripSystem(typeName);
    if (name.Length == 0)
    {
      return name;
    }
    switch (name)
    {
      case "string":
      case "String":
        return ByStringKind("std::u16string", "std::u32string", "std::wstring");
      case "char":
      case "Char":
        return ByStringKind("char16_t", "char32_t", "wchar_t");
      case "object":
      case "Object":
      case "dynamic":
        return Options.Cpp.UseStdAny ? "std::any" : "void*";
    }
    if (fixedTypes.TryGetValue(name, out string mapped) || collectionTypes.TryGetValue(name, out mapped) || wrapperTypes.TryGetValue(name, out mapped))
    {
      return mapped;
    }
    if (ExceptionMapper.TryGetCatchType(name, out mapped))
    {
      return mapped;
    }
    // Unknown names keep their namespaces as C++ scopes, so "My.Widget" becomes "My::Widget".
    return name.Replace(".", "::");
  }

  /// <summary>
  /// Generic arguments are cut off before the lookup, so "Dictionary&lt;string, int&gt;" checks
  /// "Dictionary". Any name ending in "]" counts as an array, and so do "string" and "Array".
  /// </summary>
  public static bool IsCollection(string typeName)
  {
    string name = StripSystem(typeName);
    int angle = name.IndexOf('<');
    if (angle > 0)
    {
      name = name.Substring(0, angle).Trim();
    }
    if (name.EndsWith("]"))
    {
      return true;
    }
    return collectionTypes.ContainsKey(name) || cppCollections.Contains(name) || name == "string" || name == "String" || name == "Array";
  }

  /// <summary>
  /// Known framework delegates are matched by name together with the arities they accept;
  /// "Predicate" with one type argument is true, but with two it is false. Other names are looked
  /// up in SymbolTable.Current with the given argument count and must be recorded as delegates.
  /// </summary>
  public static bool IsDelegateType(string typeName, int argumentCount)
  {
    string name = StripSystem(typeName);
    switch (name)
    {
      case "Action":
      case "std::function":
      case "Func":
        return true;
      case "Predicate":
      case "Comparison":
      case "EventHandler":
        return argumentCount <= 1;
      case "Converter":
        return argumentCount == 0 || argumentCount == 2;
      case "PropertyChangedEventHandler":
      case "ThreadStart":
      case "AsyncCallback":
        return argumentCount == 0;
    }
    TypeRecord record = SymbolTable.Current.FindType(name, argumentCount);
    return record != null && record.IsDelegate;
  }

  /// <summary>
  /// Any StringKind other than the two UTF variants selects the wide form.
  /// </summary>
  private static string ByStringKind(string u16, string u32, string wide)
  {
    switch (Options.Cpp.StringType)
    {
      case StringKind.StdU16String:
        return u16;
      case StringKind.StdU32String:
        return u32;
      default:
        return wide;
    }
  }

  /// <summary>
  /// Removes "global::", switches "::" to dots, then strips the first matching System prefix. The
  /// longer collection prefixes come first, so "System.Collections.Generic.List" yields "List"
  /// rather than "Collections.Generic.List". Names under "std" get their "::" back, so
  /// "global::std::string" returns "std::string".
  /// </summary>
  private static string StripSystem(string typeName)
  {
    string name = (typeName ?? "").Trim();
    if (name.StartsWith("global::"))
    {
      name = name.Substring("global::".Length);
    }
    name = name.Replace("::", ".");
    foreach (string prefix in new[] { "System.Collections.Generic.", "System.Collections.Concurrent.", "System.Collections.ObjectModel.", "System.Collections.", "System.Text.", "System.Threading.", "System." })
    {
      if (name.StartsWith(prefix))
      {
        return name.Substring(prefix.Length);
      }
    }
    if (name.StartsWith("std."))
    {
      return name.Replace(".", "::");
    }
    return name;
  }
}
