/*
 * Declares the shared, static, read-only state of a conversion class: ten string-keyed
 * dictionaries of LookupEntry, four of MapEntry, string lists and sets, read-only string lists, a
 * character list and one flag. Because every field is static readonly, each reference can be
 * assigned only during type initialization and is then shared by all callers. The Dictionary, List
 * and HashSet objects themselves remain mutable.
 */
using System.Collections.Generic;

internal static partial class ConversionTables
{
 /// <summary>
 /// A static bool stays false unless type initialization assigns it.
 /// </summary>
 private static readonly bool _option;
 private static readonly Dictionary<string, LookupEntry> _lookup1;
 private static readonly Dictionary<string, LookupEntry> _lookup2;
 private static readonly Dictionary<string, LookupEntry> _lookup3;
 private static readonly Dictionary<string, LookupEntry> _lookup4;
 private static readonly Dictionary<string, LookupEntry> _lookup5;
 private static readonly Dictionary<string, LookupEntry> _lookup6;
 private static readonly Dictionary<string, LookupEntry> _lookup7;
 private static readonly Dictionary<string, LookupEntry> _lookup8;
 private static readonly List<string> _stringList1;
 private static readonly List<ConversionTables.Entry> _entries;
 private static readonly List<string> _stringList2;
 private static readonly List<string> _stringList3;
 private static readonly List<string> _stringList4;
 /// <summary>
 /// A get-only auto-property, so it can be set only during static initialization. Callers see an
 /// IReadOnlyList and cannot add or remove entries through it.
 /// </summary>
 public static IReadOnlyList<string> Names {get;}
 private static readonly List<string> _stringList5;
 private static readonly List<string> _stringList6;
 /// <summary>
 /// These sets hold unique strings. A duplicate Add is ignored.
 /// </summary>
 private static readonly HashSet<string> _set1;
 private static readonly HashSet<string> _set2;
 private static readonly HashSet<string> _set3;
 private static readonly HashSet<string> _set4;
 private static readonly HashSet<string> _set5;
 private static readonly HashSet<string> _set6;
 private static readonly Dictionary<string, LookupEntry> _lookup9;
 private static readonly Dictionary<string, MapEntry> _entryMap1;
 private static readonly Dictionary<string, MapEntry> _entryMap2;
 private static readonly Dictionary<string, MapEntry> _entryMap3;
 private static readonly Dictionary<string, MapEntry> _entryMap4;
 private static readonly Dictionary<string, LookupEntry> _lookup10;
 /// <summary>
 /// Exposed as IReadOnlyList, so code reading these fields has no add or remove members to call.
 /// </summary>
 private static readonly IReadOnlyList<string> _readOnlyList1;
 private static readonly IReadOnlyList<string> _readOnlyList2;
 private static readonly IReadOnlyList<string> _readOnlyList3;
 private static readonly IReadOnlyList<string> _readOnlyList4;
 private static readonly IReadOnlyList<string> _readOnlyList5;
 private static readonly IReadOnlyList<string> _readOnlyList6;
 private static readonly IReadOnlyList<string> _readOnlyList7;
 private static readonly IReadOnlyList<string> _readOnlyList8;
 private static readonly IReadOnlyList<string> _readOnlyList9;
 private static readonly IReadOnlyList<string> _readOnlyList10;
 private static readonly IReadOnlyList<string> _readOnlyList11;
 private static readonly IReadOnlyList<char> _characters;
}
