using System.Collections.Generic;

/// <summary>
/// The helper classes required by the file being converted. HeaderWriter.GetIncludes writes them
/// and empties the registry for the next file.
/// </summary>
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
