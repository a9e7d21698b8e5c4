/// <summary>
/// Records whether a Main method was seen and whether it takes arguments; SetArgumentsMode sets
/// both at once.
/// </summary>
internal static class MainConverter
{
  public static bool HasMain { get; private set; }
  public static bool TakesArguments { get; private set; }

  public static void SetArgumentsMode(bool hasArguments)
  {
    HasMain = true;
    TakesArguments = hasArguments;
  }
}
