internal static partial class ConversionTables
{
 /// <summary>
 /// An entry of the conversion tables; the tables have no content yet.
 /// </summary>
 internal sealed class Entry
 {
 }
}
