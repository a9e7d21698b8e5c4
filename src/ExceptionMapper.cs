/*
 * Maps C# exception names onto C++ standard exception types while lines are rewritten. The
 * exceptions table gives the type a catch clause names, and Created narrows it to a type that can
 * be built from a message for throw expressions. ConvertCreation rewrites the type after new in
 * place and keeps the caller's parenthesis index in step. Register either calls AddStdExcept on
 * the include tracker or appends missing parentheses to a bare throw of another type.
 */
using System;
using System.Collections.Generic;

internal static class ExceptionMapper
{
  // C# exception -> the type caught in a catch clause; see Created for the type a throw creates.
  private static readonly Dictionary<string, string> exceptions = new Dictionary<string, string>
  {
    { "Exception", "std::exception" },
    { "SystemException", "std::exception" },
    { "ApplicationException", "std::runtime_error" },
    { "ArgumentException", "std::invalid_argument" },
    { "ArgumentNullException", "std::invalid_argument" },
    { "ArgumentOutOfRangeException", "std::out_of_range" },
    { "IndexOutOfRangeException", "std::out_of_range" },
    { "KeyNotFoundException", "std::out_of_range" },
    { "InvalidOperationException", "std::runtime_error" },
    { "NotSupportedException", "std::logic_error" },
    { "NotImplementedException", "std::logic_error" },
    { "FormatException", "std::invalid_argument" },
    { "OverflowException", "std::overflow_error" },
    { "ArithmeticException", "std::domain_error" },
    { "DivideByZeroException", "std::domain_error" },
    { "NullReferenceException", "std::runtime_error" },
    { "IOException", "std::ios_base::failure" },
    { "TimeoutException", "std::runtime_error" },
    { "InvalidCastException", "std::bad_cast" },
    { "OutOfMemoryException", "std::bad_alloc" }
  };

  /// <summary>
  /// Names that are already C++ standard exception types. IsStdException accepts these as well as
  /// the C# keys of the exceptions table, and ConvertCreation keeps a caller's cppType only when it
  /// is one of them.
  /// </summary>
  private static readonly HashSet<string> stdExceptions = new HashSet<string>
  {
    "std::exception", "std::runtime_error", "std::logic_error", "std::invalid_argument", "std::out_of_range",
    "std::overflow_error", "std::underflow_error", "std::range_error", "std::domain_error", "std::length_error",
    "std::bad_alloc", "std::bad_cast", "std::ios_base::failure"
  };

  public static bool TryGetCatchType(string name, out string cppType)
  {
    if (exceptions.TryGetValue(name, out cppType))
    {
      return true;
    }
    // On a miss the output is the empty string rather than null, so callers can concatenate it
    // without a check.
    cppType = "";
    return false;
  }

  public static bool TryGetCreatedType(string name, out string cppType)
  {
    bool found = TryGetCatchType(name, out cppType);
    // Example: IOException maps to std::ios_base::failure for a catch but to std::runtime_error
    // for a throw.
    cppType = found ? Created(cppType) : "";
    return found;
  }

  // std::exception has no message constructor and std::ios_base::failure needs an error code, so a
  // throw creates std::runtime_error for them.
  private static string Created(string catchType)
  {
    return catchType == "std::exception" || catchType == "std::ios_base::failure" ? "std::runtime_error" : catchType;
  }

  public static bool IsStdException(string typeName)
  {
    // Prefixes are removed anywhere in the name, so System.IOException and System::IOException
    // both reduce to IOException and match.
    string name = (typeName ?? "").Trim().Replace("System::", "").Replace("System.", "");
    return stdExceptions.Contains(name) || exceptions.ContainsKey(name);
  }

  public static void ConvertCreation(ref string line, string cppType, int newIndex, ref int parenIndex)
  {
    int typeStart = ExprUtil.SkipSpaces(line, newIndex + Keywords.New.Length);
    string typeName = Identifiers.FirstWord(line, typeStart);
    string shortName = typeName.Replace("System::", "").Replace("System.", "");
    string created;
    // Three cases choose the new type: a C# name from the table, a literal std::exception, or a
    // differing standard cppType from the caller; any other type leaves the line unchanged.
    if (exceptions.TryGetValue(shortName, out string caught))
    {
      created = Created(caught);
    }
    else if (typeName == "std::exception")
    {
      created = "std::runtime_error";
    }
    else if (stdExceptions.Contains(cppType) && cppType != "std::exception" && cppType != typeName)
    {
      created = cppType;
    }
    else
    {
      return;
    }
    int typeIndex = line.IndexOf(typeName, typeStart, StringComparison.Ordinal);
    if (typeIndex == -1)
    {
      return;
    }
    line = line.Substring(0, typeIndex) + created + line.Substring(typeIndex + typeName.Length);
    // Example: ArgumentException (17 characters) becomes std::invalid_argument (21), so delta is 4
    // and a parenthesis after the type moves right by 4.
    int delta = created.Length - typeName.Length;
    if (parenIndex > typeIndex)
    {
      parenIndex += delta;
      // An empty argument list gets an empty string message; std::bad_alloc and std::bad_cast are
      // left to default construction.
      if (parenIndex + 1 < line.Length && line[parenIndex] == '(' && line[parenIndex + 1] == ')' && created != "std::bad_alloc" && created != "std::bad_cast")
      {
        line = line.Insert(parenIndex + 1, "\"\"");
      }
    }
  }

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
      // Example: "throw new MyError;" leaves after as "new MyError", which matches, so the line
      // becomes "throw new MyError();".
      string after = line.Substring(throwIndex + Keywords.Throw.Length).Trim().TrimEnd(';').Trim();
      if (after == Keywords.New + " " + name || after == name)
      {
        line = line.TrimEnd().TrimEnd(';') + "();";
      }
    }
  }
}
