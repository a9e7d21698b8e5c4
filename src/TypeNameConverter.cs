/*
 * Rewrites the C# type names in one source line into C++ spellings, and turns using directives
 * into their C++ forms. Convert walks the line and copies positions the code mask marks false
 * untouched. For each identifier chain read by ReadChain, it decides from the surrounding text
 * whether the chain names a type; generic arguments recurse through ConvertGeneric, and array
 * ranks may become nested std::vector. ConvertDottedNames turns dotted type and namespace paths
 * into "::" paths, and ConvertUsing fills the caller's alias tables. All decisions read
 * ClassContext.Current, SymbolTable.Current and Options.Cpp.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class TypeNameConverter
{
  /// <summary>
  /// Keyword types are converted wherever they appear, unless member access follows them.
  /// </summary>
  private static readonly HashSet<string> keywordTypes = new HashSet<string>
  {
    "int", "long", "short", "byte", "sbyte", "uint", "ulong", "ushort", "bool", "double", "float", "decimal", "char", "string", "object", "nint", "nuint"
  };

  /// <summary>
  /// Framework names are converted only in a type position, after new, or when they make up the
  /// whole line.
  /// </summary>
  private static readonly HashSet<string> frameworkTypes = new HashSet<string>
  {
    "String", "Object", "Int32", "Int64", "Int16", "Byte", "SByte", "UInt32", "UInt64", "UInt16", "Boolean", "Double", "Single", "Decimal", "Char", "IntPtr", "UIntPtr", "Action"
  };

  /// <summary>
  /// Using directives rooted here are dropped, and dotted chains starting here are always treated
  /// as type paths.
  /// </summary>
  private static readonly HashSet<string> systemNamespaces = new HashSet<string> { "System", "Microsoft" };

  public static void ConvertTypes(ref string line)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    // The trimmed copy lets a line that is nothing but a type name, such as "Int32", count as a
    // type position.
    line = Convert(line, line.Trim());
  }

  public static void ConvertDottedNames(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('.') == -1)
    {
      return;
    }
    // When every comma-separated part looks like a type name, as in a base list "Base, IFoo<T>",
    // every dotted chain is qualified in full.
    bool onlyNames = IsNameList(line);
    bool[] mask = StringUtil.CodeMask(line);
    var result = new StringBuilder();
    int i = 0;
    while (i < line.Length)
    {
      if (!mask[i] || !IsNameStart(line, i))
      {
        result.Append(line[i]);
        i++;
        continue;
      }
      int end = ReadChain(line, i, false);
      string chain = line.Substring(i, end - i);
      // Chains are qualified only in a name list or when the first segment is a type or namespace,
      // so "value.Length" on a variable stays dotted.
      if (chain.IndexOf('.') > -1 && (onlyNames || StartsWithTypeOrNamespace(chain)))
      {
        chain = QualifyChain(chain, onlyNames);
      }
      result.Append(chain);
      i = end;
    }
    line = result.ToString();
  }

  public static void ConvertUsing(ref string line, Dictionary<string, string> typeAliases, Dictionary<string, string> namespaceAliases, Dictionary<string, string> staticUsings, out bool ignoreUsing, out bool isStaticUsing, out bool isNamespaceUsing, out string extraUsing)
  {
    ignoreUsing = false;
    isStaticUsing = false;
    isNamespaceUsing = false;
    extraUsing = "";
    string indent = StringUtil.GetIndent(line);
    string text = line.Trim();
    if (StringUtil.StartsWithToken(text, 0, "global", false, true))
    {
      text = text.Substring("global".Length).TrimStart();
    }
    // Lines that are not using directives leave the line unchanged and every out value at its
    // default.
    if (!StringUtil.StartsWithToken(text, 0, Keywords.Using, false, true))
    {
      return;
    }
    text = text.Substring(Keywords.Using.Length).Trim().TrimEnd(';').Trim();
    if (StringUtil.StartsWithToken(text, 0, Keywords.Static, false, true))
    {
      string typeName = text.Substring(Keywords.Static.Length).Trim().Replace("global::", "");
      isStaticUsing = true;
      ignoreUsing = true;
      // A static using is keyed by the last segment of its type and produces no output.
      staticUsings[Identifiers.LastSegment(typeName, -1)] = typeName;
      return;
    }
    // An '=' after the first character marks an alias, and the target decides between a C++ type
    // alias and a namespace alias.
    int equalsIndex = text.IndexOf('=');
    if (equalsIndex > 0)
    {
      string alias = text.Substring(0, equalsIndex).Trim();
      string target = text.Substring(equalsIndex + 1).Trim().Replace("global::", "");
      if (IsTypeTarget(target))
      {
        typeAliases[alias] = target;
        string cppTarget = target;
        ConvertTypes(ref cppTarget);
        line = indent + Keywords.Using + " " + alias + " = " + QualifyChain(cppTarget, true) + ";";
      }
      else
      {
        namespaceAliases[alias] = target;
        line = indent + "namespace " + alias + " = " + target.Replace(".", "::") + ";";
      }
      return;
    }
    string namespaceName = text.Replace("global::", "");
    string root = namespaceName.Split('.')[0];
    // Using directives for System or Microsoft namespaces, including nested ones such as
    // "System.Linq", are dropped.
    if (systemNamespaces.Contains(root))
    {
      ignoreUsing = true;
      return;
    }
    isNamespaceUsing = true;
    string cppName = namespaceName.Replace(".", "::");
    // For "using Foo.Bar;" this emits "namespace Foo::Bar {}", so the namespace is declared before
    // the using-namespace directive names it, as C++ requires.
    extraUsing = indent + "namespace " + cppName + " {}";
    line = indent + Keywords.Using + " namespace " + cppName + ";";
  }

  private static string Convert(string text, string wholeText)
  {
    bool[] mask = StringUtil.CodeMask(text);
    var result = new StringBuilder();
    int i = 0;
    while (i < text.Length)
    {
      if (!mask[i] || !IsNameStart(text, i))
      {
        result.Append(text[i]);
        i++;
        continue;
      }
      int end = ReadChain(text, i, true);
      string chain = text.Substring(i, end - i);
      string before = text.Substring(0, i);
      bool afterNew = IsAfterWord(before, Keywords.New);
      bool qualified = before.EndsWith(".") || before.EndsWith("::") || before.EndsWith("->") || before.EndsWith("@");
      string name = StripSystem(chain);
      int next = ExprUtil.SkipSpaces(text, end);
      // Chains that are still qualified, parts of multiword C++ types, and the element type of an
      // array creation such as "new int[5]" are copied unchanged.
      if (qualified || name.IndexOf('.') > -1 || name.IndexOf(':') > -1 || IsContinuation(before, name, text, end) || afterNew && next < text.Length && text[next] == '[')
      {
        result.Append(chain);
        i = end;
        continue;
      }
      string converted;
      if (next < text.Length && text[next] == '<' && Brackets.FindCloseAngle(text, next) > next)
      {
        int close = Brackets.FindCloseAngle(text, next);
        converted = ConvertGeneric(name, GenericArgs.Split(text.Substring(next, close - next + 1)));
        end = close + 1;
      }
      else if (keywordTypes.Contains(name) && !IsMemberAccess(text, next))
      {
        converted = TypeMapper.ToCpp(name);
      }
      else if ((frameworkTypes.Contains(name) || ExceptionMapper.IsStdException(name)) && (afterNew || IsTypePosition(text, next) || chain == wholeText))
      {
        if (afterNew && ExceptionMapper.TryGetCreatedType(name, out string created))
        {
          converted = created;
        }
        else
        {
          converted = name == "Action" ? "std::function<void()>" : TypeMapper.ToCpp(name);
        }
      }
      else if (name == "var" && next < text.Length && IsNameStart(text, next))
      {
        converted = "auto";
      }
      else
      {
        converted = chain;
      }
      int rankStart = ExprUtil.SkipSpaces(text, end);
      // With Options.Cpp.UseVectorsForArrays, rank groups that hold only commas and spaces are
      // folded into vectors. For example, "int[] a" becomes "std::vector<int> a". A sized bracket
      // stops the scan.
      if (Options.Cpp.UseVectorsForArrays && rankStart < text.Length && text[rankStart] == '[' && !afterNew)
      {
        string ranks = "";
        int position = rankStart;
        int ranksEnd = end;
        while (position < text.Length && text[position] == '[')
        {
          int close = Brackets.FindClose(text, position);
          if (close == -1 || !StringUtil.ContainsOnly(Brackets.Inner(text, position, close), ", "))
          {
            break;
          }
          ranks += text.Substring(position, close - position + 1);
          ranksEnd = close + 1;
          position = ExprUtil.SkipSpaces(text, close + 1);
        }
        if (ranks.Length > 0)
        {
          converted = ToVector(WrapReference(converted), ranks);
          end = ranksEnd;
        }
      }
      result.Append(converted);
      i = end;
    }
    return result.ToString();
  }

  /// <summary>
  /// Each argument is converted recursively and wrapped as a reference when needed. For Func, the
  /// last argument is the return type: with the wide string kind, "Func&lt;int, string&gt;" gives
  /// "std::function&lt;std::wstring(int)&gt;". EventHandler arguments follow a leading parameter of
  /// the mapped object type.
  /// </summary>
  private static string ConvertGeneric(string name, List<string> arguments)
  {
    var converted = new List<string>();
    foreach (string argument in arguments)
    {
      converted.Add(WrapReference(Convert(argument.Trim(), argument.Trim())));
    }
    switch (name)
    {
      case "Func":
        string result = converted[converted.Count - 1];
        converted.RemoveAt(converted.Count - 1);
        return "std::function<" + result + "(" + string.Join(", ", converted) + ")>";
      case "Action":
        return "std::function<void(" + string.Join(", ", converted) + ")>";
      case "Predicate":
        return "std::function<bool(" + string.Join(", ", converted) + ")>";
      case "EventHandler":
        return "std::function<void(" + TypeMapper.ToCpp("object") + ", " + string.Join(", ", converted) + ")>";
    }
    return TypeMapper.ToCpp(name) + "<" + string.Join(", ", converted) + ">";
  }

  /// <summary>
  /// Leaves pointers, std types, multiword and function types, built-in string and object types,
  /// type parameters, and names with a different C++ spelling unchanged. Otherwise CppHelper's
  /// pointer suffix decides. An empty suffix keeps the type as it is, and a suffix accepted by
  /// UseSharedPtrFor gives std::shared_ptr. Any other suffix is appended to the name.
  /// </summary>
  private static string WrapReference(string type)
  {
    string text = type.Trim();
    if (text.Length == 0 || text.EndsWith("*") || text.StartsWith("std::") || text.IndexOf(' ') > -1 || text.IndexOf('(') > -1 || TypeResolver.GetBuiltInKind(text) != BuiltInType.None || ClassContext.Current.IsTypeParameter(text))
    {
      return text;
    }
    ExprUtil.SplitBaseType(text, out string baseName, out _);
    if (keywordTypes.Contains(baseName) || TypeMapper.ToCpp(baseName) != baseName.Replace(".", "::"))
    {
      return text;
    }
    string pointerSuffix = CppHelper.GetPointerSuffix(baseName, false);
    if (pointerSuffix.Length == 0)
    {
      return text;
    }
    if (Options.Cpp.UseSharedPtrFor(pointerSuffix))
    {
      return "std::shared_ptr<" + text.Replace(".", "::") + ">";
    }
    return text + pointerSuffix;
  }

  /// <summary>
  /// Each ']' and each ',' adds one vector level, so "[][]" and "[,]" both give two levels.
  /// </summary>
  private static string ToVector(string elementType, string ranks)
  {
    string result = elementType;
    for (int i = ranks.Length - 1; i >= 0; i--)
    {
      if (ranks[i] == ']' || ranks[i] == ',')
      {
        result = "std::vector<" + result + ">";
      }
    }
    return result;
  }

  /// <summary>
  /// Keeps multiword C++ types intact. In "long long x", the first "long" is followed by "long" and
  /// the second is preceded by one, so neither is mapped again. The same holds after "signed" or
  /// "unsigned" and for "long double".
  /// </summary>
  private static bool IsContinuation(string before, string name, string text, int end)
  {
    string previous = before.TrimEnd();
    string following = text.Substring(end).TrimStart();
    if (IsAfterWord(previous, "unsigned") || IsAfterWord(previous, "signed"))
    {
      return true;
    }
    if (name == "long" && (IsAfterWord(previous, "long") || StringUtil.StartsWithToken(following, 0, "long", false, true) || StringUtil.StartsWithToken(following, 0, "double", false, true)))
    {
      return true;
    }
    return name == "double" && IsAfterWord(previous, "long");
  }

  /// <summary>
  /// The word must end the text and must not follow an identifier character or '.', so "renew" and
  /// "x.new" do not count.
  /// </summary>
  private static bool IsAfterWord(string before, string word)
  {
    string text = before.TrimEnd();
    if (!text.EndsWith(word, StringComparison.Ordinal))
    {
      return false;
    }
    int start = text.Length - word.Length;
    return start == 0 || !StringUtil.IsIdentifierChar(text[start - 1]) && text[start - 1] != '.';
  }

  private static bool IsMemberAccess(string text, int next)
  {
    return next < text.Length && (text[next] == '.' || text[next] == '(' || next + 1 < text.Length && text[next] == ':' && text[next + 1] == ':');
  }

  /// <summary>
  /// A type is assumed when a name or one of * &amp; &gt; , ) [ ? follows, as in declarations,
  /// generic arguments, parameters and nullable types.
  /// </summary>
  private static bool IsTypePosition(string text, int next)
  {
    if (next >= text.Length)
    {
      return false;
    }
    char c = text[next];
    return IsNameStart(text, next) || c == '*' || c == '&' || c == '>' || c == ',' || c == ')' || c == '[' || c == '?';
  }

  private static bool IsNameStart(string text, int index)
  {
    char c = text[index];
    return (char.IsLetter(c) || c == '_') && (index == 0 || !StringUtil.IsIdentifierChar(text[index - 1]) && text[index - 1] != '@');
  }

  /// <summary>
  /// A dot or "::" joins the chain only when a letter or underscore follows it, so "a.b::c(" reads
  /// as "a.b::c" and "x.5" stops at "x".
  /// </summary>
  private static int ReadChain(string text, int start, bool withColons)
  {
    int end = start;
    while (end < text.Length)
    {
      if (StringUtil.IsIdentifierChar(text[end]))
      {
        end++;
      }
      else if (text[end] == '.' && end + 1 < text.Length && (char.IsLetter(text[end + 1]) || text[end + 1] == '_'))
      {
        end++;
      }
      else if (withColons && text[end] == ':' && end + 2 < text.Length && text[end + 1] == ':' && (char.IsLetter(text[end + 2]) || text[end + 2] == '_'))
      {
        end += 2;
      }
      else
      {
        break;
      }
    }
    return end;
  }

  /// <summary>
  /// Only "System." paths, once "global" is dropped, are shortened, and only to a last segment the
  /// converter or TypeMapper knows; "System.Int32" gives "Int32".
  /// </summary>
  private static string StripSystem(string chain)
  {
    string dotted = chain.Replace("::", ".");
    if (dotted.StartsWith("global."))
    {
      dotted = dotted.Substring("global.".Length);
    }
    if (!dotted.StartsWith("System."))
    {
      return chain;
    }
    string last = dotted.Substring(dotted.LastIndexOf('.') + 1);
    if (keywordTypes.Contains(last) || frameworkTypes.Contains(last) || TypeMapper.ToCpp(last) != last || ExceptionMapper.IsStdException(last))
    {
      return last;
    }
    return chain;
  }

  /// <summary>
  /// The first segment counts as a type or namespace when it is System, Microsoft or global, when
  /// it is the current namespace or one of its leading parts, or when it is a capitalised known
  /// type that is not a type parameter. A variable with that name, checked after the system roots,
  /// makes the chain a member access.
  /// </summary>
  private static bool StartsWithTypeOrNamespace(string chain)
  {
    string first = chain.Substring(0, chain.IndexOf('.'));
    if (systemNamespaces.Contains(first) || first == "global")
    {
      return true;
    }
    if (SymbolTable.Current.FindVariable(first) != null)
    {
      return false;
    }
    string currentNamespace = ClassContext.Current.NamespaceName;
    if (currentNamespace.Length > 0 && (currentNamespace == first || currentNamespace.StartsWith(first + ".")))
    {
      return true;
    }
    return char.IsUpper(first[0]) && ClassContext.Current.IsKnownType(first) && !ClassContext.Current.IsTypeParameter(first);
  }

  /// <summary>
  /// With all set, every dot becomes "::". Otherwise segments are joined with "::" up to and
  /// including the first one whose path is not a known type, and the rest stay dotted. If "Color"
  /// is known but "Color.Red" is not, "Color.Red.ToString" becomes "Color::Red.ToString". Chains
  /// rooted in System or Microsoft are joined in full.
  /// </summary>
  private static string QualifyChain(string chain, bool all)
  {
    if (all)
    {
      return chain.Replace(".", "::");
    }
    string[] parts = chain.Split('.');
    string prefix = parts[0];
    int qualifiedCount = 1;
    for (int i = 1; i < parts.Length; i++)
    {
      string candidate = prefix + "." + parts[i];
      bool isType = ClassContext.Current.IsKnownType(candidate);
      qualifiedCount = i + 1;
      prefix = candidate;
      if (!isType && !systemNamespaces.Contains(parts[0]))
      {
        break;
      }
    }
    string result = string.Join("::", parts, 0, qualifiedCount);
    if (qualifiedCount < parts.Length)
    {
      result += "." + string.Join(".", parts, qualifiedCount, parts.Length - qualifiedCount);
    }
    return result;
  }

  /// <summary>
  /// True when every top-level comma part starts upper-case and, ignoring generic arguments, holds
  /// only identifier characters, dots and colons. An empty part makes the result false.
  /// </summary>
  private static bool IsNameList(string text)
  {
    foreach (string part in StringUtil.SplitTopLevel(text.Trim(), ',', false))
    {
      string name = part.Trim();
      int angle = name.IndexOf('<');
      if (angle > 0)
      {
        name = name.Substring(0, angle);
      }
      if (name.Length == 0 || !char.IsUpper(name[0]))
      {
        return false;
      }
      foreach (char c in name)
      {
        if (!StringUtil.IsIdentifierChar(c) && c != '.' && c != ':')
        {
          return false;
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Generic or array targets are always types. Otherwise the last segment must be known or mapped,
  /// or the full target must be a known type, for the alias to count as a type alias.
  /// </summary>
  private static bool IsTypeTarget(string target)
  {
    if (target.IndexOf('<') > -1 || target.IndexOf('[') > -1)
    {
      return true;
    }
    string last = target.Substring(target.LastIndexOf('.') + 1);
    return keywordTypes.Contains(last) || frameworkTypes.Contains(last) || TypeMapper.ToCpp(last) != last || ClassContext.Current.IsKnownType(target) || SymbolTable.Current.FindType(target, 0) != null;
  }
}
