/*
 * Finds the standard headers that converted C++ lines use and keeps them in a sorted set. Scan
 * first blanks string and character literals and cuts off // comments through CodeOnly, then looks
 * up each known name as a whole word. Add and the fixed helpers record headers directly, and Clear
 * empties the set before the next file. HeaderWriter uses this class both for its own
 * registrations and for its CodeOnly filter.
 */
using System.Collections.Generic;

/// <summary>
/// One instance collects the headers of one output file, and it reports them through Headers.
/// </summary>
internal sealed class IncludeTracker
{
  // Each entry maps a C++ name found in converted code to the standard header that declares it.
  private static readonly string[,] KnownNames =
  {
    { "std::wstring", "<string>" },
    { "std::string", "<string>" },
    { "std::to_wstring", "<string>" },
    { "std::to_string", "<string>" },
    { "std::stoi", "<string>" },
    { "std::stod", "<string>" },
    { "std::vector", "<vector>" },
    { "std::unordered_map", "<unordered_map>" },
    { "std::unordered_set", "<unordered_set>" },
    { "std::map", "<map>" },
    { "std::set", "<set>" },
    { "std::list", "<list>" },
    { "std::stack", "<stack>" },
    { "std::queue", "<queue>" },
    { "std::deque", "<deque>" },
    { "std::shared_ptr", "<memory>" },
    { "std::make_shared", "<memory>" },
    { "std::unique_ptr", "<memory>" },
    { "std::make_unique", "<memory>" },
    { "std::weak_ptr", "<memory>" },
    { "std::enable_shared_from_this", "<memory>" },
    { "std::dynamic_pointer_cast", "<memory>" },
    { "std::static_pointer_cast", "<memory>" },
    { "std::function", "<functional>" },
    { "std::any", "<any>" },
    { "std::any_cast", "<any>" },
    { "std::optional", "<optional>" },
    { "std::variant", "<variant>" },
    { "std::tuple", "<tuple>" },
    { "std::make_tuple", "<tuple>" },
    { "std::pair", "<utility>" },
    { "std::make_pair", "<utility>" },
    { "std::move", "<utility>" },
    { "std::wcout", "<iostream>" },
    { "std::wcin", "<iostream>" },
    { "std::wcerr", "<iostream>" },
    { "std::cout", "<iostream>" },
    { "std::endl", "<iostream>" },
    { "std::wstring_convert", "<locale>" },
    { "std::codecvt_utf8", "<codecvt>" },
    { "std::codecvt_utf8_utf16", "<codecvt>" },
    { "std::wstringstream", "<sstream>" },
    { "std::wostringstream", "<sstream>" },
    { "std::stringstream", "<sstream>" },
    { "std::mutex", "<mutex>" },
    { "std::scoped_lock", "<mutex>" },
    { "std::lock_guard", "<mutex>" },
    { "std::thread", "<thread>" },
    { "std::chrono", "<chrono>" },
    { "std::exception", "<stdexcept>" },
    { "std::runtime_error", "<stdexcept>" },
    { "std::logic_error", "<stdexcept>" },
    { "std::invalid_argument", "<stdexcept>" },
    { "std::out_of_range", "<stdexcept>" },
    { "std::overflow_error", "<stdexcept>" },
    { "std::domain_error", "<stdexcept>" },
    { "std::length_error", "<stdexcept>" },
    { "std::numeric_limits", "<limits>" },
    { "std::sqrt", "<cmath>" },
    { "std::pow", "<cmath>" },
    { "std::abs", "<cmath>" },
    { "std::floor", "<cmath>" },
    { "std::ceil", "<cmath>" },
    { "std::round", "<cmath>" },
    { "std::sin", "<cmath>" },
    { "std::cos", "<cmath>" },
    { "std::tan", "<cmath>" },
    { "std::atan2", "<cmath>" },
    { "std::log", "<cmath>" },
    { "std::exp", "<cmath>" },
    { "M_PI", "<cmath>" },
    { "std::sort", "<algorithm>" },
    { "std::find", "<algorithm>" },
    { "std::find_if", "<algorithm>" },
    { "std::remove", "<algorithm>" },
    { "std::remove_if", "<algorithm>" },
    { "std::reverse", "<algorithm>" },
    { "std::min", "<algorithm>" },
    { "std::max", "<algorithm>" },
    { "std::count", "<algorithm>" },
    { "std::any_of", "<algorithm>" },
    { "std::all_of", "<algorithm>" },
    { "std::transform", "<algorithm>" },
    { "std::accumulate", "<numeric>" },
    { "std::iota", "<numeric>" },
    { "std::type_info", "<typeinfo>" },
    { "typeid(", "<typeinfo>" },
    { "std::is_base_of", "<type_traits>" },
    { "std::is_same", "<type_traits>" },
    { "std::is_integral", "<type_traits>" },
    { "std::is_arithmetic", "<type_traits>" },
    { "std::derived_from", "<concepts>" },
    { "std::same_as", "<concepts>" },
    { "std::int64_t", "<cstdint>" },
    { "std::uint64_t", "<cstdint>" },
    { "std::int8_t", "<cstdint>" },
    { "std::uint8_t", "<cstdint>" },
    { "std::int16_t", "<cstdint>" },
    { "std::uint16_t", "<cstdint>" },
    { "std::uint32_t", "<cstdint>" },
    { "std::int32_t", "<cstdint>" },
    { "std::size_t", "<cstddef>" },
    { "std::wcslen", "<cwchar>" },
    { "std::towupper", "<cwctype>" },
    { "std::towlower", "<cwctype>" },
    { "std::iswdigit", "<cwctype>" },
    { "std::iswalpha", "<cwctype>" },
    { "std::iswspace", "<cwctype>" },
    { "std::filesystem", "<filesystem>" },
    { "std::wifstream", "<fstream>" },
    { "std::wofstream", "<fstream>" },
    { "std::atomic", "<atomic>" },
    { "std::regex", "<regex>" },
    { "std::wregex", "<regex>" },
    { "std::bitset", "<bitset>" },
    { "std::array", "<array>" },
    { "std::initializer_list", "<initializer_list>" }
  };

  /// <summary>
  /// Ordinal sorting gives a stable include order and keeps each header only once.
  /// </summary>
  private SortedSet<string> headers = new SortedSet<string>(System.StringComparer.Ordinal);

  public IEnumerable<string> Headers
  {
    get
    {
      return headers;
    }
  }

  /// <summary>
  /// A bare name is wrapped in angle brackets, so "vector" becomes "&lt;vector&gt;". Names that are
  /// already bracketed or quoted are kept, and null or empty input is ignored.
  /// </summary>
  public void Add(string header)
  {
    if (string.IsNullOrEmpty(header))
    {
      return;
    }
    header = header.Trim();
    if (!header.StartsWith("<") && !header.StartsWith("\""))
    {
      header = "<" + header + ">";
    }
    headers.Add(header);
  }

  public void Clear()
  {
    headers.Clear();
  }

  /// <summary>
  /// Fixed shortcuts for headers that other code adds without scanning a line.
  /// </summary>
  public void AddStdExcept()
  {
    Add("<stdexcept>");
  }

  public void AddMemory()
  {
    Add("<memory>");
  }

  public void AddConcepts()
  {
    Add("<concepts>");
  }

  public void AddTypeTraits()
  {
    Add("<type_traits>");
  }

  /// <summary>
  /// Each entry is looked up separately, so one line can add several headers. Only the first
  /// whole-word hit of an entry is needed.
  /// </summary>
  public void Scan(string line)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    string code = CodeOnly(line);
    // A quick rejection for lines that cannot contain any entry, which spares the table walk.
    if (code.IndexOf("std::", System.StringComparison.Ordinal) == -1 && code.IndexOf("typeid(", System.StringComparison.Ordinal) == -1 && code.IndexOf("M_PI", System.StringComparison.Ordinal) == -1)
    {
      return;
    }
    for (int i = 0; i < KnownNames.GetLength(0); i++)
    {
      int found = code.IndexOf(KnownNames[i, 0], System.StringComparison.Ordinal);
      // A name counts only as a whole word, so "std::set" does not match inside "std::setw".
      while (found > -1)
      {
        int end = found + KnownNames[i, 0].Length;
        // An entry ending in '(' needs no end check. A preceding ':' blocks a match, so a name
        // reached through another qualifier does not count. A following ':' is allowed, so
        // "std::chrono::seconds" still adds <chrono>.
        bool wordEnd = KnownNames[i, 0].EndsWith("(") || end >= code.Length || !(char.IsLetterOrDigit(code[end]) || code[end] == '_');
        bool wordStart = found == 0 || !(char.IsLetterOrDigit(code[found - 1]) || code[found - 1] == '_' || code[found - 1] == ':');
        if (wordEnd && wordStart)
        {
          headers.Add(KnownNames[i, 1]);
          break;
        }
        found = code.IndexOf(KnownNames[i, 0], end, System.StringComparison.Ordinal);
      }
    }
  }

  /// <summary>
  /// Literal contents become spaces and escapes become two spaces, so the indices up to any comment
  /// match the original line. For example, L"std::vector" keeps its quotes but loses its text.
  /// Everything after // outside quotes is dropped, and an unclosed quote blanks the rest of the
  /// line.
  /// </summary>
  internal static string CodeOnly(string line)
  {
    var result = new System.Text.StringBuilder(line.Length);
    char quote = '\0';
    for (int i = 0; i < line.Length; i++)
    {
      char c = line[i];
      if (quote != '\0')
      {
        if (c == '\\' && i + 1 < line.Length)
        {
          result.Append("  ");
          i++;
          continue;
        }
        if (c == quote)
        {
          quote = '\0';
          result.Append(c);
        }
        else
        {
          result.Append(' ');
        }
        continue;
      }
      if (c == '"' || c == '\'')
      {
        quote = c;
        result.Append(c);
        continue;
      }
      if (c == '/' && i + 1 < line.Length && line[i + 1] == '/')
      {
        break;
      }
      result.Append(c);
    }
    return result.ToString();
  }
}
