using System;
using System.Collections.Generic;

/// <summary>
/// Timing output for the passes, written to the error stream. It is off unless the "profiling"
/// setting is on; callers read Enabled once and skip Record and Trace otherwise.
/// </summary>
internal static class Profiler
{
  private const string SettingName = "profiling";
  private static readonly Dictionary<string, long> totals = new Dictionary<string, long>();
  private static int lastTraceTicks;
  private static string lastTraceText = "";

  public static bool Enabled
  {
    get { return ApplicationRegistryKey.GetBool(SettingName, false); }
    set { ApplicationRegistryKey.SetBool(SettingName, value); }
  }

  /// <summary>
  /// Reports the time one pass spent on a file, and the running total for the pass.
  /// </summary>
  public static void Record(string fileName, int elapsedMilliseconds, string pass)
  {
    if (!Enabled)
    {
      return;
    }
    lock (totals)
    {
      totals.TryGetValue(pass, out long total);
      totals[pass] = total + elapsedMilliseconds;
      Console.Error.WriteLine("[profile] " + pass + " " + fileName + ": " + elapsedMilliseconds + " ms (" + pass + " total " + totals[pass] + " ms)");
    }
  }

  /// <summary>
  /// Called before each line is converted: reports the previous traced line with the time it
  /// took, which is the time since the previous call.
  /// </summary>
  public static void Trace(string line, string location, string fileName, bool isNested)
  {
    if (!Enabled)
    {
      return;
    }
    int now = Environment.TickCount;
    lock (totals)
    {
      if (lastTraceText.Length > 0)
      {
        Console.Error.WriteLine("[trace] " + (now - lastTraceTicks) + " ms: " + lastTraceText);
      }
      lastTraceTicks = now;
      lastTraceText = location + " " + fileName + (isNested ? " (nested)" : "") + ": " + line.Trim();
    }
  }
}
