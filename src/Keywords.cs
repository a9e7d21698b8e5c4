/// <summary>
/// String constants for C# and C++ keywords, from "base" to "while", so that other code can name
/// them instead of repeating literals. Each value is the keyword's own lowercase spelling. Because
/// they are compile-time constants, they can also serve as case labels in switch statements.
/// </summary>
internal static class Keywords
{
  public const string Base = "base";
  public const string Break = "break";
  public const string Case = "case";
  public const string Catch = "catch";
  public const string Const = "const";
  public const string Continue = "continue";
  public const string Default = "default";
  public const string Extern = "extern";
  public const string Final = "final";
  public const string For = "for";
  public const string Foreach = "foreach";
  public const string Get = "get";
  public const string If = "if";
  public const string Internal = "internal";
  public const string New = "new";
  public const string Nullptr = "nullptr";
  public const string Operator = "operator";
  public const string Out = "out";
  public const string Override = "override";
  public const string Private = "private";
  public const string Protected = "protected";
  public const string Public = "public";
  public const string Return = "return";
  public const string Set = "set";
  public const string Static = "static";
  public const string Switch = "switch";
  public const string This = "this";
  public const string Throw = "throw";
  public const string Using = "using";
  public const string Value = "value";
  public const string Virtual = "virtual";
  public const string Void = "void";
  public const string While = "while";
}
