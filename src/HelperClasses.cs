/// <summary>
/// Supplies the C++ text of each helper kind and the standard headers it depends on.
/// HeaderWriter.GetIncludes adds GetHeaders to the include block and writes GetSource after the
/// includes. Each source is wrapped in an #ifndef guard, so a helper that reaches one translation
/// unit through several headers is defined only once. Disposable needs no standard header, so
/// GetHeaders falls through to the empty default for it.
/// </summary>
internal static class HelperClasses
{
  /// <summary>
  /// The name of the class template that the EventSimulation source declares.
  /// </summary>
  public const string EventSimulationClassName = "EventSimulation";

  public static string GetSource(HelperKind kind)
  {
    switch (kind)
    {
      // A second named addListener under an existing name is ignored, because of the find == end
      // check. removeListener reaches only named handlers. listeners() returns a copy that lists
      // the anonymous handlers first, then the named ones in unordered_map order.
      case HelperKind.EventSimulation:
        // A C# event becomes a list of handlers, with named handlers for "+=" of a method name,
        // and listeners() to raise the event by calling each handler.
        return "#ifndef CSHARPTOCPLUS_EVENT_SIMULATION\r\n" +
          "#define CSHARPTOCPLUS_EVENT_SIMULATION\r\n" +
          "template<typename T>\r\n" +
          "class " + EventSimulationClassName + " final\r\n" +
          "{\r\n" +
          "private:\r\n" +
          "    std::unordered_map<std::wstring, T> namedListeners;\r\n" +
          "    std::vector<T> anonymousListeners;\r\n" +
          "\r\n" +
          "public:\r\n" +
          "    void addListener(const std::wstring &methodName, T namedEventHandlerMethod)\r\n" +
          "    {\r\n" +
          "        if (namedListeners.find(methodName) == namedListeners.end())\r\n" +
          "            namedListeners[methodName] = namedEventHandlerMethod;\r\n" +
          "    }\r\n" +
          "    void addListener(T unnamedEventHandlerMethod)\r\n" +
          "    {\r\n" +
          "        anonymousListeners.push_back(unnamedEventHandlerMethod);\r\n" +
          "    }\r\n" +
          "    void removeListener(const std::wstring &methodName)\r\n" +
          "    {\r\n" +
          "        namedListeners.erase(methodName);\r\n" +
          "    }\r\n" +
          "    std::vector<T> listeners()\r\n" +
          "    {\r\n" +
          "        std::vector<T> allListeners(anonymousListeners);\r\n" +
          "        for (auto &listener : namedListeners)\r\n" +
          "            allListeners.push_back(listener.second);\r\n" +
          "        return allListeners;\r\n" +
          "    }\r\n" +
          "};\r\n" +
          "#endif";
      // On an all-blank string, trimEnd gets npos from find_last_not_of, and npos + 1 wraps to 0,
      // so it returns "". replace returns s unchanged for an empty "from" and steps past each
      // inserted text, so replace("aa", "a", "aa") gives "aaaa". split keeps empty parts: "a,,b"
      // gives "a", "", "b".
      case HelperKind.StringHelper:
        // The C# string members that std::wstring has no member for.
        return "#ifndef CSHARPTOCPLUS_STRING_HELPER\r\n" +
          "#define CSHARPTOCPLUS_STRING_HELPER\r\n" +
          "class StringHelper final\r\n" +
          "{\r\n" +
          "public:\r\n" +
          "    static std::wstring toUpper(std::wstring s) { std::transform(s.begin(), s.end(), s.begin(), ::towupper); return s; }\r\n" +
          "    static std::wstring toLower(std::wstring s) { std::transform(s.begin(), s.end(), s.begin(), ::towlower); return s; }\r\n" +
          "    static std::wstring trimStart(const std::wstring &s, const std::wstring &chars = L\" \\t\\r\\n\") { size_t i = s.find_first_not_of(chars); return i == std::wstring::npos ? L\"\" : s.substr(i); }\r\n" +
          "    static std::wstring trimEnd(const std::wstring &s, const std::wstring &chars = L\" \\t\\r\\n\") { return s.substr(0, s.find_last_not_of(chars) + 1); }\r\n" +
          "    static std::wstring trim(const std::wstring &s, const std::wstring &chars = L\" \\t\\r\\n\") { return trimStart(trimEnd(s, chars), chars); }\r\n" +
          "    static std::wstring replace(std::wstring s, const std::wstring &from, const std::wstring &to) { for (size_t i = 0; !from.empty() && (i = s.find(from, i)) != std::wstring::npos; i += to.length()) s.replace(i, from.length(), to); return s; }\r\n" +
          "    static std::wstring replace(const std::wstring &s, wchar_t from, wchar_t to) { return replace(s, std::wstring(1, from), std::wstring(1, to)); }\r\n" +
          "    static std::vector<std::wstring> split(const std::wstring &s, wchar_t separator) { std::vector<std::wstring> parts; size_t start = 0, i; while ((i = s.find(separator, start)) != std::wstring::npos) { parts.push_back(s.substr(start, i - start)); start = i + 1; } parts.push_back(s.substr(start)); return parts; }\r\n" +
          "    static std::wstring padLeft(const std::wstring &s, size_t width, wchar_t c = L' ') { return s.length() < width ? std::wstring(width - s.length(), c) + s : s; }\r\n" +
          "    static std::wstring padRight(const std::wstring &s, size_t width, wchar_t c = L' ') { return s.length() < width ? s + std::wstring(width - s.length(), c) : s; }\r\n" +
          "    template<typename T> static std::wstring toString(const T &value) { std::wostringstream stream; stream << value; return stream.str(); }\r\n" +
          "};\r\n" +
          "#endif";
      case HelperKind.Disposable:
        // The interface FinalPass names for IDisposable; MainPass names its method dispose().
        return "#ifndef CSHARPTOCPLUS_DISPOSABLE\r\n" +
          "#define CSHARPTOCPLUS_DISPOSABLE\r\n" +
          "class Disposable\r\n" +
          "{\r\n" +
          "public:\r\n" +
          "    virtual void dispose() = 0;\r\n" +
          "};\r\n" +
          "#endif";
      // An unknown kind emits no source.
      default:
        return "";
    }
  }

  /// <summary>
  /// Names come with their angle brackets, ready for the sorted header set that removes overlaps
  /// such as "&lt;string&gt;".
  /// </summary>
  public static string[] GetHeaders(HelperKind kind)
  {
    switch (kind)
    {
      case HelperKind.EventSimulation:
        return new[] { "<string>", "<vector>", "<unordered_map>", "<functional>" };
      case HelperKind.StringHelper:
        return new[] { "<string>", "<vector>", "<algorithm>", "<cwctype>", "<sstream>" };
      default:
        return new string[0];
    }
  }
}
