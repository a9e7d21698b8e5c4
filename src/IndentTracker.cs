using System.Text;

// Learns the source's indent unit: the step from a type header to its first member, or a tab.
internal static class IndentTracker
{
  private static string typeHeaderIndent;
  private static bool detected;

  public static string Unit { get; private set; } = "    ";

  public static void Reset()
  {
    Unit = "    ";
    detected = false;
    typeHeaderIndent = null;
  }

  public static void ResetClass()
  {
    typeHeaderIndent = StringUtil.CurrentIndent ?? "";
  }

  // Kept for the main pass's calls; the builder and level are not needed.
  public static void SetOutput(StringBuilder output, int level)
  {
  }

  public static void NextLine()
  {
    if (detected)
    {
      return;
    }
    string indent = StringUtil.CurrentIndent ?? "";
    if (indent.Length == 0)
    {
      return;
    }
    if (indent[0] == '\t')
    {
      Unit = "\t";
      detected = true;
      return;
    }
    if (typeHeaderIndent != null && indent.Length > typeHeaderIndent.Length && indent.StartsWith(typeHeaderIndent))
    {
      string step = indent.Substring(typeHeaderIndent.Length);
      if (step.Trim().Length == 0 && step.IndexOf('\t') == -1)
      {
        Unit = step;
        detected = true;
      }
      typeHeaderIndent = null;
    }
  }
}
