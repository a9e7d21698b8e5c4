/// <summary>
/// An entry type of the conversion tables; the tables have no content yet.
/// </summary>
internal sealed class LookupEntry
{
}
