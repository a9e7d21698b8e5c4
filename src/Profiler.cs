/*
 * Keeps running millisecond totals per pass and prints timing lines to the error stream. Trace
 * reports each traced line only on the next call, with the ticks elapsed since it was stored. Both
 * methods lock the totals dictionary, which also guards the two trace fields.
 */
using System;
using System.Collections.Generic;

// Timing output for the passes, written to the error stream; callers check Enabled first.
internal static class Profiler
{
  private static readonly Dictionary<string, long> totals = new Dictionary<string, long>();
  private static int lastTraceTicks;
  private static string lastTraceText = "";

  public static bool Enabled
  {
    get { return ApplicationRegistryKey.GetBool("profiling", false); }
  }

  public static void Record(string fileName, int elapsedMilliseconds, string pass)
  {
    lock (totals)
    {
      // A pass not yet seen leaves total at zero, so its first record starts the sum.
      totals.TryGetValue(pass, out long total);
      totals[pass] = total + elapsedMilliseconds;
      Console.Error.WriteLine("[profile] " + pass + " " + fileName + ": " + elapsedMilliseconds + " ms (" + pass + " total " + totals[pass] + " ms)");
    }
  }

  // Reports the previous traced line with the time since then.
  public static void Trace(string line, string location, string fileName, bool isNested)
  {
    int now = Environment.TickCount;
    lock (totals)
    {
      // Empty only before the first Trace call, so nothing is printed then.
      if (lastTraceText.Length > 0)
      {
        Console.Error.WriteLine("[trace] " + (now - lastTraceTicks) + " ms: " + lastTraceText);
      }
      lastTraceTicks = now;
      lastTraceText = location + " " + fileName + (isNested ? " (nested)" : "") + ": " + line.Trim();
    }
  }
}
