/*
 * Rewrites single lines of C# source text into C++ text by string surgery, one construct at a
 * time. Each public Rewrite method takes a line by ref and replaces the patterns it recognizes,
 * such as literals, format strings, Math/Console/string calls, nullable types, casts and
 * operators. All of them rely on FindLiterals and FindCode to ignore text inside string or char
 * literals and after a // comment. RewriteCalls supplies the shared scan for Owner.Member(args)
 * patterns and hands each match to a callback that returns replacement text or null. Static lookup
 * tables are built once, and no state is kept between lines apart from what callers pass in, such
 * as the IncludeTracker and the needsHelpers flag.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal static class Rewriter
{
  /// <summary>
  /// Each entry is a C# Math member; a "Name:cname" entry gives a different std name, otherwise the
  /// lowercased name is used, so "Ceiling:ceil" yields std::ceil and "Sqrt" yields std::sqrt.
  /// </summary>
  private static readonly string[] mathFunctions = "Abs Log Acos Asin Atan Atan2 Cos Cosh Sin Sinh Tan Tanh Exp Log10 Log2 Sqrt Cbrt Pow Floor Max Min Clamp Ceiling:ceil Truncate:trunc IEEERemainder:remainder FusedMultiplyAdd:fma".Split(' ');

  /// <summary>
  /// Entries are "type:size" and are matched by RewriteSizeOf with a "type:" prefix, so looking up
  /// "int:" finds "int:4" and never "uint:4".
  /// </summary>
  private static readonly string[] csharpSizes = "bool:1 byte:1 sbyte:1 char:2 short:2 ushort:2 int:4 uint:4 float:4 long:8 ulong:8 double:8 decimal:16".Split(' ');

  /// <summary>
  /// Value type names whose "T?" form RewriteNullable turns into std::optional&lt;T&gt;.
  /// </summary>
  private static readonly HashSet<string> nullableValueTypes = new HashSet<string>("int|long|short|byte|sbyte|uint|ulong|ushort|float|double|decimal|bool|char|DateTime|TimeSpan|Guid".Split('|'));

  /// <summary>
  /// C++ type names that, standing alone inside parentheses, RewriteCasts treats as the target of a
  /// C-style cast.
  /// </summary>
  private static readonly HashSet<string> cppScalarTypes = new HashSet<string>("int|long|short|char|bool|float|double|wchar_t|char16_t|char32_t|long long|unsigned int|unsigned long|unsigned short|unsigned char|signed char|unsigned long long|long double|std::int8_t|std::uint8_t|std::int16_t|std::uint16_t|std::int32_t|std::uint32_t|std::int64_t|std::uint64_t|size_t|std::size_t".Split('|'));

  /// <summary>
  /// Maps a C# numeric type name, keyword or framework form, to the std parse function; used for
  /// X.Parse rewriting and by IsNumberOperand.
  /// </summary>
  private static readonly Dictionary<string, string> parseFunctions = new Dictionary<string, string>();

  static Rewriter()
  {
    // The first word of each group is the C++ function and every later word is a C# name mapped to
    // it, so "stoll long Int64" maps both long and Int64 to std::stoll.
    foreach (string group in new[] { "stoi int Int32 short Int16 byte Byte sbyte SByte ushort UInt16", "stoll long Int64", "stoul uint UInt32", "stoull ulong UInt64", "stof float Single", "stod double Double", "stold decimal Decimal" })
    {
      string[] words = group.Split(' ');
      for (int i = 1; i < words.Length; i++)
      {
        parseFunctions[words[i]] = "std::" + words[0];
      }
    }
  }

  private static bool IsIdentifierChar(char c)
  {
    return char.IsLetterOrDigit(c) || c == '_';
  }

  /// <summary>
  /// Returns '\0' outside the string, so neighbour checks at either end of a line need no range
  /// test.
  /// </summary>
  private static char At(string text, int index)
  {
    return index >= 0 && index < text.Length ? text[index] : '\0';
  }

  /// <summary>
  /// Returns [start, end) spans of string and char literals, start including any prefix characters
  /// and end one past the closing quote, or the line length when unclosed. Scanning stops at the
  /// first // outside a literal, so quotes in a trailing comment are never reported.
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
      // Walks back over prefix characters; a letter counts only when the character before it is
      // not part of an identifier, so in L"a" the L joins the span while in xL"a" it does not. $
      // and @ always count.
      while (start > 0 && "$@LuUR8".IndexOf(line[start - 1]) > -1 && (start == 1 || !IsIdentifierChar(line[start - 2]) || "$@".IndexOf(line[start - 1]) > -1))
      {
        // @ or R makes backslashes plain characters in SkipString instead of escapes.
        verbatim |= line[start - 1] == '@' || line[start - 1] == 'R';
        interpolated |= line[start - 1] == '$';
        start--;
      }
      int end = SkipString(line, i, verbatim, interpolated);
      spans.Add(new[] { start, end });
      // Setting i to end - 1 makes the next iteration start just after the literal.
      i = end - 1;
    }
    return spans;
  }

  /// <summary>
  /// Returns the index just past the literal whose opening quote is at quote, the closer being the
  /// same character as the opener. While depth is above zero the scan is inside an interpolation
  /// hole, where nested literals are skipped recursively and braces are counted until the hole
  /// closes.
  /// </summary>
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
          // A nested literal's verbatim and interpolated flags come only from the single character
          // before its quote.
          i = SkipString(line, i, line[i - 1] == '@', line[i - 1] == '$') - 1;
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
      // Skipping the escaped character keeps \" from ending a regular literal.
      if (!verbatim && c == '\\')
      {
        i++;
      }
      else if (interpolated && c == '{')
      {
        // A doubled {{ is an escaped brace, not the start of a hole.
        if (At(line, i + 1) == '{')
        {
          i++;
        }
        else
        {
          depth = 1;
        }
      }
      else if (c == line[quote])
      {
        // In a verbatim literal a doubled quote is an escaped quote, so @"a""b" continues past the
        // pair.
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
    return spans.Exists(span => index >= span[0] && index < span[1]);
  }

  /// <summary>
  /// Finds the first occurrence of text at or after start that is outside literals and, when text
  /// starts or ends with an identifier character, is not part of a longer identifier. An
  /// identifier-led match is also rejected after '.', '@' or "::", so searching "Math." skips the
  /// Math inside "System.Math." and that form must be matched through its own owner name.
  /// </summary>
  private static int FindCode(string line, string text, int start)
  {
    var spans = FindLiterals(line);
    for (int i = line.IndexOf(text, Math.Max(start, 0), StringComparison.Ordinal); i > -1; i = line.IndexOf(text, i + 1, StringComparison.Ordinal))
    {
      bool word = IsIdentifierChar(text[0]) && (IsIdentifierChar(At(line, i - 1)) || "@.".IndexOf(At(line, i - 1)) > -1 || (At(line, i - 1) == ':' && At(line, i - 2) == ':'));
      // The trailing check keeps "default" from matching inside "defaultValue".
      if (!InLiteral(spans, i) && !word && !(IsIdentifierChar(text[text.Length - 1]) && IsIdentifierChar(At(line, i + text.Length))))
      {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// One Owner.Member match. Owner includes its separator; Open and Close are parenthesis indices
  /// or -1; End is where replaced text stops, starting just after the member name, and callbacks
  /// move it to Close + 1 to consume the arguments or back to Open to keep the original
  /// parentheses.
  /// </summary>
  private sealed class Call
  {
    public string Owner;
    public string Member;
    public int Open;
    public int Close;
    public int End;
    public string[] Args = new string[0];
  }

  /// <summary>
  /// Repeatedly finds the leftmost owner followed by '.' or "::" at or after from, reads the member
  /// identifier and its arguments, and lets rewrite choose a replacement. A null result moves on by
  /// one character; otherwise the replacement is spliced over [best, End) and scanning resumes
  /// after it, so replacement text is not re-examined.
  /// </summary>
  private static void RewriteCalls(ref string line, string[] owners, Func<Call, string> rewrite)
  {
    int from = 0;
    while (true)
    {
      int best = -1;
      string owner = "";
      foreach (string name in owners)
      {
        foreach (string separator in new[] { ".", "::" })
        {
          // Every owner and separator pair is searched each round and the smallest index wins, so
          // matches are handled left to right whatever the order of owners.
          int found = FindCode(line, name + separator, from);
          if (found > -1 && (best == -1 || found < best))
          {
            best = found;
            owner = name + separator;
          }
        }
      }
      if (best == -1)
      {
        return;
      }
      int nameEnd = best + owner.Length;
      while (nameEnd < line.Length && IsIdentifierChar(line[nameEnd]))
      {
        nameEnd++;
      }
      // Open is -1 for property-style access such as Math.PI, which has no argument list.
      var call = new Call { Owner = owner, Member = line.Substring(best + owner.Length, nameEnd - best - owner.Length), Open = At(line, nameEnd) == '(' ? nameEnd : -1, End = nameEnd };
      call.Close = call.Open > -1 ? Brackets.FindClose(line, call.Open) : -1;
      string inner = Brackets.Inner(line, call.Open, call.Close).Trim();
      if (inner.Length > 0)
      {
        call.Args = Array.ConvertAll(StringUtil.SplitTopLevel(inner, ',', false), argument => argument.Trim());
      }
      // A match with no member name, such as "Math." followed by a non-identifier, never reaches
      // the callback.
      string replacement = call.Member.Length > 0 ? rewrite(call) : null;
      if (replacement == null)
      {
        from = best + 1;
        continue;
      }
      line = line.Substring(0, best) + replacement + line.Substring(call.End);
      from = best + replacement.Length;
    }
  }

  /// <summary>
  /// Returns the arguments after the first with a leading ", ", or empty; ["\"{0}\"", "x", "y"]
  /// gives ", x, y".
  /// </summary>
  private static string Rest(string[] arguments)
  {
    return arguments.Length > 1 ? ", " + string.Join(", ", arguments, 1, arguments.Length - 1) : "";
  }

  /// <summary>
  /// Turns @-prefixed literals into regular ones, working from the last span so earlier indices
  /// stay valid after each splice. A literal with $ becomes $"..." with backslashes doubled,
  /// doubled quotes turned into \" and newlines into \n; a plain verbatim literal is wrapped in
  /// placeholder tags with its body encoded by EncodeVerbatim.
  /// </summary>
  public static void RewriteVerbatimStrings(ref string line)
  {
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      int end = spans[s][1];
      int quote = line.IndexOf('"', start);
      string prefix = quote < 0 || quote >= end ? "" : line.Substring(start, quote - start);
      if (prefix.IndexOf('@') == -1)
      {
        continue;
      }
      // Counts trailing quotes: an odd count means the last one closes the literal, an even count
      // means they are all escaped pairs and the literal continues past this line. For @"a""" the
      // three quotes are one pair plus the closer.
      int quotes = 0;
      while (end - 1 - quotes > quote && line[end - 1 - quotes] == '"')
      {
        quotes++;
      }
      bool closed = quotes % 2 == 1;
      string body = line.Substring(quote + 1, (closed ? end - 1 : end) - quote - 1);
      string replacement = prefix.IndexOf('$') > -1 ? "$\"" + body.Replace("\\", "\\\\").Replace("\"\"", "\\\"").Replace("\r\n", "\\n").Replace("\n", "\\n") + (closed ? "\"" : "") : "\"TangibleTempVerbatimOpenTag" + EncodeVerbatim(body) + (closed ? "TangibleTempVerbatimCloseTag\"" : "");
      line = line.Substring(0, start) + replacement + line.Substring(end);
    }
  }

  public static string EncodeVerbatim(string body)
  {
    // Doubled quotes are replaced before backslashes, and \r\n and \r are normalized to \n before
    // the join marker is inserted, so a Windows line break yields one marker, not two.
    return body.Replace("\"\"", "TangibleTempVerbatimDoubleQuote").Replace("\\", "TangibleTempVerbatimBackslash").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "TangibleTempVerbatimStringLiteralLineJoin");
  }

  /// <summary>
  /// Converts $"..." literals into std::format calls or plain literals, then string.Format calls
  /// with a literal format into std::format.
  /// </summary>
  public static void RewriteStringFormatting(ref string line, bool isDeclaration, StringBuilder output)
  {
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      int start = spans[s][0];
      int end = spans[s][1];
      // Only spans beginning exactly with $" qualify, so a $@ literal is converted only once it
      // has been turned into $"...".
      if (end - start > 2 && line[start] == '$' && line[start + 1] == '"' && line[end - 1] == '"')
      {
        // The body passed on excludes the $" and the closing quote.
        line = line.Substring(0, start) + ConvertInterpolation(line.Substring(start + 2, end - start - 3)) + line.Substring(end);
      }
    }
    RewriteCalls(ref line, new[] { "string", "String", "System.String" }, call =>
    {
      string format = call.Args.Length > 0 ? call.Args[0] : "";
      call.End = call.Close + 1;
      // Only Format with a literal first argument is rewritten; string.Format("{0,5}", x) becomes
      // std::format("{0:>5}", x).
      return call.Member == "Format" && format.Length > 1 && format.StartsWith("\"") && format.EndsWith("\"") ? "std::format(\"" + ConvertFormatItems(format.Substring(1, format.Length - 2)) + "\"" + Rest(call.Args) + ")" : null;
    });
  }

  /// <summary>
  /// Splits an interpolated body into format text with {} placeholders and a trailing argument
  /// list. For body x={x,-4:F1} the hole gives alignment -4 and format F1, so the result is
  /// std::format("x={:&lt;4.1f}", x).
  /// </summary>
  private static string ConvertInterpolation(string body)
  {
    var format = new StringBuilder();
    var arguments = new StringBuilder();
    for (int i = 0; i < body.Length; i++)
    {
      char c = body[i];
      // Doubled braces and backslash escapes are copied together with their following character,
      // unchanged.
      if ((c == '{' || c == '}') && At(body, i + 1) == c || c == '\\')
      {
        format.Append(c).Append(At(body, ++i));
        continue;
      }
      if (c != '{')
      {
        format.Append(c);
        continue;
      }
      int depth = 0;
      int j = i + 1;
      int comma = -1;
      int colon = -1;
      // Scans to the hole's closing brace, counting brackets so braces inside the expression or
      // its literals do not end it. The first top-level comma before any colon marks the
      // alignment, and the first single colon marks the format, so a "::" in the expression is not
      // taken as one.
      for (; j < body.Length; j++)
      {
        char h = body[j];
        if (h == '"' || h == '\'')
        {
          j = SkipString(body, j, At(body, j - 1) == '@', At(body, j - 1) == '$') - 1;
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
        else if (depth == 0 && h == ':' && colon == -1 && At(body, j + 1) != ':' && At(body, j - 1) != ':')
        {
          colon = j;
        }
      }
      int end = colon > -1 ? colon : j;
      string alignment = comma > -1 ? body.Substring(comma + 1, end - comma - 1).Trim() : "";
      format.Append("{" + ConvertSpecification(alignment, colon > -1 ? body.Substring(colon + 1, j - colon - 1) : "") + "}");
      // The argument is the expression text before the comma or colon.
      arguments.Append(", " + body.Substring(i + 1, (comma > -1 ? comma : end) - i - 1).Trim());
      i = j;
    }
    // With no holes std::format is not needed, so a plain literal is returned with doubled braces
    // collapsed: $"{{a}}" becomes "{a}".
    return arguments.Length == 0 ? "\"" + format.ToString().Replace("{{", "{").Replace("}}", "}") + "\"" : "std::format(\"" + format + "\"" + arguments + ")";
  }

  /// <summary>
  /// Rewrites composite items {index[,alignment][:format]} in place, keeping each index so
  /// arguments still match by position. A { with no later } is copied unchanged.
  /// </summary>
  private static string ConvertFormatItems(string format)
  {
    var result = new StringBuilder();
    for (int i = 0; i < format.Length; i++)
    {
      char c = format[i];
      // close is looked up only for a single {, since doubled braces are handled next and stay
      // doubled, matching the std::format escape.
      int close = c == '{' && At(format, i + 1) != c ? format.IndexOf('}', i) : -1;
      if ((c == '{' || c == '}') && At(format, i + 1) == c)
      {
        result.Append(c).Append(c);
        i++;
      }
      else if (close == -1)
      {
        result.Append(c);
      }
      else
      {
        // Splitting on the first colon only lets the format part keep any later colons.
        string[] item = format.Substring(i + 1, close - i - 1).Split(new[] { ':' }, 2);
        string[] head = item[0].Split(new[] { ',' }, 2);
        result.Append("{" + head[0].Trim() + ConvertSpecification(head.Length > 1 ? head[1].Trim() : "", item.Length > 1 ? item[1] : "") + "}");
        i = close;
      }
    }
    return result.ToString();
  }

  /// <summary>
  /// Maps C# alignment and numeric format to a std::format specification. A negative alignment
  /// aligns left, any other right, with the magnitude as width. F or N gives fixed precision,
  /// defaulting to 2; a custom pattern of only 0 # . , with a dot gives as many decimals as follow
  /// the dot; X or D with digits zero-pads when there is no alignment. Examples: "N" gives ":.2f",
  /// "0.000" gives ":.3f", "X4" gives ":04X", "D3" gives ":03". Any other format text is dropped.
  /// </summary>
  private static string ConvertSpecification(string alignment, string formatText)
  {
    string align = alignment.Length == 0 ? "" : alignment.StartsWith("-") ? "<" : ">";
    string width = alignment.TrimStart('-', '+').Trim();
    string type = "";
    string precision = "";
    string text = formatText.Trim();
    char kind = char.ToUpperInvariant(At(text, 0));
    string digits = text.Length > 0 ? text.Substring(1) : "";
    // Numeric holds only when the text after the first letter is empty or an integer, so "F2"
    // qualifies and "Fx" does not.
    bool numeric = text.Length > 0 && (digits.Length == 0 || int.TryParse(digits, out _));
    if (numeric && (kind == 'F' || kind == 'N') || text.Trim('0', '#', '.', ',').Length == 0 && text.IndexOf('.') > -1)
    {
      precision = "." + (kind == 'F' || kind == 'N' ? (digits.Length > 0 ? digits : "2") : "" + (text.Length - text.IndexOf('.') - 1));
      type = "f";
    }
    else if (numeric && (kind == 'X' || kind == 'D'))
    {
      // Taking the letter from the text keeps its case, so "x4" gives lowercase hex.
      type = kind == 'X' ? text.Substring(0, 1) : "";
      width = digits.Length > 0 && align.Length == 0 ? "0" + digits : width;
    }
    string specification = align + width + precision + type;
    return specification.Length > 0 ? ":" + specification : "";
  }

  /// <summary>
  /// Math.PI and Math.E become std::numbers constants; Round, two-argument Log and Sign become
  /// inline expressions; other members map to std names through mathFunctions, and unknown ones to
  /// MathHelper:: with needsHelpers set. The callback collects into the local helpers because a
  /// lambda cannot capture a ref parameter.
  /// </summary>
  public static void RewriteMathCalls(ref string line, IncludeTracker includes, ref bool needsHelpers)
  {
    bool helpers = false;
    RewriteCalls(ref line, new[] { "Math", "MathF", "System.Math" }, call =>
    {
      string member = call.Member;
      string[] a = call.Args;
      if (call.Open == -1)
      {
        if (member != "PI" && member != "E")
        {
          return null;
        }
        includes.Add("numbers");
        return "std::numbers::" + member.ToLowerInvariant();
      }
      includes.Add("cmath");
      // Matches either the exact name or a "name:" prefix, so "Ceiling" finds "Ceiling:ceil" and
      // "Log" finds "Log", not "Log10".
      string function = Array.Find(mathFunctions, name => name == member || name.StartsWith(member + ":"));
      call.End = call.Close + 1;
      // Math.Round(x, 2) becomes (std::nearbyint((x) * std::pow(10, 2)) / std::pow(10, 2)), and a
      // last argument mentioning AwayFromZero selects std::round instead.
      if (member == "Round" && a.Length > 0)
      {
        // C# rounds halves to even, as std::nearbyint does in the default rounding mode.
        return a.Length == 2 && !a[1].Contains("MidpointRounding") ? "(std::nearbyint((" + a[0] + ") * std::pow(10, " + a[1] + ")) / std::pow(10, " + a[1] + "))" : (a.Length > 1 && a[a.Length - 1].Contains("AwayFromZero") ? "std::round(" : "std::nearbyint(") + a[0] + ")";
      }
      if (member == "Log" && a.Length == 2)
      {
        return "(std::log(" + a[0] + ") / std::log(" + a[1] + "))";
      }
      if (member == "Sign" && a.Length == 1)
      {
        return "((" + a[0] + " > 0) - (" + a[0] + " < 0))";
      }
      // Resetting End to Open keeps the original argument list, so Math.Sqrt(x) becomes
      // std::sqrt(x) with only the prefix replaced.
      call.End = call.Open;
      if (member == "Max" || member == "Min" || member == "Clamp")
      {
        includes.Add("algorithm");
      }
      helpers |= function == null;
      return function == null ? "MathHelper::" + member : "std::" + (function.Contains(":") ? function.Substring(function.IndexOf(':') + 1) : function.ToLowerInvariant());
    });
    needsHelpers |= helpers;
  }

  /// <summary>
  /// WriteLine and Write become std::wcout insertions, ReadLine an immediately invoked lambda that
  /// reads one wide line, and Read or ReadKey std::wcin.get(). A call whose closing parenthesis is
  /// not found is left alone, as are other members.
  /// </summary>
  public static void RewriteConsoleCalls(ref string line, IncludeTracker includes)
  {
    RewriteCalls(ref line, new[] { "Console", "System.Console" }, call =>
    {
      string[] a = call.Args;
      if (call.Close == -1)
      {
        return null;
      }
      // A single argument is parenthesized when ExprUtil.NeedsParentheses says so, since it
      // becomes an operand of <<.
      string value = a.Length == 1 && ExprUtil.NeedsParentheses(a[0]) ? "(" + a[0] + ")" : a.Length == 1 ? a[0] : "";
      // Several arguments with a literal first are treated as a composite format:
      // Console.WriteLine("{0} {1}", a, b) becomes std::wcout << std::format("{0} {1}", a, b) <<
      // std::endl.
      if (a.Length > 1 && a[0].StartsWith("\""))
      {
        value = "std::format(\"" + ConvertFormatItems(a[0].Substring(1, a[0].Length - 2)) + "\"" + Rest(a) + ")";
        includes.Add("format");
      }
      string replacement = call.Member == "WriteLine" ? "std::wcout" + (value.Length > 0 ? " << " + value : "") + " << std::endl" : call.Member == "Write" ? "std::wcout << " + (value.Length > 0 ? value : "L\"\"") : call.Member == "ReadLine" ? "[] { std::wstring line; std::getline(std::wcin, line); return line; }()" : call.Member == "Read" || call.Member == "ReadKey" ? "std::wcin.get()" : null;
      if (replacement != null)
      {
        includes.Add("iostream");
        call.End = call.Close + 1;
      }
      return replacement;
    });
  }

  /// <summary>
  /// T? for the listed value types becomes std::optional&lt;T&gt; where it reads as a type, and
  /// Nullable&lt; becomes std::optional&lt;. HasValue and GetValueOrDefault are mapped on every
  /// line, but null assignments become std::nullopt only on a line that itself declared an
  /// optional.
  /// </summary>
  public static void RewriteNullable(ref string line)
  {
    bool declaresOptional = false;
    foreach (string typeName in nullableValueTypes)
    {
      for (int index = 0; (index = FindCode(line, typeName + "?", index)) > -1; index++)
      {
        int after = index + typeName.Length + 1;
        char next = At(line, after);
        // The next-character test separates a nullable type from a following conditional or
        // null-conditional operator: in int? n = 0; the space, identifier and single = qualify, as
        // does List<int?>.
        if (">,)[".IndexOf(next) > -1 || (next == ' ' && IsIdentifierChar(At(line, after + 1)) && FollowedByDeclarator(line, after + 1)))
        {
          line = line.Substring(0, index) + "std::optional<" + typeName + ">" + line.Substring(after);
          declaresOptional = true;
        }
      }
    }
    int nullableIndex;
    while ((nullableIndex = FindCode(line, "Nullable<", 0)) > -1)
    {
      // 9 is the length of "Nullable<".
      line = line.Substring(0, nullableIndex) + "std::optional<" + line.Substring(nullableIndex + 9);
      declaresOptional = true;
    }
    // The empty-call form is replaced before the open-parenthesis form; in the other order
    // GetValueOrDefault() would become value_or() instead of value_or({}).
    line = ReplaceCode(ReplaceCode(ReplaceCode(line, ".HasValue", ".has_value()"), ".GetValueOrDefault()", ".value_or({})"), ".GetValueOrDefault(", ".value_or(");
    if (declaresOptional)
    {
      line = ReplaceCode(ReplaceCode(line, "= nullptr", "= std::nullopt"), "= null;", "= std::nullopt;");
    }
  }

  /// <summary>
  /// True when the identifier at start is followed by ; , ) { end of line, or a single =, which
  /// reads as a declared variable or parameter rather than an expression.
  /// </summary>
  private static bool FollowedByDeclarator(string line, int start)
  {
    int i = ExprUtil.SkipSpaces(line, start + Identifiers.FirstIdentifier(line, start).Length);
    char next = At(line, i);
    return ";,){\0".IndexOf(next) > -1 || (next == '=' && At(line, i + 1) != '=');
  }

  /// <summary>
  /// Replaces every occurrence outside literals with the same identifier-boundary checks as
  /// FindCode but without its '.' and "::" exclusions. Spans are recomputed after each splice
  /// because positions shift, and scanning resumes after the replacement so it is not matched
  /// again.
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
  /// Inserts the string prefix before each literal starting with the given quote, from last to
  /// first. Literals whose span starts with a prefix such as L, $ or @ do not start with the quote
  /// and are skipped, and a two-character char span is left alone.
  /// </summary>
  private static void PrefixLiterals(ref string line, char quote)
  {
    var spans = FindLiterals(line);
    for (int s = spans.Count - 1; s >= 0; s--)
    {
      if (line[spans[s][0]] == quote && (quote == '"' || spans[s][1] - spans[s][0] > 2))
      {
        line = line.Insert(spans[s][0], LiteralPrefix());
      }
    }
  }

  public static void RewriteCharLiterals(ref string line)
  {
    PrefixLiterals(ref line, '\'');
  }

  public static void RewriteStringLiterals(ref string line)
  {
    PrefixLiterals(ref line, '"');
  }

  private static string LiteralPrefix()
  {
    // u for StdU16String, U for StdU32String, otherwise L.
    return Options.Cpp.StringType == StringKind.StdU16String ? "u" : Options.Cpp.StringType == StringKind.StdU32String ? "U" : "L";
  }

  /// <summary>
  /// Replaces a bare default expression with {}, so int x = default; becomes int x = {};. default:
  /// labels, default(...), case default, a line-leading default, and a defaulted function such as
  /// Foo() = default; are kept.
  /// </summary>
  public static void RewriteDefaultValues(ref string line)
  {
    for (int index = 0; (index = FindCode(line, "default", index)) > -1; index++)
    {
      char following = At(line, ExprUtil.SkipSpaces(line, index + 7));
      string before = line.Substring(0, index).TrimEnd();
      bool isLabel = following == ':' || following == '(' || before.Length == 0 || before.EndsWith("case");
      if (!isLabel && !(before.EndsWith("=") && following == ';' && before.TrimEnd('=', ' ').EndsWith(")")))
      {
        line = line.Substring(0, index) + "{}" + line.Substring(index + 7);
      }
    }
  }

  /// <summary>
  /// sizeof of a listed C# type becomes its literal size, so sizeof(long) becomes 8; other types
  /// stay unchanged. Marshal.SizeOf(typeof(T)) becomes sizeof(T) and Marshal.SizeOf(x) becomes
  /// sizeof(x).
  /// </summary>
  public static void RewriteSizeOf(ref string line)
  {
    for (int index = 0; (index = FindCode(line, "sizeof", index)) > -1; index++)
    {
      int open = ExprUtil.SkipSpaces(line, index + 6);
      int close = At(line, open) == '(' ? Brackets.FindClose(line, open) : -1;
      // Appending ':' makes the prefix lookup exact.
      string typeName = Brackets.Inner(line, open, close).Trim() + ":";
      string size = close == -1 ? null : Array.Find(csharpSizes, entry => entry.StartsWith(typeName));
      if (size != null)
      {
        line = line.Substring(0, index) + size.Substring(size.IndexOf(':') + 1) + line.Substring(close + 1);
      }
    }
    RewriteCalls(ref line, new[] { "Marshal", "System.Runtime.InteropServices.Marshal" }, call =>
    {
      string inner = string.Join(", ", call.Args);
      call.End = call.Close + 1;
      return call.Member != "SizeOf" || call.Close == -1 ? null : "sizeof(" + (inner.StartsWith("typeof(") && inner.EndsWith(")") ? inner.Substring(7, inner.Length - 8) : inner) + ")";
    });
  }

  public static void RewriteOperators(ref string line)
  {
    RewriteConcatenation(ref line);
    line = ReplaceCode(line, "is not ", "is @not ");
    int index = FindCode(line, "??=", 0);
    if (index > -1)
    {
      string target = ExprUtil.OperandBefore(line, index, OperandOptions.None).Trim();
      if (target.Length > 0)
      {
        line = line.Substring(0, index).TrimEnd() + " = " + target + " ?? " + line.Substring(index + 3).TrimStart();
      }
    }
    index = line.Length;
    // Scanning backwards lets each cast be spliced in without disturbing earlier matches;
    // continuing from operandStart resumes before the rewritten text.
    while (index > 0 && (index = LastCode(line, " as ", index - 1)) > -1)
    {
      string operand = ExprUtil.OperandBefore(line, index, OperandOptions.None).Trim();
      string typeName = ExprUtil.OperandAfter(line, index + 3, OperandOptions.None).Trim();
      if (operand.Length == 0 || typeName.Length == 0)
      {
        continue;
      }
      // The operand is located by its last occurrence at or before the keyword.
      int operandStart = line.LastIndexOf(operand, index, StringComparison.Ordinal);
      int typeEnd = line.IndexOf(typeName, index + 3, StringComparison.Ordinal) + typeName.Length;
      string castType = CppHelper.GetCastType(typeName);
      string cast = Options.Cpp.UseStdAny && TypeResolver.GetBuiltInKind(TypeResolver.GetTypeName(operand, false)) == BuiltInType.Object ? "(" + operand + ".type() == typeid(" + castType + ") ? std::any_cast<" + castType + ">(" + operand + ") : " + Keywords.Nullptr + ")" : "dynamic_cast<" + castType + ">(" + operand + ")";
      line = line.Substring(0, operandStart) + cast + line.Substring(typeEnd);
      index = operandStart;
    }
  }

  /// <summary>
  /// When string maps to std::wstring or std::string, numeric operands of + next to text are
  /// wrapped in std::to_wstring or std::to_string; for any other mapping the loop does not run.
  /// stringEnd remembers where the previous text-typed sum ended, so in "a" + b + n the left side
  /// of the second + still counts as text.
  /// </summary>
  private static void RewriteConcatenation(ref string line)
  {
    string stringType = TypeMapper.ToCpp("string");
    string toText = stringType == "std::wstring" ? "std::to_wstring" : stringType == "std::string" ? "std::to_string" : "";
    int stringEnd = -1;
    for (int i = FindCode(line, "+", 0); i > -1 && toText.Length > 0; i = FindCode(line, "+", i + 1))
    {
      bool compound = At(line, i + 1) == '=';
      // Skips the characters of ++.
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
      // Widens the operands over *, / and %, which bind tighter than +, so "s" + a * b becomes "s"
      // + std::to_wstring(a * b).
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
      char afterRight = StringUtil.CharAfter(line, rightEnd);
      // The first case converts a numeric right operand after text, and for += only when it ends
      // the statement; the second converts a numeric left operand before text, n + "s" becoming
      // std::to_wstring(n) + "s", unless it already follows a + or -.
      bool number = leftIsText && afterRight != '.' && (!compound || afterRight == ';' || afterRight == '\0') && IsNumberOperand(right);
      if (number || !compound && !leftIsText && "+-".IndexOf(StringUtil.CharBefore(line, leftStart - 1)) == -1 && IsTextOperand(right) && IsNumberOperand(left))
      {
        string operand = number ? right : left;
        string text = toText + "(" + operand + ")";
        line = line.Substring(0, number ? rightStart : leftStart) + text + line.Substring(number ? rightEnd : leftEnd);
        // Shifts the tracked indices by how much the splice grew the line.
        rightEnd += text.Length - operand.Length;
        i += number ? 0 : text.Length - operand.Length;
        leftIsText = true;
      }
      stringEnd = leftIsText || IsTextOperand(right) ? rightEnd : -1;
    }
  }

  private static bool IsTextOperand(string operand)
  {
    // Literal prefixes are checked directly; anything else is left to TypeResolver.
    return operand.StartsWith("\"") || operand.StartsWith("L\"") || operand.StartsWith("$\"") || operand.StartsWith("@\"") || TypeResolver.IsStringExpression(operand);
  }

  private static bool IsNumberOperand(string operand)
  {
    // Only non-array types with a parse entry count, so numeric types are converted and bool or
    // char operands are not.
    return TypeResolver.TryGetType(operand, out string typeName, out _, out string arraySuffix, false, true) && arraySuffix.Length == 0 && parseFunctions.ContainsKey(typeName);
  }

  /// <summary>
  /// Returns the last occurrence at or before start that is outside literals, with no
  /// identifier-boundary check.
  /// </summary>
  private static int LastCode(string line, string text, int start)
  {
    var spans = FindLiterals(line);
    int i = line.LastIndexOf(text, Math.Min(start, line.Length - 1), StringComparison.Ordinal);
    while (i > 0 && InLiteral(spans, i))
    {
      i = line.LastIndexOf(text, i - 1, StringComparison.Ordinal);
    }
    return i > -1 && !InLiteral(spans, i) ? i : -1;
  }

  /// <summary>
  /// base. becomes the current base class with dots turned into "::", then "::". With no known base
  /// class a note is added and the remaining occurrences stay unchanged.
  /// </summary>
  public static void RewriteMemberAccess(ref string line)
  {
    for (int index = 0; (index = FindCode(line, "base.", index)) > -1; index += ClassContext.Current.BaseClass.Length)
    {
      string baseClass = ClassContext.Current.BaseClass;
      if (string.IsNullOrEmpty(baseClass))
      {
        Notes.Add(NoteKind.NoBaseClassDetermined);
        return;
      }
      line = line.Substring(0, index) + baseClass.Replace(".", "::") + "::" + line.Substring(index + 5);
    }
  }

  /// <summary>
  /// Static string members: Empty becomes "", and the others are chosen by member name joined with
  /// argument count, such as "Compare2", so only the listed overloads are rewritten.
  /// IsNullOrEmpty(s) becomes s.empty(), Concat(a, b) becomes (a + b), Compare(a, b) becomes
  /// a.compare(b), and Equals(a, b) becomes (a == b).
  /// </summary>
  public static void RewriteStringMethods(ref string line)
  {
    RewriteCalls(ref line, new[] { "string", "String", "System.String", "std::wstring" }, call =>
    {
      string[] a = Array.ConvertAll(call.Args, argument => ExprUtil.NeedsParentheses(argument) ? "(" + argument + ")" : argument);
      string member = call.Member + a.Length;
      if (call.Member == "Empty" && call.Open == -1)
      {
        return "\"\"";
      }
      call.End = call.Close + 1;
      return member == "IsNullOrEmpty1" ? a[0] + ".empty()" : member == "IsNullOrWhiteSpace1" ? "(" + a[0] + ".find_first_not_of(L\" \\t\\n\\r\\f\\v\") == std::wstring::npos)" : call.Member == "Concat" && a.Length > 1 ? "(" + string.Join(" + ", a) + ")" : member == "Compare2" ? a[0] + ".compare(" + a[1] + ")" : member == "Equals2" ? "(" + a[0] + " == " + a[1] + ")" : null;
    });
  }

  /// <summary>
  /// Turns static_cast or dynamic_cast of std::shared_ptr&lt;T&gt; into the matching std pointer
  /// cast, static_cast&lt;std::wstring&gt; of numeric values into std::to_wstring, C-style scalar
  /// casts into static_cast, and X.Parse(s) into the std parse functions.
  /// </summary>
  public static void RewriteCasts(ref string line)
  {
    foreach (string kind in new[] { "static", "dynamic" })
    {
      int index;
      while ((index = FindCode(line, kind + "_cast<std::shared_ptr<", 0)) > -1)
      {
        // kind.Length + 5 skips "static_cast" or "dynamic_cast" to the outer '<', and the 16
        // characters of "<std::shared_ptr" reach the inner '<'.
        int outerAngle = index + kind.Length + 5;
        int outerClose = Brackets.FindCloseAngle(line, outerAngle);
        int innerAngle = outerAngle + 16;
        int innerClose = Brackets.FindCloseAngle(line, innerAngle);
        if (outerClose == -1 || innerClose == -1 || innerClose >= outerClose)
        {
          break;
        }
        line = line.Substring(0, index) + "std::" + kind + "_pointer_cast<" + line.Substring(innerAngle + 1, innerClose - innerAngle - 1) + ">" + line.Substring(outerClose + 1);
      }
    }
    // 25 is the length of "static_cast<std::wstring>", so text from the '(' onward is kept.
    for (int index = 0; (index = FindCode(line, "static_cast<std::wstring>(", index)) > -1; index++)
    {
      string operand = Brackets.Inner(line, index + 25).Trim();
      if (IsNumericLiteral(operand) || (!operand.StartsWith("L\"") && TypeResolver.IsIntegerExpression(operand)))
      {
        line = line.Substring(0, index) + "std::to_wstring" + line.Substring(index + 25);
      }
    }
    for (int i = 0; i < line.Length; i++)
    {
      // -2 marks a character that is not an opening parenthesis, and -1 from Brackets.FindClose
      // stops the scan.
      int close = line[i] == '(' && !InLiteral(FindLiterals(line), i) ? Brackets.FindClose(line, i) : -2;
      if (close == -1)
      {
        break;
      }
      string typeName = close < 0 ? "" : line.Substring(i + 1, close - i - 1).Trim();
      char before = At(line, i - 1);
      // A scalar type alone in parentheses and not preceded by an identifier, > or ] is a cast, so
      // (int)x becomes static_cast<int>(x) while f(int) is untouched.
      string operand = !cppScalarTypes.Contains(typeName) || IsIdentifierChar(before) || before == '>' || before == ']' ? "" : ExprUtil.OperandAfter(line, close, OperandOptions.None);
      if (operand.Length > 0)
      {
        int operandEnd = line.IndexOf(operand, close, StringComparison.Ordinal) + operand.Length;
        line = line.Substring(0, i) + "static_cast<" + typeName + ">(" + ExprUtil.StripParentheses(operand) + ")" + line.Substring(operandEnd);
      }
    }
    RewriteCalls(ref line, new List<string>(parseFunctions.Keys) { "System.Int32", "System.Int64", "System.Double", "System::Int32", "System::Int64", "System::Double" }.ToArray(), call =>
    {
      // The owner is reduced to its last segment, so "System.Int32." gives Int32 and int.Parse(s)
      // becomes std::stoi(s).
      string owner = call.Owner.TrimEnd('.', ':');
      owner = owner.Substring(Math.Max(owner.LastIndexOf('.'), owner.LastIndexOf(':')) + 1);
      call.End = call.Close + 1;
      return call.Member != "Parse" || call.Args.Length == 0 || !parseFunctions.ContainsKey(owner) ? null : parseFunctions[owner] + "(" + call.Args[0] + ")";
    });
  }

  private static bool IsNumericLiteral(string text)
  {
    // Needs a digit after an optional minus and a successful invariant parse once suffix letters
    // are trimmed, so "10L" and "1.5f" qualify.
    return char.IsDigit(At(text.TrimStart('-'), 0)) && double.TryParse(text.TrimEnd('f', 'F', 'L', 'l', 'u', 'U', 'd', 'D'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
  }

  /// <summary>
  /// bool.Parse and Convert.ToBoolean on text become a comparison with "True" or "true" literals,
  /// and on other values static_cast&lt;bool&gt;. ToString() on a bool becomes a ternary such as
  /// (flag ? L"True" : L"False") when the prefix is L.
  /// </summary>
  public static void RewriteBooleans(ref string line)
  {
    string prefix = LiteralPrefix();
    RewriteCalls(ref line, new[] { "bool", "Boolean", "System.Boolean", "Convert" }, call =>
    {
      bool isConvert = call.Owner.StartsWith("Convert");
      string argument = string.Join(", ", call.Args);
      if (call.Member != (isConvert ? "ToBoolean" : "Parse") || argument.Length == 0)
      {
        return null;
      }
      call.End = call.Close + 1;
      bool isText = argument.StartsWith("L\"") || argument.StartsWith("\"") || TypeResolver.IsStringExpression(argument);
      return isText ? "(" + argument + " == " + prefix + "\"True\" || " + argument + " == " + prefix + "\"true\")" : "static_cast<bool>(" + argument + ")";
    });
    for (int index = 0; (index = FindCode(line, ".ToString()", index)) > -1; index++)
    {
      string operand = ExprUtil.OperandBefore(line, index, OperandOptions.None).Trim();
      if (operand.Length > 0 && (operand == "true" || operand == "false" || TypeResolver.GetTypeName(operand, false) == "bool"))
      {
        int operandStart = line.LastIndexOf(operand, index, StringComparison.Ordinal);
        string replacement = "(" + operand + " ? " + prefix + "\"True\" : " + prefix + "\"False\")";
        line = line.Substring(0, operandStart) + replacement + line.Substring(index + 11);
        // Pointing index at the replacement's last character makes the loop's increment resume
        // just after it.
        index = operandStart + replacement.Length - 1;
      }
    }
  }

  public static void RewriteThisAccess(ref string line)
  {
    line = ReplaceCode(ReplaceCode(line, "this.", "this->"), "this::", "this->");
  }

  /// <summary>
  /// Adds noexcept to a function header when its body has no throw. An expression body is checked
  /// from =&gt;; otherwise the next code line must be exactly {, and the lines up to its block end
  /// are searched. Nothing is added if noexcept is already present, the line has no '(', or the
  /// body cannot be located.
  /// </summary>
  public static void AddNoexcept(ref string line, List<string> lines, int index)
  {
    int arrow = FindCode(line, "=>", 0);
    int braceLine = arrow > -1 ? -1 : ExprUtil.NextCodeLine(lines, index + 1);
    int endLine = braceLine == -1 || lines[braceLine].Trim() != "{" ? -1 : BlockScanner.FindBlockEnd(lines, braceLine);
    if (FindCode(line, "noexcept", 0) > -1 || line.IndexOf('(') == -1 || (arrow > -1 ? FindCode(line, "throw", arrow) > -1 : endLine == -1 || lines.GetRange(braceLine + 1, endLine - braceLine - 1).Exists(text => FindCode(text, "throw", 0) > -1)))
    {
      return;
    }
    string head = arrow > -1 ? line.Substring(0, arrow).TrimEnd() : line.TrimEnd();
    int insertAt = head.Length;
    // noexcept goes before trailing " = 0", " override" or " final", so void f() override becomes
    // void f() noexcept override.
    foreach (string suffix in new[] { " = 0", " override", " final" })
    {
      while (head.Substring(0, insertAt).EndsWith(suffix))
      {
        insertAt -= suffix.Length;
      }
    }
    line = head.Substring(0, insertAt) + " noexcept" + head.Substring(insertAt) + (arrow > -1 ? " " + line.Substring(arrow) : "");
  }
}
