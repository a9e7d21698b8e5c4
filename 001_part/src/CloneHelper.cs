using System;
using System.Collections.Generic;
using System.Linq;

internal static class CloneHelper
{
  /// <summary>
  /// A new stack with the same order, each element copied with cloneElement (or shared when null).
  /// </summary>
  public static Stack<T> Clone<T>(Stack<T> source, Func<T, T> cloneElement)
  {
    if (source == null)
    {
      return null;
    }
    // Enumerating a stack yields its top first, so the elements are pushed back bottom first.
    return new Stack<T>(source.Reverse().Select(e => cloneElement == null || e == null ? e : cloneElement(e)));
  }

  public static List<T> Clone<T>(List<T> source, Func<T, T> cloneElement)
  {
    if (source == null)
    {
      return null;
    }
    return source.Select(e => cloneElement == null || e == null ? e : cloneElement(e)).ToList();
  }

  public static Dictionary<TKey, TValue> Clone<TKey, TValue>(Dictionary<TKey, TValue> source)
  {
    return source == null ? null : new Dictionary<TKey, TValue>(source, source.Comparer);
  }
}
