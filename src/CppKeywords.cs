/*
 * Holds the C++ spellings of `new` and the null literal, plus a set of C++ reserved words that are
 * legal C# identifiers, so callers can check whether a name would clash in C++.
 */
using System.Collections.Generic;

internal static class CppKeywords
{
  public const string NewOperator = "new";
  public const string NullLiteral = "nullptr";

  // C++ keywords and alternative tokens that are not C# keywords, so a C# identifier may use them.
  private static readonly HashSet<string> reserved = new HashSet<string>
  {
    "alignas", "alignof", "and", "and_eq", "asm", "auto", "bitand", "bitor", "char8_t", "char16_t",
    "char32_t", "co_await", "co_return", "co_yield", "compl", "concept", "const_cast", "consteval",
    "constexpr", "constinit", "decltype", "delete", "dynamic_cast", "export", "friend", "inline",
    "mutable", "noexcept", "not", "not_eq", "nullptr", "or", "or_eq", "register", "reinterpret_cast",
    "requires", "signed", "static_assert", "static_cast", "template", "thread_local", "typedef",
    "typeid", "typename", "union", "unsigned", "wchar_t", "xor", "xor_eq", "NULL"
  };

  /// <summary>
  /// A null name returns false. The default comparer is case-sensitive, so "NULL" matches but
  /// "Null" does not.
  /// </summary>
  public static bool IsReserved(string name)
  {
    return name != null && reserved.Contains(name);
  }
}
