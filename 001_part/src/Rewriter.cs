using System;
using System.Collections.Generic;
using System.Text;

internal static class Rewriter
{
  private const string VerbatimOpen = "TangibleTempVerbatimOpenTag";
  private const string VerbatimClose = "TangibleTempVerbatimCloseTag";
  private const string VerbatimQuote = "TangibleTempVerbatimDoubleQuote";
  private const string VerbatimLineJoin = "TangibleTempVerbatimStringLiteralLineJoin";
  private const string VerbatimBackslash = "TangibleTempVerbatimBackslash";

  private static readonly Dictionary<string, string> mathFunctions = new Dictionary<string, string>
  {
    { "Abs", "std::abs" }, { "Acos", "std::acos" }, { "Asin", "std::asin" }, { "Atan", "std::atan" }, { "Atan2", "std::atan2" },
    { "Cos", "std::cos" }, { "Cosh", "std::cosh" }, { "Sin", "std::sin" }, { "Sinh", "std::sinh" }, { "Tan", "std::tan" },
    { "Tanh", "std::tanh" }, { "Exp", "std::exp" }, { "Log10", "std::log10" }, { "Log2", "std::log2" }, { "Sqrt", "std::sqrt" },
    { "Cbrt", "std::cbrt" }, { "Pow", "std::pow" }, { "Floor", "std::floor" }, { "Ceiling", "std::ceil" }, { "Truncate", "std::trunc" },
    { "IEEERemainder", "std::remainder" }, { "FusedMultiplyAdd", "std::fma" }, { "Max", "std::max" }, { "Min", "std::min" }, { "Clamp", "std::clamp" }
  };

  // Sizes that C# gives its built-in types; C++ sizes differ (wchar_t, long).
  private static readonly Dictionary<string, string> csharpSizes = new Dictionary<string, string>
  {
    { "bool", "1" }, { "byte", "1" }, { "sbyte", "1" }, { "char", "2" }, { "short", "2" }, { "ushort", "2" }, { "int", "4" },
    { "uint", "4" }, { "float", "4" }, { "long", "8" }, { "ulong", "8" }, { "double", "8" }, { "decimal", "16" }
  };

  private static readonly HashSet<string> nullableValueTypes = new HashSet<string> { "int", "long", "short", "byte", "sbyte", "uint", "ulong", "ushort", "float", "double", "decimal", "bool", "char", "DateTime", "TimeSpan", "Guid" };

  private static readonly HashSet<string> cppScalarTypes = new HashSet<string> { "int", "long", "short", "char", "bool", "float", "double", "wchar_t", "char16_t", "char32_t", "long long", "unsigned int", "unsigned long", "unsigned short", "unsigned char", "signed char", "unsigned long long", "long double", "std::int8_t", "std::uint8_t", "std::int16_t", "std::uint16_t", "std::int32_t", "std::uint32_t", "std::int64_t", "std::uint64_t", "size_t", "std::size_t" };

  private static bool IsIdentifierChar(char c)
  {
    return char.IsLetterOrDigit(c) || c == '_';
  }

  private static char At(string text, int index)
  {
    return index >= 0 && index < text.Length ? text[index] : '\0';
  }

  /// <summary>
  /// Spans [start, end) of the string and char literals in the line, prefixes ($, @, L, u, U, R)
  /// included. Interpolated holes are part of their literal. An unclosed literal runs to the end.
  /// </summary>
  private static List<int[]> FindLiterals(string line)
  {
    var spans = new List<int[]>();
    for (int i = 0; i < line.Length; i++)
    {
      char c = line[i];
      if (c == '/' && At(line, i + 1) == '/')
      {
        break;
      }
      if (c != '"' && c != '\'')
      {
        continue;
      }
      int start = i;
      bool verbatim = false;
      bool interpolated = false;
      while (start > 0 && "$@LuUR8".IndexOf(line[start - 1]) > -1 && (start == 1 || !IsIdentifierChar(line[start - 2]) || "$@".IndexOf(line[start - 1]) > -1))
      {
        verbatim |= line[start - 1] == '@' || line[start - 1] == 'R';
        interpolated |= line[start - 1] == '$';
        start--;
      }
      int end = c == '"' ? SkipString(line, i, verbatim, interpolated) : SkipChar(line, i);
      spans.Add(new[] { start, end });
      i = end - 1;
    }
    return spans;
  }

  private static int SkipChar(string line, int quote)
  {
    for (int i = quote + 1; i < line.Length; i++)
    {
      if (line[i] == '\\')
      {
        i++;
      }
      else if (line[i] == '\'')
      {
        return i + 1;
      }
    }
    return line.Length;
  }

  private static int SkipString(string line, int quote, bool verbatim, bool interpolated)
  {
    int depth = 0;
    for (int i = quote + 1; i < line.Length; i++)
    {
      char c = line[i];
      if (depth > 0)
      {
        if (c == '"' || c == '\'')
        {
          int nestedStart = i;
          bool nestedVerbatim = i > 0 && line[i - 1] == '@';
          bool nestedInterpolated = i > 0 && line[i - 1] == '$';
          i = (c == '"' ? SkipString(line, nestedStart, nestedVerbatim, nestedInterpolated) : SkipChar(line, nestedStart)) - 1;
        }
        else if (c == '{')
        {
          depth++;
        }
        else if (c == '}')
        {
          depth--;
        }
        continue;
      }
      if (!verbatim && c == '\\')
      {
        i++;
      }
      else if (interpolated && c == '{')
      {
        if (At(line, i + 1) == '{')
        {
          i++;
        }
        else
        {
          depth = 1;
        }
      }
      else if (c == '"')
      {
        if (verbatim && At(line, i + 1) == '"')
        {
          i++;
          continue;
        }
        return i + 1;
      }
    }
    return line.Length;
  }

  private static bool InLiteral(List<int[]> spans, int index)
  {
    foreach (int[] span in spans)
    {
      if (index >= span[0] && index < span[1])
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Index of text outside literals at or after start, not preceded by an identifier character
  /// (nor by '.' when qualifiedOnly is false and text starts with a letter). -1 when absent.
  /// </summary>
  private static int FindCode(string line, string text, int start)
  {
    var spans = FindLiterals(line);
    for (int i = line.IndexOf(text, Math.Max(start, 0), StringComparison.Ordinal); i > -1; i = line.IndexOf(text, i + 1, StringComparison.Ordinal))
    {
      if (InLiteral(spans, i))
      {
        continue;
      }
      if (IsIdentifierChar(text[0]) && (IsIdentifierChar(At(line, i - 1)) || At(line, i - 1) == '.' || At(line, i - 1) == '@' || (At(line, i - 1) == ':' && At(line, i - 2) == ':')))
      {
        continue;
      }
      if (IsIdentifierChar(text[text.Length - 1]) && IsIdentifierChar(At(line, i + text.Length)))
      {
        continue;
      }
      return i;
    }
    return -1;
  }

  /// <summary>
  /// Finds "prefix.Name(" for any of the prefixes (both '.' and '::' forms) and returns the
  /// member name, the start of the qualified name and the '(' index; false when absent.
  /// </summary>
  private static bool FindQualifiedCall(string line, string[] owners, int start, out int callStart, out string member, out int openParen)
  {
    callStart = -1;
    member = "";
    openParen = -1;
    int best = -1;
    string bestOwner = "";
    foreach (string owner in owners)
    {
      foreach (string separator in new[] { ".", "::" })
      {
        int found = FindCode(line, owner + separator, start);
        if (found > -1 && (best == -1 || found < best))
        {
          best = found;
          bestOwner = owner + separator;
        }
      }
    }
    if (best == -1)
    {
      return false;
    }
    int nameStart = best + bestOwner.Length;
    int nameEnd = nameStart;
    while (nameEnd < line.Length && IsIdentifierChar(line[nameEnd]))
    {
      nameEnd++;
    }
    callStart = best;
    member = line.Substring(nameStart, nameEnd - nameStart);
    openParen = At(line, nameEnd) == '(' ? nameEnd : -1;
    return member.Length > 0;
  }

  /// <summary>
  /// @"..." becomes the temporary verbatim literal that FinalPass turns into a raw literal:
  /// quotes, backslashes and line breaks are spelled with placeholders. A literal not closed on
  /// this line gets no close tag, and SyntaxFixer.ProcessLine joins the following lines to it.
  /// Interpolated verbatim literals become ordinary interpolated literals with escapes.
  /// </summary>
  public static void RewriteVerbatimStrings(ref string line)
  {
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      int end = spans[s][1];
      int quote = line.IndexOf('"', start);
      if (quote < 0 || quote >= end)
      {
        continue;
      }
      string prefix = line.Substring(start, quote - start);
      if (prefix.IndexOf('@') == -1)
      {
        continue;
      }
      bool closed = end <= line.Length && end - 1 > quote && line[end - 1] == '"' && !(end - 2 > quote && line[end - 2] == '"' && CountTrailingQuotes(line, quote + 1, end) % 2 == 0);
      string body = line.Substring(quote + 1, (closed ? end - 1 : end) - quote - 1);
      string replacement;
      if (prefix.IndexOf('$') > -1)
      {
        string escaped = body.Replace("\\", "\\\\").Replace("\"\"", "\\\"").Replace("\r\n", "\\n").Replace("\n", "\\n");
        replacement = "$\"" + escaped + (closed ? "\"" : "");
      }
      else
      {
        replacement = "\"" + VerbatimOpen + EncodeVerbatim(body) + (closed ? VerbatimClose + "\"" : "");
      }
      line = line.Substring(0, start) + replacement + line.Substring(end);
    }
  }

  private static int CountTrailingQuotes(string line, int from, int end)
  {
    int count = 0;
    for (int i = end - 1; i >= from && line[i] == '"'; i--)
    {
      count++;
    }
    return count;
  }

  /// <summary>
  /// Spells the body of a verbatim literal with the FinalPass placeholders.
  /// </summary>
  public static string EncodeVerbatim(string body)
  {
    return body.Replace("\"\"", VerbatimQuote).Replace("\\", VerbatimBackslash).Replace("\r\n", VerbatimLineJoin).Replace("\n", VerbatimLineJoin).Replace("\r", VerbatimLineJoin);
  }

  /// <summary>
  /// $"a {x,5:F2}" and string.Format("a {0:F2}", x) become std::format calls; C# alignment and
  /// standard format strings are turned into std::format specifications.
  /// </summary>
  public static void RewriteStringFormatting(ref string line, bool isDeclaration, StringBuilder output)
  {
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      int end = spans[s][1];
      int quote = line.IndexOf('"', start);
      if (quote < 0 || quote >= end || line.Substring(start, quote - start) != "$" || line[end - 1] != '"')
      {
        continue;
      }
      line = line.Substring(0, start) + ConvertInterpolation(line.Substring(quote + 1, end - quote - 2)) + line.Substring(end);
    }
    int callStart;
    string member;
    int openParen;
    int from = 0;
    while (FindQualifiedCall(line, new[] { "string", "String", "System.String" }, from, out callStart, out member, out openParen))
    {
      from = callStart + 1;
      if (member != "Format" || openParen == -1)
      {
        continue;
      }
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        break;
      }
      string[] arguments = StringUtil.SplitTopLevel(line.Substring(openParen + 1, closeParen - openParen - 1), ',', false);
      string format = arguments.Length > 0 ? arguments[0].Trim() : "";
      string rest = "";
      for (int i = 1; i < arguments.Length; i++)
      {
        rest += ", " + arguments[i].Trim();
      }
      string call;
      if (format.StartsWith("\"") && format.EndsWith("\"") && format.Length > 1)
      {
        call = "std::format(\"" + ConvertFormatItems(format.Substring(1, format.Length - 2)) + "\"" + rest + ")";
      }
      else
      {
        // A format string known only at run time goes through std::vformat.
        call = "std::vformat(" + format + ", std::make_wformat_args(" + rest.TrimStart(',', ' ') + "))";
      }
      line = line.Substring(0, callStart) + call + line.Substring(closeParen + 1);
    }
  }

  private static string ConvertInterpolation(string body)
  {
    var format = new StringBuilder();
    var arguments = new StringBuilder();
    int holes = 0;
    for (int i = 0; i < body.Length; i++)
    {
      char c = body[i];
      if ((c == '{' || c == '}') && At(body, i + 1) == c)
      {
        format.Append(c).Append(c);
        i++;
        continue;
      }
      if (c == '\\')
      {
        format.Append(c).Append(At(body, i + 1));
        i++;
        continue;
      }
      if (c != '{')
      {
        format.Append(c);
        continue;
      }
      // The hole ends at its '}' at depth zero; ',' and ':' at that depth start the alignment and
      // the format string.
      int depth = 0;
      int j = i + 1;
      int comma = -1;
      int colon = -1;
      for (; j < body.Length; j++)
      {
        char h = body[j];
        if (h == '"' || h == '\'')
        {
          j = (h == '"' ? SkipString(body, j, At(body, j - 1) == '@', At(body, j - 1) == '$') : SkipChar(body, j)) - 1;
        }
        else if (h == '(' || h == '[' || h == '{')
        {
          depth++;
        }
        else if (h == ')' || h == ']' || (h == '}' && depth > 0))
        {
          depth--;
        }
        else if (h == '}')
        {
          break;
        }
        else if (depth == 0 && h == ',' && comma == -1 && colon == -1)
        {
          comma = j;
        }
        else if (depth == 0 && h == ':' && colon == -1 && !(At(body, j + 1) == ':' || At(body, j - 1) == ':'))
        {
          colon = j;
        }
      }
      int expressionEnd = comma > -1 ? comma : (colon > -1 ? colon : j);
      string expression = body.Substring(i + 1, expressionEnd - i - 1).Trim();
      string alignment = comma > -1 ? body.Substring(comma + 1, (colon > -1 ? colon : j) - comma - 1).Trim() : "";
      string formatText = colon > -1 ? body.Substring(colon + 1, Math.Min(j, body.Length) - colon - 1) : "";
      format.Append("{" + ConvertSpecification(alignment, formatText) + "}");
      arguments.Append(", " + expression);
      holes++;
      i = j;
    }
    if (holes == 0)
    {
      return "\"" + format.ToString().Replace("{{", "{").Replace("}}", "}") + "\"";
    }
    return "std::format(\"" + format + "\"" + arguments + ")";
  }

  /// <summary>
  /// Converts the items of a composite format string: "{0,-5:F2}" gives "{0:&lt;5.2f}".
  /// </summary>
  private static string ConvertFormatItems(string format)
  {
    var result = new StringBuilder();
    for (int i = 0; i < format.Length; i++)
    {
      char c = format[i];
      if ((c == '{' || c == '}') && At(format, i + 1) == c)
      {
        result.Append(c).Append(c);
        i++;
        continue;
      }
      int close = c == '{' ? format.IndexOf('}', i) : -1;
      if (close == -1)
      {
        result.Append(c);
        continue;
      }
      string item = format.Substring(i + 1, close - i - 1);
      int colon = item.IndexOf(':');
      string head = colon > -1 ? item.Substring(0, colon) : item;
      string formatText = colon > -1 ? item.Substring(colon + 1) : "";
      int comma = head.IndexOf(',');
      string index = (comma > -1 ? head.Substring(0, comma) : head).Trim();
      string alignment = comma > -1 ? head.Substring(comma + 1).Trim() : "";
      string specification = ConvertSpecification(alignment, formatText);
      result.Append("{" + index + specification + "}");
      i = close;
    }
    return result.ToString();
  }

  /// <summary>
  /// C# alignment ("5", "-5") and standard format ("F2", "D3", "X", "E2", "N0", "0.00") as a
  /// std::format specification with its leading ':', or "" when there is none. Formats with no
  /// std::format counterpart (currency, percent, dates) are dropped.
  /// </summary>
  private static string ConvertSpecification(string alignment, string formatText)
  {
    string align = "";
    string width = "";
    if (alignment.Length > 0)
    {
      align = alignment.StartsWith("-") ? "<" : ">";
      width = alignment.TrimStart('-', '+').Trim();
    }
    string type = "";
    string precision = "";
    bool zeroPad = false;
    string text = formatText.Trim();
    if (text.Length > 0)
    {
      char kind = text[0];
      string digits = text.Substring(1);
      bool numeric = digits.Length == 0 || int.TryParse(digits, out _);
      if (numeric && (kind == 'F' || kind == 'f' || kind == 'N' || kind == 'n'))
      {
        precision = "." + (digits.Length > 0 ? digits : "2");
        type = "f";
      }
      else if (numeric && (kind == 'E' || kind == 'e'))
      {
        precision = digits.Length > 0 ? "." + digits : "";
        type = kind.ToString();
      }
      else if (numeric && (kind == 'X' || kind == 'x' || kind == 'D' || kind == 'd'))
      {
        type = kind == 'X' || kind == 'x' ? kind.ToString() : "";
        if (digits.Length > 0 && align.Length == 0)
        {
          zeroPad = true;
          width = digits;
        }
      }
      else if (numeric && (kind == 'G' || kind == 'g'))
      {
        type = "g";
        precision = digits.Length > 0 ? "." + digits : "";
      }
      else if (text.Trim('0', '#', '.', ',').Length == 0 && text.IndexOf('.') > -1)
      {
        precision = "." + (text.Length - text.IndexOf('.') - 1);
        type = "f";
      }
    }
    string specification = align + (zeroPad ? "0" : "") + width + precision + type;
    return specification.Length > 0 ? ":" + specification : "";
  }

  /// <summary>
  /// Math.X (and MathF.X) calls become their &lt;cmath&gt; or &lt;algorithm&gt; functions;
  /// Math.PI and Math.E become std::numbers constants. Calls with no std function keep the form
  /// "MathHelper::X" from the helper header, which sets needsHelpers.
  /// </summary>
  public static void RewriteMathCalls(ref string line, IncludeTracker includes, ref bool needsHelpers)
  {
    int from = 0;
    while (FindQualifiedCall(line, new[] { "Math", "MathF", "System.Math" }, from, out int callStart, out string member, out int openParen))
    {
      int nameEnd = openParen > -1 ? openParen : line.IndexOf(member, callStart, StringComparison.Ordinal) + member.Length;
      string replacement = null;
      int replaceEnd = nameEnd;
      if (openParen == -1)
      {
        if (member == "PI" || member == "E" || member == "Tau")
        {
          includes.Add("numbers");
          replacement = member == "PI" ? "std::numbers::pi" : member == "E" ? "std::numbers::e" : "(2 * std::numbers::pi)";
        }
      }
      else
      {
        int closeParen = Brackets.FindClose(line, openParen);
        string[] arguments = closeParen > -1 ? StringUtil.SplitTopLevel(line.Substring(openParen + 1, closeParen - openParen - 1), ',', false) : new string[0];
        includes.Add("cmath");
        if (member == "Round" && closeParen > -1)
        {
          // C# rounds halves to even, as std::nearbyint does in the default rounding mode.
          string value = arguments[0].Trim();
          replacement = arguments.Length == 2 && !arguments[1].Contains("MidpointRounding") ? "(std::nearbyint((" + value + ") * std::pow(10, " + arguments[1].Trim() + ")) / std::pow(10, " + arguments[1].Trim() + "))" : (arguments.Length > 1 && arguments[arguments.Length - 1].Contains("AwayFromZero") ? "std::round(" + value + ")" : "std::nearbyint(" + value + ")");
          replaceEnd = closeParen + 1;
        }
        else if (member == "Log" && arguments.Length == 2)
        {
          replacement = "(std::log(" + arguments[0].Trim() + ") / std::log(" + arguments[1].Trim() + "))";
          replaceEnd = closeParen + 1;
        }
        else if (member == "Log")
        {
          replacement = "std::log";
        }
        else if (member == "Sign" && arguments.Length == 1)
        {
          string value = arguments[0].Trim();
          replacement = "((" + value + " > 0) - (" + value + " < 0))";
          replaceEnd = closeParen + 1;
        }
        else if (member == "BigMul" && arguments.Length == 2)
        {
          replacement = "(static_cast<long long>(" + arguments[0].Trim() + ") * (" + arguments[1].Trim() + "))";
          replaceEnd = closeParen + 1;
        }
        else if (mathFunctions.TryGetValue(member, out string function))
        {
          if (member == "Max" || member == "Min" || member == "Clamp")
          {
            includes.Add("algorithm");
          }
          replacement = function;
        }
        else
        {
          needsHelpers = true;
          replacement = "MathHelper::" + member;
        }
      }
      if (replacement == null)
      {
        from = callStart + 1;
        continue;
      }
      line = line.Substring(0, callStart) + replacement + line.Substring(replaceEnd);
      from = callStart + replacement.Length;
    }
  }

  /// <summary>
  /// Console output and input calls become std::wcout, std::wcerr and std::wcin expressions:
  /// "Console.WriteLine(x)" gives "std::wcout &lt;&lt; x &lt;&lt; std::endl". Composite
  /// formats go through std::format.
  /// </summary>
  public static void RewriteConsoleCalls(ref string line, IncludeTracker includes)
  {
    int from = 0;
    while (FindQualifiedCall(line, new[] { "Console", "System.Console" }, from, out int callStart, out string member, out int openParen))
    {
      string stream = "std::wcout";
      int nameStart = line.IndexOf(member, callStart, StringComparison.Ordinal);
      if ((member == "Error" || member == "Out") && At(line, nameStart + member.Length) == '.')
      {
        stream = member == "Error" ? "std::wcerr" : "std::wcout";
        int subStart = nameStart + member.Length + 1;
        int subEnd = subStart;
        while (subEnd < line.Length && IsIdentifierChar(line[subEnd]))
        {
          subEnd++;
        }
        member = line.Substring(subStart, subEnd - subStart);
        openParen = At(line, subEnd) == '(' ? subEnd : -1;
      }
      int closeParen = openParen > -1 ? Brackets.FindClose(line, openParen) : -1;
      if (closeParen == -1)
      {
        from = callStart + 1;
        continue;
      }
      string inner = line.Substring(openParen + 1, closeParen - openParen - 1).Trim();
      string[] arguments = inner.Length > 0 ? StringUtil.SplitTopLevel(inner, ',', false) : new string[0];
      string value = "";
      if (arguments.Length > 1 && arguments[0].Trim().StartsWith("\""))
      {
        string format = arguments[0].Trim();
        value = "std::format(\"" + ConvertFormatItems(format.Substring(1, format.Length - 2)) + "\"";
        for (int i = 1; i < arguments.Length; i++)
        {
          value += ", " + arguments[i].Trim();
        }
        value += ")";
        includes.Add("format");
      }
      else if (arguments.Length == 1)
      {
        value = ExprUtil.NeedsParentheses(inner) ? "(" + inner + ")" : inner;
      }
      string replacement;
      switch (member)
      {
        case "WriteLine":
          replacement = stream + (value.Length > 0 ? " << " + value : "") + " << std::endl";
          break;
        case "Write":
          replacement = stream + " << " + (value.Length > 0 ? value : "L\"\"");
          break;
        case "ReadLine":
          replacement = "[] { std::wstring line; std::getline(std::wcin, line); return line; }()";
          break;
        case "Read":
        case "ReadKey":
          replacement = "std::wcin.get()";
          break;
        default:
          replacement = null;
          break;
      }
      if (replacement == null)
      {
        from = callStart + 1;
        continue;
      }
      includes.Add("iostream");
      line = line.Substring(0, callStart) + replacement + line.Substring(closeParen + 1);
      from = callStart + replacement.Length;
    }
  }

  /// <summary>
  /// Nullable value types become std::optional: "int?" and "Nullable&lt;int&gt;" give
  /// "std::optional&lt;int&gt;", HasValue gives has_value(), GetValueOrDefault gives value_or,
  /// and null assigned to an optional gives std::nullopt.
  /// </summary>
  public static void RewriteNullable(ref string line)
  {
    bool declaresOptional = false;
    foreach (string typeName in nullableValueTypes)
    {
      int index = 0;
      while ((index = FindCode(line, typeName + "?", index)) > -1)
      {
        int after = index + typeName.Length + 1;
        char next = At(line, after);
        // "x ? a : b" and "x?.y" are not nullable types: the '?' must be followed by a declarator,
        // a closing '>', ',' or ')' or an array rank.
        bool isType = next == '>' || next == ',' || next == ')' || next == '[' || (next == ' ' && IsIdentifierChar(At(line, after + 1)) && FollowedByDeclarator(line, after + 1));
        if (isType)
        {
          line = line.Substring(0, index) + "std::optional<" + typeName + ">" + line.Substring(after);
          declaresOptional = true;
        }
        index++;
      }
    }
    int nullableIndex;
    while ((nullableIndex = FindCode(line, "Nullable<", 0)) > -1)
    {
      line = line.Substring(0, nullableIndex) + "std::optional<" + line.Substring(nullableIndex + "Nullable<".Length);
      declaresOptional = true;
    }
    line = ReplaceCode(line, ".HasValue", ".has_value()");
    line = ReplaceCode(line, ".GetValueOrDefault()", ".value_or({})");
    line = ReplaceCode(line, ".GetValueOrDefault(", ".value_or(");
    if (declaresOptional)
    {
      line = ReplaceCode(line, "= nullptr", "= std::nullopt");
      line = ReplaceCode(line, "= null;", "= std::nullopt;");
    }
  }

  private static bool FollowedByDeclarator(string line, int start)
  {
    int i = start;
    while (i < line.Length && IsIdentifierChar(line[i]))
    {
      i++;
    }
    while (i < line.Length && line[i] == ' ')
    {
      i++;
    }
    char next = At(line, i);
    return next == '\0' || next == ';' || next == ',' || next == ')' || (next == '=' && At(line, i + 1) != '=') || next == '{';
  }

  /// <summary>
  /// Replaces every occurrence of text outside literals.
  /// </summary>
  private static string ReplaceCode(string line, string text, string replacement)
  {
    int index = 0;
    var spans = FindLiterals(line);
    while ((index = line.IndexOf(text, index, StringComparison.Ordinal)) > -1)
    {
      if (InLiteral(spans, index) || (IsIdentifierChar(text[0]) && IsIdentifierChar(At(line, index - 1))) || (IsIdentifierChar(text[text.Length - 1]) && IsIdentifierChar(At(line, index + text.Length))))
      {
        index++;
        continue;
      }
      line = line.Substring(0, index) + replacement + line.Substring(index + text.Length);
      index += replacement.Length;
      spans = FindLiterals(line);
    }
    return line;
  }

  /// <summary>
  /// Char literals get the prefix of the target string type: 'a' gives L'a' for std::wstring.
  /// </summary>
  public static void RewriteCharLiterals(ref string line)
  {
    string prefix = LiteralPrefix();
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      if (line[start] == '\'' && spans[s][1] - start > 2)
      {
        line = line.Insert(start, prefix);
      }
    }
  }

  private static string LiteralPrefix()
  {
    switch (Options.Cpp.StringType)
    {
      case StringKind.StdU16String:
        return "u";
      case StringKind.StdU32String:
        return "U";
      default:
        return "L";
    }
  }

  /// <summary>
  /// The target-typed "default" literal becomes "{}", value-initialization of the target type.
  /// "default(T)", "default:" labels and "= default" members are left alone.
  /// </summary>
  public static void RewriteDefaultValues(ref string line)
  {
    int index = 0;
    while ((index = FindCode(line, "default", index)) > -1)
    {
      int after = index + "default".Length;
      int next = after;
      while (next < line.Length && line[next] == ' ')
      {
        next++;
      }
      char following = At(line, next);
      string before = line.Substring(0, index).TrimEnd();
      bool isLabel = following == ':' || following == '(' || before.Length == 0 || before.EndsWith("case");
      if (!isLabel && !(before.EndsWith("=") && following == ';' && IsDefaultedMember(before)))
      {
        line = line.Substring(0, index) + "{}" + line.Substring(after);
      }
      index++;
    }
  }

  // A "Member() = default;" declaration keeps its C++ meaning.
  private static bool IsDefaultedMember(string before)
  {
    return before.TrimEnd('=', ' ').EndsWith(")");
  }

  /// <summary>
  /// sizeof of a C# built-in type becomes the size C# gives it (C++ sizes of wchar_t and long
  /// differ); Marshal.SizeOf becomes sizeof.
  /// </summary>
  public static void RewriteSizeOf(ref string line)
  {
    int index = 0;
    while ((index = FindCode(line, "sizeof", index)) > -1)
    {
      int open = index + "sizeof".Length;
      while (open < line.Length && line[open] == ' ')
      {
        open++;
      }
      int close = At(line, open) == '(' ? Brackets.FindClose(line, open) : -1;
      if (close > -1 && csharpSizes.TryGetValue(line.Substring(open + 1, close - open - 1).Trim(), out string size))
      {
        line = line.Substring(0, index) + size + line.Substring(close + 1);
      }
      index++;
    }
    int from = 0;
    while (FindQualifiedCall(line, new[] { "Marshal", "System.Runtime.InteropServices.Marshal" }, from, out int callStart, out string member, out int openParen))
    {
      from = callStart + 1;
      int nameEnd = line.IndexOf(member, callStart, StringComparison.Ordinal) + member.Length;
      if (member != "SizeOf")
      {
        continue;
      }
      if (At(line, nameEnd) == '<')
      {
        int angleEnd = Brackets.FindCloseAngle(line, nameEnd);
        if (angleEnd > -1 && At(line, angleEnd + 1) == '(' && At(line, angleEnd + 2) == ')')
        {
          line = line.Substring(0, callStart) + "sizeof(" + line.Substring(nameEnd + 1, angleEnd - nameEnd - 1) + ")" + line.Substring(angleEnd + 3);
        }
      }
      else if (openParen > -1)
      {
        string inner = Brackets.Inner(line, openParen);
        int closeParen = Brackets.FindClose(line, openParen);
        if (inner.StartsWith("typeof(") && inner.EndsWith(")"))
        {
          inner = inner.Substring("typeof(".Length, inner.Length - "typeof(".Length - 1);
        }
        line = line.Substring(0, callStart) + "sizeof(" + inner + ")" + line.Substring(closeParen + 1);
      }
    }
  }

  /// <summary>
  /// Operators ahead of the is/?? conversions: "is not" is marked " @not" for ConvertIsOperator,
  /// "a ??= b" becomes "a = a ?? b", "x as T" becomes a dynamic_cast to T's C++ cast type (a
  /// checked std::any_cast for an object in std::any), and a
  /// number concatenated to a string becomes its text (RewriteConcatenation).
  /// </summary>
  public static void RewriteOperators(ref string line)
  {
    RewriteConcatenation(ref line);
    int index = 0;
    while ((index = FindCode(line, "is not ", index)) > -1)
    {
      line = line.Substring(0, index) + "is @not " + line.Substring(index + "is not ".Length);
      index += "is @not ".Length;
    }
    index = FindCode(line, "??=", 0);
    if (index > -1)
    {
      string target = ExprUtil.OperandBefore(line, index, OperandOptions.None).Trim();
      if (target.Length > 0)
      {
        line = line.Substring(0, index).TrimEnd() + " = " + target + " ?? " + line.Substring(index + 3).TrimStart();
      }
    }
    index = line.Length;
    while (index > 0 && (index = LastCode(line, " as ", index - 1)) > -1)
    {
      string operand = ExprUtil.OperandBefore(line, index, OperandOptions.None).Trim();
      string typeName = ExprUtil.OperandAfter(line, index + 3, OperandOptions.None).Trim();
      if (operand.Length == 0 || typeName.Length == 0)
      {
        continue;
      }
      int operandStart = line.LastIndexOf(operand, index, StringComparison.Ordinal);
      int typeEnd = line.IndexOf(typeName, index + 3, StringComparison.Ordinal) + typeName.Length;
      string castType = CppHelper.GetCastType(typeName);
      string cast = "dynamic_cast<" + castType + ">(" + operand + ")";
      // An object held in std::any is taken out only when it holds that type.
      if (Options.Cpp.UseStdAny && TypeResolver.GetBuiltInKind(TypeResolver.GetTypeName(operand, false)) == BuiltInType.Object)
      {
        cast = "(" + operand + ".type() == typeid(" + castType + ") ? std::any_cast<" + castType + ">(" + operand + ") : " + Keywords.Nullptr + ")";
      }
      line = line.Substring(0, operandStart) + cast + line.Substring(typeEnd);
      index = operandStart;
    }
  }

  private static readonly HashSet<string> numberTypes = new HashSet<string> { "sbyte", "byte", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "SByte", "Byte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal" };

  /// <summary>
  /// C# '+' (and "+=") with a string operand concatenates, turning a number on the other side
  /// into its text; C++ has no such operator, so the number becomes std::to_wstring(n) (or
  /// std::to_string). A '+' chain runs left to right: once it holds a string, the operands after
  /// it are concatenated too. A product next to the '+' ("a * b") is converted as a whole.
  /// </summary>
  private static void RewriteConcatenation(ref string line)
  {
    string stringType = TypeMapper.ToCpp("string");
    string toText = stringType == "std::wstring" ? "std::to_wstring" : stringType == "std::string" ? "std::to_string" : "";
    int stringEnd = -1;
    for (int i = FindCode(line, "+", 0); i > -1 && toText.Length > 0; i = FindCode(line, "+", i + 1))
    {
      bool compound = At(line, i + 1) == '=';
      if (At(line, i + 1) == '+' || At(line, i - 1) == '+')
      {
        continue;
      }
      string left = ExprUtil.OperandBefore(line, i, OperandOptions.None).Trim();
      string right = ExprUtil.OperandAfter(line, compound ? i + 1 : i, OperandOptions.None);
      if (left.Length == 0 || right.Length == 0)
      {
        continue;
      }
      int leftEnd = line.Substring(0, i).TrimEnd().Length;
      int leftStart = leftEnd - left.Length;
      int rightStart = line.IndexOf(right, i + 1, StringComparison.Ordinal);
      int rightEnd = rightStart + right.Length;
      bool leftIsText = leftEnd == stringEnd || IsTextOperand(left);
      // A product or quotient next to the '+' binds first: it is the operand as a whole.
      while ("*/%".IndexOf(StringUtil.CharBefore(line, leftStart - 1)) > -1)
      {
        int op = line.LastIndexOfAny("*/%".ToCharArray(), leftStart - 1);
        string more = ExprUtil.OperandBefore(line, op, OperandOptions.None).Trim();
        if (more.Length == 0)
        {
          break;
        }
        leftStart = line.Substring(0, op).TrimEnd().Length - more.Length;
      }
      while ("*/%".IndexOf(StringUtil.CharAfter(line, rightEnd)) > -1)
      {
        int op = line.IndexOfAny("*/%".ToCharArray(), rightEnd);
        string more = ExprUtil.OperandAfter(line, op, OperandOptions.None);
        if (more.Length == 0)
        {
          break;
        }
        rightEnd = line.IndexOf(more, op + 1, StringComparison.Ordinal) + more.Length;
      }
      left = line.Substring(leftStart, leftEnd - leftStart);
      right = line.Substring(rightStart, rightEnd - rightStart);
      char beforeLeft = StringUtil.CharBefore(line, leftStart - 1);
      char afterRight = StringUtil.CharAfter(line, rightEnd);
      if (leftIsText && afterRight != '.' && (!compound || afterRight == ';' || afterRight == '\0') && IsNumberOperand(right))
      {
        string text = toText + "(" + right + ")";
        line = line.Substring(0, rightStart) + text + line.Substring(rightEnd);
        rightEnd = rightStart + text.Length;
      }
      else if (!compound && !leftIsText && "+-".IndexOf(beforeLeft) == -1 && IsTextOperand(right) && IsNumberOperand(left))
      {
        string text = toText + "(" + left + ")";
        line = line.Substring(0, leftStart) + text + line.Substring(leftEnd);
        rightEnd += text.Length - left.Length;
        i += text.Length - left.Length;
        leftIsText = true;
      }
      stringEnd = leftIsText || IsTextOperand(right) ? rightEnd : -1;
    }
  }

  private static bool IsTextOperand(string operand)
  {
    return operand.StartsWith("\"") || operand.StartsWith("L\"") || operand.StartsWith("$\"") || operand.StartsWith("@\"") || TypeResolver.IsStringExpression(operand);
  }

  private static bool IsNumberOperand(string operand)
  {
    return TypeResolver.TryGetType(operand, out string typeName, out _, out string arraySuffix, false, true) && arraySuffix.Length == 0 && numberTypes.Contains(typeName);
  }

  private static int LastCode(string line, string text, int start)
  {
    var spans = FindLiterals(line);
    for (int i = line.LastIndexOf(text, Math.Min(start, line.Length - 1), StringComparison.Ordinal); i > -1; i = i > 0 ? line.LastIndexOf(text, i - 1, StringComparison.Ordinal) : -1)
    {
      if (!InLiteral(spans, i))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// "base.Member" becomes "Base::Member", naming the base class; with no known base class the
  /// access gets a note.
  /// </summary>
  public static void RewriteMemberAccess(ref string line)
  {
    int index = 0;
    while ((index = FindCode(line, "base.", index)) > -1)
    {
      string baseClass = ClassContext.Current.BaseClass;
      if (string.IsNullOrEmpty(baseClass))
      {
        Notes.Add(NoteKind.NoBaseClassDetermined);
        return;
      }
      line = line.Substring(0, index) + baseClass.Replace(".", "::") + "::" + line.Substring(index + "base.".Length);
      index += baseClass.Length;
    }
  }

  /// <summary>
  /// Static string members: string.IsNullOrEmpty, IsNullOrWhiteSpace, Empty, Concat, Compare,
  /// Equals and Copy become std::wstring expressions.
  /// </summary>
  public static void RewriteStringMethods(ref string line)
  {
    int from = 0;
    while (FindQualifiedCall(line, new[] { "string", "String", "System.String", "std::wstring" }, from, out int callStart, out string member, out int openParen))
    {
      int nameEnd = line.IndexOf(member, callStart, StringComparison.Ordinal) + member.Length;
      string replacement = null;
      int replaceEnd = nameEnd;
      if (member == "Empty" && openParen == -1)
      {
        replacement = "\"\"";
      }
      else if (openParen > -1)
      {
        int closeParen = Brackets.FindClose(line, openParen);
        string[] arguments = closeParen > -1 ? StringUtil.SplitTopLevel(line.Substring(openParen + 1, closeParen - openParen - 1), ',', false) : new string[0];
        for (int i = 0; i < arguments.Length; i++)
        {
          arguments[i] = arguments[i].Trim();
          if (ExprUtil.NeedsParentheses(arguments[i]))
          {
            arguments[i] = "(" + arguments[i] + ")";
          }
        }
        replaceEnd = closeParen + 1;
        if (member == "IsNullOrEmpty" && arguments.Length == 1)
        {
          replacement = arguments[0] + ".empty()";
        }
        else if (member == "IsNullOrWhiteSpace" && arguments.Length == 1)
        {
          replacement = "(" + arguments[0] + ".find_first_not_of(L\" \\t\\n\\r\\f\\v\") == std::wstring::npos)";
        }
        else if (member == "Concat" && arguments.Length > 1)
        {
          replacement = "(" + string.Join(" + ", arguments) + ")";
        }
        else if (member == "Compare" && arguments.Length == 2)
        {
          replacement = arguments[0] + ".compare(" + arguments[1] + ")";
        }
        else if (member == "Equals" && arguments.Length == 2)
        {
          replacement = "(" + arguments[0] + " == " + arguments[1] + ")";
        }
        else if (member == "Copy" && arguments.Length == 1)
        {
          replacement = "std::wstring(" + arguments[0] + ")";
        }
      }
      if (replacement == null || replaceEnd <= callStart)
      {
        from = callStart + 1;
        continue;
      }
      line = line.Substring(0, callStart) + replacement + line.Substring(replaceEnd);
      from = callStart + replacement.Length;
    }
  }

  /// <summary>
  /// String literals get the prefix of the target string type: "a" gives L"a" for std::wstring.
  /// Literals already prefixed (L, u, U, u8, R) are left alone.
  /// </summary>
  public static void RewriteStringLiterals(ref string line)
  {
    string prefix = LiteralPrefix();
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      if (line[start] == '"')
      {
        line = line.Insert(start, prefix);
      }
    }
  }

  /// <summary>
  /// Final cast forms: casts of smart pointers use std::static_pointer_cast and
  /// std::dynamic_pointer_cast, a static_cast to std::wstring becomes std::to_wstring, and
  /// C-style casts left to scalar types become static_cast.
  /// </summary>
  public static void RewriteCasts(ref string line)
  {
    foreach (string kind in new[] { "static", "dynamic" })
    {
      string pattern = kind + "_cast<std::shared_ptr<";
      int index;
      while ((index = FindCode(line, pattern, 0)) > -1)
      {
        int outerAngle = index + kind.Length + "_cast".Length;
        int outerClose = Brackets.FindCloseAngle(line, outerAngle);
        int innerAngle = outerAngle + "<std::shared_ptr".Length;
        int innerClose = Brackets.FindCloseAngle(line, innerAngle);
        if (outerClose == -1 || innerClose == -1 || innerClose >= outerClose)
        {
          break;
        }
        string target = line.Substring(innerAngle + 1, innerClose - innerAngle - 1);
        line = line.Substring(0, index) + "std::" + kind + "_pointer_cast<" + target + ">" + line.Substring(outerClose + 1);
      }
    }
    int wstringIndex = 0;
    while ((wstringIndex = FindCode(line, "static_cast<std::wstring>(", wstringIndex)) > -1)
    {
      int open = wstringIndex + "static_cast<std::wstring>".Length;
      string operand = Brackets.Inner(line, open).Trim();
      if (IsNumericLiteral(operand) || (!operand.StartsWith("L\"") && TypeResolver.IsIntegerExpression(operand)))
      {
        line = line.Substring(0, wstringIndex) + "std::to_wstring" + line.Substring(open);
      }
      wstringIndex++;
    }
    var spans = FindLiterals(line);
    for (int i = 0; i < line.Length; i++)
    {
      if (line[i] != '(' || InLiteral(spans, i))
      {
        continue;
      }
      int close = Brackets.FindClose(line, i);
      if (close == -1)
      {
        break;
      }
      string typeName = line.Substring(i + 1, close - i - 1).Trim();
      char before = At(line, i - 1);
      if (!cppScalarTypes.Contains(typeName) || IsIdentifierChar(before) || before == '>' || before == ']')
      {
        continue;
      }
      string operand = ExprUtil.OperandAfter(line, close, OperandOptions.None);
      if (operand.Length == 0)
      {
        continue;
      }
      int operandEnd = line.IndexOf(operand, close, StringComparison.Ordinal) + operand.Length;
      line = line.Substring(0, i) + "static_cast<" + typeName + ">(" + ExprUtil.StripParentheses(operand) + ")" + line.Substring(operandEnd);
      spans = FindLiterals(line);
    }
    RewriteNumberParsing(ref line);
  }

  // The std function that reads each C# number type from text.
  private static readonly Dictionary<string, string> parseFunctions = new Dictionary<string, string>
  {
    { "int", "std::stoi" }, { "Int32", "std::stoi" }, { "short", "std::stoi" }, { "Int16", "std::stoi" }, { "byte", "std::stoi" }, { "Byte", "std::stoi" }, { "sbyte", "std::stoi" },
    { "ushort", "std::stoi" }, { "UInt16", "std::stoi" }, { "long", "std::stoll" }, { "Int64", "std::stoll" }, { "uint", "std::stoul" }, { "UInt32", "std::stoul" },
    { "ulong", "std::stoull" }, { "UInt64", "std::stoull" }, { "float", "std::stof" }, { "Single", "std::stof" }, { "double", "std::stod" }, { "Double", "std::stod" },
    { "decimal", "std::stold" }, { "Decimal", "std::stold" }
  };

  /// <summary>
  /// "int.Parse(s)" (and Parse of the other number types, System-qualified or not) becomes the
  /// std conversion of its text, "std::stoi(s)"; a format or culture argument has no counterpart
  /// and is dropped.
  /// </summary>
  private static void RewriteNumberParsing(ref string line)
  {
    var owners = new List<string>(parseFunctions.Keys);
    owners.AddRange(new[] { "System.Int32", "System.Int64", "System.Double", "System::Int32", "System::Int64", "System::Double" });
    int from = 0;
    while (FindQualifiedCall(line, owners.ToArray(), from, out int callStart, out string member, out int openParen))
    {
      int closeParen = openParen > -1 ? Brackets.FindClose(line, openParen) : -1;
      string owner = line.Substring(callStart, line.IndexOf(member, callStart, StringComparison.Ordinal) - callStart).TrimEnd('.', ':');
      int dot = Math.Max(owner.LastIndexOf('.'), owner.LastIndexOf(':'));
      owner = owner.Substring(dot + 1);
      if (member != "Parse" || closeParen == -1 || !parseFunctions.ContainsKey(owner))
      {
        from = callStart + 1;
        continue;
      }
      string argument = StringUtil.SplitTopLevel(line.Substring(openParen + 1, closeParen - openParen - 1), ',', false)[0].Trim();
      string replacement = parseFunctions[owner] + "(" + argument + ")";
      line = line.Substring(0, callStart) + replacement + line.Substring(closeParen + 1);
      from = callStart + replacement.Length;
    }
  }

  private static bool IsNumericLiteral(string text)
  {
    return text.Length > 0 && (char.IsDigit(text[0]) || (text[0] == '-' && text.Length > 1 && char.IsDigit(text[1]))) && double.TryParse(text.TrimEnd('f', 'F', 'L', 'l', 'u', 'U', 'd', 'D'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
  }

  /// <summary>
  /// C# bool text forms: bool.TrueString and FalseString, bool.Parse, Convert.ToBoolean and
  /// ToString() of a bool, which C# spells "True" and "False".
  /// </summary>
  public static void RewriteBooleans(ref string line)
  {
    int from = 0;
    while (FindQualifiedCall(line, new[] { "bool", "Boolean", "System.Boolean", "Convert" }, from, out int callStart, out string member, out int openParen))
    {
      int nameEnd = line.IndexOf(member, callStart, StringComparison.Ordinal) + member.Length;
      bool isConvert = line.Substring(callStart).StartsWith("Convert");
      string replacement = null;
      int replaceEnd = nameEnd;
      if (!isConvert && openParen == -1 && (member == "TrueString" || member == "FalseString"))
      {
        replacement = LiteralPrefix() + (member == "TrueString" ? "\"True\"" : "\"False\"");
      }
      else if (openParen > -1 && ((!isConvert && member == "Parse") || (isConvert && member == "ToBoolean")))
      {
        int closeParen = Brackets.FindClose(line, openParen);
        string argument = closeParen > -1 ? line.Substring(openParen + 1, closeParen - openParen - 1).Trim() : "";
        if (argument.Length > 0)
        {
          bool isText = argument.StartsWith("L\"") || argument.StartsWith("\"") || TypeResolver.IsStringExpression(argument);
          replacement = isText ? "(" + argument + " == " + LiteralPrefix() + "\"True\" || " + argument + " == " + LiteralPrefix() + "\"true\")" : "static_cast<bool>(" + argument + ")";
          replaceEnd = closeParen + 1;
        }
      }
      if (replacement == null)
      {
        from = callStart + 1;
        continue;
      }
      line = line.Substring(0, callStart) + replacement + line.Substring(replaceEnd);
      from = callStart + replacement.Length;
    }
    int toString = 0;
    while ((toString = FindCode(line, ".ToString()", toString)) > -1)
    {
      string operand = ExprUtil.OperandBefore(line, toString, OperandOptions.None).Trim();
      if (operand.Length > 0 && (operand == "true" || operand == "false" || TypeResolver.GetTypeName(operand, false) == "bool"))
      {
        int operandStart = line.LastIndexOf(operand, toString, StringComparison.Ordinal);
        string replacement = "(" + operand + " ? " + LiteralPrefix() + "\"True\" : " + LiteralPrefix() + "\"False\")";
        line = line.Substring(0, operandStart) + replacement + line.Substring(toString + ".ToString()".Length);
        toString = operandStart + replacement.Length;
      }
      else
      {
        toString++;
      }
    }
  }

  /// <summary>
  /// "this.x" becomes "this-&gt;x": this is a pointer in C++.
  /// </summary>
  public static void RewriteThisAccess(ref string line)
  {
    line = ReplaceCode(line, "this.", "this->");
    line = ReplaceCode(line, "this::", "this->");
  }

  /// <summary>
  /// Adds "noexcept" to a method header whose body throws nothing (no throw statement, in the
  /// body block or the expression body). It goes before override, final and "= 0".
  /// </summary>
  public static void AddNoexcept(ref string line, List<string> lines, int index)
  {
    if (FindCode(line, "noexcept", 0) > -1 || line.IndexOf('(') == -1)
    {
      return;
    }
    int arrow = FindCode(line, "=>", 0);
    if (arrow > -1)
    {
      if (FindCode(line, "throw", arrow) > -1)
      {
        return;
      }
    }
    else
    {
      int braceLine = ExprUtil.NextCodeLine(lines, index + 1);
      if (braceLine == -1 || lines[braceLine].Trim() != "{")
      {
        return;
      }
      int endLine = BlockScanner.FindBlockEnd(lines, braceLine);
      if (endLine == -1)
      {
        return;
      }
      for (int i = braceLine + 1; i < endLine; i++)
      {
        if (FindCode(lines[i], "throw", 0) > -1)
        {
          return;
        }
      }
    }
    string head = arrow > -1 ? line.Substring(0, arrow).TrimEnd() : line.TrimEnd();
    string tail = arrow > -1 ? " " + line.Substring(arrow) : "";
    int insertAt = head.Length;
    foreach (string suffix in new[] { " = 0", " override", " final" })
    {
      while (head.Substring(0, insertAt).EndsWith(suffix))
      {
        insertAt -= suffix.Length;
      }
    }
    line = head.Substring(0, insertAt) + " noexcept" + head.Substring(insertAt) + tail;
  }
}
