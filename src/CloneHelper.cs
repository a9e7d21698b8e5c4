/*
 * Copy helpers for state snapshots: stacks and lists are rebuilt with each element passed through
 * an optional cloner, dictionaries keep their key comparer, and a null source gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CloneHelper
{
  public static Stack<T> Clone<T>(Stack<T> source, Func<T, T> cloneElement)
  {
    // Enumerating a stack yields its top first, so the elements are pushed back bottom first.
    return source == null ? null : new Stack<T>(Copy(source.Reverse(), cloneElement));
  }

  public static List<T> Clone<T>(IReadOnlyList<T> source, Func<T, T> cloneElement)
  {
    return source == null ? null : Copy(source, cloneElement).ToList();
  }

  private static IEnumerable<T> Copy<T>(IEnumerable<T> source, Func<T, T> cloneElement)
  {
    // Without a cloner, and for null elements, the same reference is reused.
    return source.Select(e => cloneElement == null || e == null ? e : cloneElement(e));
  }

  public static Dictionary<TKey, TValue> Clone<TKey, TValue>(Dictionary<TKey, TValue> source)
  {
    return source == null ? null : new Dictionary<TKey, TValue>(source, source.Comparer);
  }
}
