using System;
using System.Collections.Generic;

internal static class ExceptionMapper
{
  // C# exception -> { type caught in a catch clause, type created by a throw }. std::exception has
  // no message constructor, so a thrown Exception becomes std::runtime_error.
  private static readonly Dictionary<string, string[]> exceptions = new Dictionary<string, string[]>
  {
    { "Exception", new[] { "std::exception", "std::runtime_error" } },
    { "SystemException", new[] { "std::exception", "std::runtime_error" } },
    { "ApplicationException", new[] { "std::runtime_error", "std::runtime_error" } },
    { "ArgumentException", new[] { "std::invalid_argument", "std::invalid_argument" } },
    { "ArgumentNullException", new[] { "std::invalid_argument", "std::invalid_argument" } },
    { "ArgumentOutOfRangeException", new[] { "std::out_of_range", "std::out_of_range" } },
    { "IndexOutOfRangeException", new[] { "std::out_of_range", "std::out_of_range" } },
    { "KeyNotFoundException", new[] { "std::out_of_range", "std::out_of_range" } },
    { "InvalidOperationException", new[] { "std::runtime_error", "std::runtime_error" } },
    { "NotSupportedException", new[] { "std::logic_error", "std::logic_error" } },
    { "NotImplementedException", new[] { "std::logic_error", "std::logic_error" } },
    { "FormatException", new[] { "std::invalid_argument", "std::invalid_argument" } },
    { "OverflowException", new[] { "std::overflow_error", "std::overflow_error" } },
    { "ArithmeticException", new[] { "std::domain_error", "std::domain_error" } },
    { "DivideByZeroException", new[] { "std::domain_error", "std::domain_error" } },
    { "NullReferenceException", new[] { "std::runtime_error", "std::runtime_error" } },
    { "IOException", new[] { "std::ios_base::failure", "std::runtime_error" } },
    { "TimeoutException", new[] { "std::runtime_error", "std::runtime_error" } },
    { "InvalidCastException", new[] { "std::bad_cast", "std::bad_cast" } },
    { "OutOfMemoryException", new[] { "std::bad_alloc", "std::bad_alloc" } }
  };

  private static readonly HashSet<string> stdExceptions = new HashSet<string>
  {
    "std::exception", "std::runtime_error", "std::logic_error", "std::invalid_argument", "std::out_of_range",
    "std::overflow_error", "std::underflow_error", "std::range_error", "std::domain_error", "std::length_error",
    "std::bad_alloc", "std::bad_cast", "std::ios_base::failure"
  };

  public static bool TryGetCatchType(string name, out string cppType)
  {
    cppType = "";
    if (exceptions.TryGetValue(name, out string[] mapped))
    {
      cppType = mapped[0];
      return true;
    }
    return false;
  }

  public static bool TryGetCreatedType(string name, out string cppType)
  {
    cppType = "";
    if (exceptions.TryGetValue(name, out string[] mapped))
    {
      cppType = mapped[1];
      return true;
    }
    return false;
  }

  /// <summary>
  /// True for a C++ standard exception, or a C# exception that maps to one.
  /// </summary>
  public static bool IsStdException(string typeName)
  {
    string name = (typeName ?? "").Trim().Replace("System::", "").Replace("System.", "");
    return stdExceptions.Contains(name) || exceptions.ContainsKey(name);
  }

  /// <summary>
  /// Replaces the C# exception type of "new X(" at newIndex with the standard exception created
  /// for it; parenIndex moves with the text. "new Exception()" gets an empty message, since the
  /// standard exceptions other than std::exception need one.
  /// </summary>
  public static void ConvertCreation(ref string line, string cppType, int newIndex, ref int parenIndex)
  {
    int typeStart = newIndex + Keywords.New.Length;
    while (typeStart < line.Length && line[typeStart] == ' ')
    {
      typeStart++;
    }
    string typeName = Identifiers.FirstWord(line, typeStart);
    string shortName = typeName.Replace("System::", "").Replace("System.", "");
    if (!exceptions.TryGetValue(shortName, out string[] mapped))
    {
      if (typeName == "std::exception")
      {
        mapped = new[] { typeName, "std::runtime_error" };
      }
      else if (stdExceptions.Contains(cppType) && cppType != "std::exception" && cppType != typeName)
      {
        mapped = new[] { cppType, cppType };
      }
      else
      {
        return;
      }
    }
    string created = mapped[1];
    int typeIndex = line.IndexOf(typeName, typeStart, StringComparison.Ordinal);
    if (typeIndex == -1)
    {
      return;
    }
    line = line.Substring(0, typeIndex) + created + line.Substring(typeIndex + typeName.Length);
    int delta = created.Length - typeName.Length;
    if (parenIndex > typeIndex)
    {
      parenIndex += delta;
      if (parenIndex + 1 < line.Length && line[parenIndex] == '(' && line[parenIndex + 1] == ')' && created != "std::bad_alloc" && created != "std::bad_cast")
      {
        line = line.Insert(parenIndex + 1, "\"\"");
      }
    }
  }

  /// <summary>
  /// Records an exception type used by a throw or catch: standard exceptions need the stdexcept
  /// header; a thrown project exception written without an argument list gets an empty one.
  /// </summary>
  public static void Register(ref string line, string typeName, IncludeTracker includes, string arguments)
  {
    string name = (typeName ?? "").Trim();
    if (name.Length == 0)
    {
      return;
    }
    if (IsStdException(name))
    {
      if (includes != null)
      {
        includes.AddStdExcept();
      }
      return;
    }
    // "throw MyError;" (the parentheses omitted after an object initializer) is not valid C++.
    int throwIndex = StringUtil.IndexOfWord(line, Keywords.Throw, 0, true);
    if (throwIndex > -1)
    {
      string after = line.Substring(throwIndex + Keywords.Throw.Length).Trim().TrimEnd(';').Trim();
      if (after == Keywords.New + " " + name || after == name)
      {
        line = line.TrimEnd().TrimEnd(';') + "();";
      }
    }
  }
}
