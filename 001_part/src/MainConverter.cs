using System;

internal static class MainConverter
{
  public static bool HasMain { get; private set; }
  public static bool TakesArguments { get; private set; }

  /// <summary>
  /// Records that the file's entry point was found and whether it takes the command-line
  /// arguments (then converted to "std::vector&lt;std::wstring&gt; &amp;args"), for the code that
  /// writes the C++ main function.
  /// </summary>
  public static void SetArgumentsMode(bool hasArguments)
  {
    HasMain = true;
    TakesArguments = hasArguments;
  }
}
