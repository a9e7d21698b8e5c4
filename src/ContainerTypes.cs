using System.Collections.Generic;

internal static class ContainerTypes
{
  // Templates that hold one value (or a fixed set of values) rather than a collection of elements.
  private static readonly HashSet<string> valueContainers = new HashSet<string>
  {
    "std::optional", "std::pair", "std::tuple", "std::any", "std::variant", "std::function",
    "std::shared_ptr", "std::unique_ptr", "std::weak_ptr", "std::reference_wrapper", "std::atomic"
  };

  public static bool IsValueContainer(string cppType)
  {
    string name = (cppType ?? "").Trim().TrimEnd('*', '&', ' ');
    int angle = name.IndexOf('<');
    if (angle > 0)
    {
      name = name.Substring(0, angle).TrimEnd();
    }
    return valueContainers.Contains(name);
  }
}
