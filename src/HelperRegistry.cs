/*
 * Records which helpers the current output needs, once each and in enum order, until
 * HeaderWriter.GetIncludes reads the set and clears it.
 */
using System.Collections.Generic;

internal static class HelperRegistry
{
  private static readonly SortedSet<HelperKind> required = new SortedSet<HelperKind>();

  public static void Require(HelperKind kind)
  {
    required.Add(kind);
  }

  public static IEnumerable<HelperKind> Required
  {
    get
    {
      return required;
    }
  }

  public static void Clear()
  {
    required.Clear();
  }
}
