internal static class HelperClasses
{
  public const string EventSimulationClassName = "EventSimulation";

  public static string GetSource(HelperKind kind)
  {
    switch (kind)
    {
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
      default:
        return "";
    }
  }

  public static string[] GetHeaders(HelperKind kind)
  {
    switch (kind)
    {
      case HelperKind.EventSimulation:
        return new[] { "<string>", "<vector>", "<unordered_map>", "<functional>" };
      default:
        return new string[0];
    }
  }
}
