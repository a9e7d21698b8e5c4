/*
 * Line-level helpers that rewrite C# text into C++ in place: member access, pointers, strings,
 * casts, arrays, access sections, initializers, goto case and static constructors. They read
 * ClassContext.Current for the enclosing type and SymbolTable.Current for variables and types.
 * Per-file state lives in static fields: lock field names per type, value types seen so far,
 * switches that used goto case, and a pending inline-static flag. NeedsSharedFromThis clears that
 * state, so it has to run first for each file. Lines absorbed into another line are overwritten
 * with the marker "ignore" rather than removed, which keeps the caller's indexes valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class CppHelper
{
  /// <summary>
  /// Names IsPrimitive accepts after dropping any "std::" prefix, in C#, .NET and C++ spellings
  /// alike.
  /// </summary>
  private static readonly HashSet<string> primitiveTypes = new HashSet<string>
  {
    "bool", "byte", "sbyte", "char", "short", "ushort", "int", "uint", "long", "ulong", "float", "double", "decimal", "nint", "nuint",
    "Boolean", "Byte", "SByte", "Char", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal", "IntPtr", "UIntPtr",
    "wchar_t", "char16_t", "char32_t", "char8_t", "signed char", "unsigned char", "unsigned short", "unsigned int", "unsigned long", "long long",
    "unsigned long long", "long double", "unsigned", "signed", "size_t", "ptrdiff_t", "intptr_t", "uintptr_t", "int8_t", "int16_t", "int32_t",
    "int64_t", "uint8_t", "uint16_t", "uint32_t", "uint64_t"
  };
  /// <summary>
  /// Names IsValueType treats as values when the symbol table has no record for them.
  /// </summary>
  private static readonly HashSet<string> knownValueTypes = new HashSet<string>
  {
    "DateTime", "TimeSpan", "DateTimeOffset", "Guid", "KeyValuePair", "Nullable", "ValueTuple", "CancellationToken", "Span", "ReadOnlySpan",
    "Point", "PointF", "Size", "SizeF", "Rectangle", "RectangleF", "Color", "Vector2", "Vector3", "Complex", "BigInteger",
    "std::pair", "std::tuple", "std::optional", "std::complex", "std::chrono::duration", "std::chrono::system_clock::time_point"
  };
  /// <summary>
  /// Maps a type key (see LockKey) to the name of its std::mutex field, filled by
  /// FinishDeclaration.
  /// </summary>
  private static readonly Dictionary<string, string> lockFields = new Dictionary<string, string>();
  /// <summary>
  /// Names of structs and enums declared so far in the current file.
  /// </summary>
  private static readonly HashSet<string> valueTypeNames = new HashSet<string>();
  /// <summary>
  /// Line indexes of switch openings that hold a goto case, in the order found; a switch's position
  /// here numbers its labels.
  /// </summary>
  private static readonly List<int> gotoSwitches = new List<int>();
  private static string currentTypeName = "";
  /// <summary>
  /// Set by ConvertStaticField and read and cleared by the next FinishDeclaration.
  /// </summary>
  private static bool pendingInlineStatic;

  public static string LockFieldName
  {
    get
    {
      // Empty when the current type declared no std::mutex field.
      return lockFields.TryGetValue(LockKey, out string lockField) ? lockField : "";
    }
  }

  public static bool HasDisposableFields
  {
    get
    {
      // False when the symbol table has no disposable-field list.
      return SymbolTable.Current.DisposableFields?.Count > 0;
    }
  }

  public static bool GeneratesDestructor
  {
    get
    {
      TypeRecord current = SymbolTable.Current.CurrentType;
      // Never true with smart pointers, which release the object themselves.
      return !Options.Cpp.UseSmartPointers && current != null && current.IsDisposable;
    }
  }

  /// <summary>
  /// Outside any type, the name given to SetCurrentTypeName serves as the key.
  /// </summary>
  private static string LockKey
  {
    get
    {
      string qualified = ClassContext.Current.QualifiedName;
      return qualified.Length > 0 ? qualified : currentTypeName;
    }
  }

  /// <summary>
  /// Besides resetting all per-file state, reports whether any line passes `this` as a value (see
  /// ThisValueIndexes); a null list gives false after the reset.
  /// </summary>
  public static bool NeedsSharedFromThis(List<string> lines)
  {
    lockFields.Clear();
    valueTypeNames.Clear();
    gotoSwitches.Clear();
    currentTypeName = "";
    pendingInlineStatic = false;
    return lines != null && lines.Exists(line => ThisValueIndexes(line).Count > 0);
  }

  public static void SetCurrentTypeName(string typeName)
  {
    currentTypeName = (typeName ?? "").Trim();
  }

  // Nothing to record: a smart pointer releases the resource when its scope ends, and with raw
  // pointers the symbol table's scope cleanup deletes locals of IDisposable types.
  public static void RegisterDisposableLocal(string variableName)
  {
  }

  /// <summary>
  /// Appends the hint to the trailing comment, after a ';' if there is already text: "x" becomes
  /// "x; define this type after its enclosing type".
  /// </summary>
  public static void ConvertBaseInitializer(ref string trailingComment)
  {
    Notes.Add(NoteKind.NestedTypeDerivesFromEnclosingType);
    const string hint = " define this type after its enclosing type";
    trailingComment = trailingComment.Trim().Length == 0 ? hint : trailingComment.TrimEnd() + ";" + hint;
  }

  /// <summary>
  /// Joining comes first so the later passes see the whole initializer on one line.
  /// </summary>
  public static void ConvertInitializers(ref string line, List<string> lines, int index)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    JoinInitializerLines(ref line, lines, index);
    ConvertIndexInitializers(ref line);
    ConvertCollectionExpressions(ref line);
  }

  /// <summary>
  /// Splits "static int a = 1, b;" so the line keeps "static int a = 1;" and "static int b;" is
  /// inserted after insertIndex. The inserted lines reuse the first declarator's text before its
  /// name, and insertIndex advances once per inserted line.
  /// </summary>
  public static void ConvertStaticField(ref string line, ref int insertIndex, List<string> lines)
  {
    string code = line.TrimEnd();
    if (!TextUtil.EndsWithChar(code, ';'))
    {
      return;
    }
    string[] parts = StringUtil.SplitTopLevel(code.Substring(0, code.Length - 1), ',', true);
    // Splitting needs more than one declarator and a type before the first name; otherwise the
    // line is left whole.
    int nameStart = parts.Length > 1 ? DeclaratorStart(parts[0]) : -1;
    if (nameStart > 0)
    {
      line = parts[0].TrimEnd() + ";";
      for (int i = 1; i < parts.Length; i++)
      {
        lines.Insert(++insertIndex, parts[0].Substring(0, nameStart) + parts[i].Trim() + ";");
      }
    }
    // Flags a static field initializer (an '=' before any '(') for FinishDeclaration to mark
    // inline.
    pendingInlineStatic = FieldInitializerIndex(line) > -1;
  }

  public static void GetWhileCondition(string line, out string condition)
  {
    int whileIndex = StringUtil.IndexOfWord(line, Keywords.While, 0, true);
    int openParen = whileIndex == -1 ? -1 : StringUtil.IndexOfCode(line, '(', whileIndex);
    // Empty when there is no "while" or no parenthesis after it.
    condition = openParen == -1 ? "" : Brackets.Inner(line, openParen).Trim();
  }

  /// <summary>
  /// Turns each "goto case X;" in the enclosing switch into a goto to a named label and inserts
  /// that label after the matching case line. A label is "case_" plus the value with non-identifier
  /// characters made '_', plus "_N" for the Nth such switch in the file, so "goto case 1;" in the
  /// second one becomes "goto case_1_2;".
  /// </summary>
  public static void ConvertCase(string line, List<string> lines, int index, ref int insertIndex)
  {
    int switchOpen = index - 1;
    int depth = 0;
    // Sums brace balances upward from the line above index and stops at the first line where the
    // sum turns positive, which opens the block holding the case; for "switch (x)", "{", "case 1:"
    // it stops at "{".
    while (switchOpen >= 0 && (depth += BlockScanner.BraceBalance(lines[switchOpen])) <= 0)
    {
      switchOpen--;
    }
    int switchEnd = switchOpen == -1 ? -1 : BlockScanner.FindBlockEnd(lines, switchOpen);
    var labels = new Dictionary<string, string>();
    for (int i = switchOpen + 1; i < switchEnd; i++)
    {
      string text = lines[i].Trim();
      if (!StringUtil.StartsWithToken(text, 0, "goto case ", false, true) || !TextUtil.EndsWithChar(text, ';'))
      {
        continue;
      }
      string value = text.Substring("goto case ".Length).TrimEnd(';', ' ');
      if (!labels.TryGetValue(value, out string label))
      {
        if (!gotoSwitches.Contains(switchOpen))
        {
          gotoSwitches.Add(switchOpen);
        }
        int position = gotoSwitches.IndexOf(switchOpen);
        label = "case_" + new string(value.Select(c => StringUtil.IsIdentifierChar(c) ? c : '_').ToArray()) + (position == 0 ? "" : "_" + (position + 1));
        labels[value] = label;
      }
      lines[i] = StringUtil.GetIndent(lines[i]) + "goto " + label + ";";
    }
    // Walks backward so an insertion after line i doesn't shift lines still to be visited.
    for (int i = switchEnd - 1; i >= index && labels.Count > 0; i--)
    {
      // Captures the value up to the first lone ':', so "case Color::Red:" captures "Color::Red".
      Match match = Regex.Match(lines[i], @"^\s*case\s+(.*?)(?<!:):(?!:)");
      if (!match.Success || !labels.TryGetValue(match.Groups[1].Value.Trim(), out string label))
      {
        continue;
      }
      string labelLine = StringUtil.GetIndent(lines[i]) + Preprocessor.IndentUnit + label + ":";
      // The case at index is the caller's current line, so its label goes after insertIndex, which
      // is first moved to at least index.
      if (i == index)
      {
        insertIndex = Math.Max(index, insertIndex) + 1;
        lines.Insert(insertIndex, labelLine);
      }
      else
      {
        lines.Insert(i + 1, labelLine);
      }
    }
  }

  /// <summary>
  /// In class Foo, "x = Foo.Count;" becomes "x = Foo::Count;"; an occurrence right after a dot, as
  /// in "a.Foo.b", is left alone.
  /// </summary>
  public static void ConvertStaticMembers(ref string line)
  {
    string typeName = ClassContext.Current.GetClassName();
    if (typeName.Length == 0 || line.IndexOf('.') == -1)
    {
      return;
    }
    int index = -1;
    while ((index = StringUtil.IndexOfWord(line, typeName, index + 1, true)) > -1)
    {
      int dot = index + typeName.Length;
      if (dot + 1 < line.Length && line[dot] == '.' && IsNameStart(line[dot + 1]) && StringUtil.CharBefore(line, index - 1) != '.')
      {
        line = line.Substring(0, dot) + "::" + line.Substring(dot + 1);
      }
    }
  }

  /// <summary>
  /// Only complete statements that start with a GC call are commented out, with a note recorded.
  /// </summary>
  public static bool TryConvertSpecialStatement(ref string line)
  {
    if (!(TextUtil.StartsWithCode(line, "GC.") || TextUtil.StartsWithCode(line, "System.GC.")) || !TextUtil.EndsWithChar(line, ';'))
    {
      return false;
    }
    Notes.Add(NoteKind.GarbageCollectorCall);
    line = Comments.CommentOut(line);
    return true;
  }

  /// <summary>
  /// Smart-pointer conversion runs before declarators are split.
  /// </summary>
  public static void ConvertPointers(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('*') == -1)
    {
      return;
    }
    if (Options.Cpp.UseSmartPointers)
    {
      ConvertClassPointers(ref line);
    }
    SplitPointerDeclarators(ref line);
  }

  /// <summary>
  /// After the naming and rewrite passes, each code '.' followed by a name becomes "-&gt;" when the
  /// operand to its left is held through a pointer. Dots inside strings or comments, after another
  /// '.', or after '?' are skipped.
  /// </summary>
  public static void ConvertMemberAccess(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('.') == -1)
    {
      return;
    }
    TypeNameConverter.ConvertDottedNames(ref line);
    Rewriter.RewriteMemberAccess(ref line);
    Rewriter.RewriteThisAccess(ref line);
    bool[] mask = StringUtil.CodeMask(line);
    for (int i = 1; i < line.Length - 1; i++)
    {
      if (line[i] != '.' || !mask[i] || !IsNameStart(line[i + 1]) || line[i - 1] == '.' || line[i - 1] == '?')
      {
        continue;
      }
      string left = ExprUtil.OperandBefore(line, i, OperandOptions.None);
      // An operand with trailing spaces or no operand at all is not converted.
      if (left.Length == 0 || left.Length != left.TrimEnd().Length || !IsHeldThroughPointer(left))
      {
        continue;
      }
      line = line.Substring(0, i) + "->" + line.Substring(i + 1);
      // Steps past the inserted '>' and rebuilds the mask, since the line grew by one character.
      i++;
      mask = StringUtil.CodeMask(line);
    }
  }

  /// <summary>
  /// After literals are rewritten with the wide prefix, the prefix letter is removed again from
  /// pure-ASCII literals passed to extern declarations or to standard exception constructors, which
  /// take narrow strings.
  /// </summary>
  public static void ConvertStrings(ref string line)
  {
    if (string.IsNullOrEmpty(line) || line.IndexOf('"') == -1)
    {
      return;
    }
    Rewriter.RewriteStringLiterals(ref line);
    string prefix = StringPrefix + "\"";
    int quote = -1;
    while ((quote = line.IndexOf(prefix, quote + 1, StringComparison.Ordinal)) > -1)
    {
      int end = quote + prefix.Length;
      while (end < line.Length && line[end] != '"')
      {
        // A backslash skips the next character, so \" doesn't end the literal.
        end += line[end] == '\\' ? 2 : 1;
      }
      // The prefix letter must start a token, and every character of the literal must be below
      // 128.
      if ((quote == 0 || !StringUtil.IsIdentifierChar(line[quote - 1])) && IsNarrowArgument(line, quote) && line.Substring(quote, Math.Min(end, line.Length) - quote).All(c => c < 128))
      {
        // Removes only the prefix letter and keeps the quote.
        line = line.Remove(quote, prefix.Length - 1);
      }
    }
  }

  /// <summary>
  /// Replaces `this` passed as a value. In structs this always happens; in classes only with smart
  /// pointers and not in return statements, which ConvertReturnWithSmartPointers handles. In a
  /// class constructor only a note is added, because the object is not yet owned by a shared_ptr
  /// there.
  /// </summary>
  public static void ConvertConstructorCall(ref string line, bool isConstructor)
  {
    bool isStruct = ClassContext.Current.CurrentKind == TypeKind.DotNetStructType;
    if (ThisValueIndexes(line).Count == 0 || (!isStruct && (!Options.Cpp.UseSmartPointers || StringUtil.StartsWithToken(line, 0, Keywords.Return, true, true))))
    {
      return;
    }
    if (isConstructor && !isStruct)
    {
      Notes.Add(NoteKind.SharedFromThisInConstructor);
      return;
    }
    ReplaceThisValues(ref line);
  }

  /// <summary>
  /// A class's return of `this` also pulls in the memory header; a struct returns *this and needs
  /// no include.
  /// </summary>
  public static void ConvertReturnWithSmartPointers(ref string line, IncludeTracker includes)
  {
    if (!StringUtil.StartsWithToken(line, 0, Keywords.Return, true, true) || ThisValueIndexes(line).Count == 0)
    {
      return;
    }
    ReplaceThisValues(ref line);
    if (includes != null && ClassContext.Current.CurrentKind != TypeKind.DotNetStructType)
    {
      includes.AddMemory();
    }
  }

  /// <summary>
  /// Last touches to a line: any_cast conversion when std::any is on, nameof replaced by a string
  /// literal, and a trailing ";;" reduced to ';'. The nameof argument has "-&gt;" and "::" turned
  /// into '.' and type arguments removed before LastSegment picks the name, so
  /// "a-&gt;b::C&lt;T&gt;" becomes "a.b.C" first.
  /// </summary>
  public static void FinishLine(ref string line)
  {
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    line = line.TrimEnd();
    if (Options.Cpp.UseStdAny && line.IndexOf("cast<", StringComparison.Ordinal) > -1)
    {
      ConvertAnyCasts(ref line);
    }
    int nameofIndex = -1;
    while ((nameofIndex = StringUtil.IndexOfWord(line, "nameof", nameofIndex + 1, true)) > -1)
    {
      int openParen = nameofIndex + "nameof".Length;
      // "nameof" not directly followed by '(' is skipped; an unclosed parenthesis ends the loop.
      if (openParen >= line.Length || line[openParen] != '(')
      {
        continue;
      }
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        break;
      }
      string name = Identifiers.LastSegment(Brackets.Inner(line, openParen, closeParen).Replace("->", ".").Replace("::", ".").Trim().Split('<')[0], -1);
      line = line.Substring(0, nameofIndex) + StringPrefix + "\"" + name + "\"" + line.Substring(closeParen + 1);
    }
    // Lines containing "for" keep ";;", which a header like "for (;;)" needs.
    if (line.EndsWith(";;", StringComparison.Ordinal) && StringUtil.IndexOfWord(line, Keywords.For, 0, true) == -1)
    {
      line = line.Substring(0, line.Length - 1);
    }
  }

  /// <summary>
  /// Unindents a line for an out-of-class definition: a leading methodIndent is removed, a line
  /// indented less is trimmed fully, and TemplatePrefix is prepended. With methodIndent of 4
  /// spaces, "        x();" becomes "    x();".
  /// </summary>
  public static void ReindentForDefinition(ref string line, string methodIndent)
  {
    string indent = StringUtil.GetIndent(line);
    line = TemplateHelper.TemplatePrefix + (methodIndent.Length > 0 && indent.StartsWith(methodIndent, StringComparison.Ordinal) ? line.Substring(methodIndent.Length) : indent.Length < methodIndent.Length ? line.TrimStart() : line);
  }

  /// <summary>
  /// Removes the access keyword, adds "inline" to flagged static fields, records struct and enum
  /// names and std::mutex fields, then writes an access label into output when the access changes
  /// or a nested type opens. A type-opening declaration takes the outer class as its enclosing type
  /// and leaves currentAccessModifier unchanged.
  /// </summary>
  public static void FinishDeclaration(ref string line, bool isTypeDeclaration, bool isTypeHeader, bool isDelegate, bool isAccessor, bool isLocal, StringBuilder output, ref string currentAccessModifier)
  {
    // The flag is taken up front, so it applies to this call only, even on an early return.
    bool inlineStatic = pendingInlineStatic;
    pendingInlineStatic = false;
    if (string.IsNullOrEmpty(line))
    {
      return;
    }
    string access = "";
    int segmentStart = 0;
    // Each '\n' segment is searched; keywordStart is the keyword's offset in the whole line, and
    // spaces after the keyword are removed with it.
    foreach (string segment in line.Split('\n'))
    {
      string trimmed = segment.TrimStart();
      access = ReadAccess(trimmed, out int length);
      if (length > 0)
      {
        int keywordStart = segmentStart + segment.Length - trimmed.Length;
        line = line.Substring(0, keywordStart) + line.Substring(keywordStart + length).TrimStart(' ');
        break;
      }
      segmentStart += segment.Length + 1;
    }
    string declaration = line.Trim();
    if (inlineStatic && TextUtil.StartsWithCode(declaration, Keywords.Static + " ") && FieldInitializerIndex(declaration) > -1)
    {
      int staticIndex = StringUtil.IndexOfWord(line, Keywords.Static, 0, true);
      line = line.Insert(staticIndex, "inline ");
    }
    RecordDeclaredType(declaration, isTypeDeclaration, isTypeHeader);
    if (TextUtil.StartsWithCode(declaration, "std::mutex ") && TextUtil.EndsWithChar(declaration, ';'))
    {
      lockFields[LockKey] = declaration.Substring("std::mutex ".Length).TrimEnd(';', ' ');
    }
    if (access.Length == 0)
    {
      return;
    }
    // Enum declarations and delegates do not count as opening a type.
    bool opensType = isTypeHeader || (isTypeDeclaration && !isDelegate && !declaration.StartsWith("enum", StringComparison.Ordinal));
    string enclosingType = opensType ? ClassContext.Current.OuterClassName : ClassContext.Current.GetClassName();
    // No label is written at namespace scope or without an output buffer.
    if (enclosingType.Length == 0 || output == null)
    {
      return;
    }
    if (opensType || access != currentAccessModifier)
    {
      AppendSection(output, StringUtil.GetIndent(line), access);
      currentAccessModifier = opensType ? currentAccessModifier : access;
    }
  }

  /// <summary>
  /// Returns whether a "public:" label had to be written.
  /// </summary>
  public static bool WriteAccessModifier(StringBuilder output, ref string currentAccessModifier, string indent)
  {
    if (currentAccessModifier == Keywords.Public)
    {
      return false;
    }
    AppendSection(output, indent, Keywords.Public);
    currentAccessModifier = Keywords.Public;
    return true;
  }

  /// <summary>
  /// Maps C# access to a C++ section: internal becomes public, and the compound forms become
  /// protected.
  /// </summary>
  public static string GetAccessModifier(string line)
  {
    return ReadAccess((line ?? "").TrimStart(), out _);
  }

  /// <summary>
  /// Prepares a definition header: leading access words, virtual and explicit are removed, as are
  /// override and final after the parameter list. "public virtual int F() const override" becomes
  /// "int F() const".
  /// </summary>
  public static void StripAccessModifier(ref string line)
  {
    string indent = StringUtil.GetIndent(line);
    string text = Regex.Replace(line.TrimStart(), @"^((protected internal|internal protected|private protected|public|private|protected|internal)\b\s*|(virtual|explicit) \s*)*", "");
    int openParen = StringUtil.IndexOfCode(text, '(', 0);
    int closeParen = openParen == -1 ? -1 : Brackets.FindClose(text, openParen);
    if (closeParen > -1)
    {
      string tail = StringUtil.ReplaceWord(text.Substring(closeParen + 1), Keywords.Override, "", true, true);
      tail = StringUtil.ReplaceWord(tail, Keywords.Final, "", true, true);
      text = text.Substring(0, closeParen + 1) + (tail.Trim().Length == 0 ? "" : " " + tail.Trim());
    }
    line = indent + text;
  }

  /// <summary>
  /// When any parameter has a plain top-level '=', every parameter is cut at its first '=': "(int a
  /// = 1, int b)" becomes "(int a, int b)".
  /// </summary>
  public static void StripDefaultValues(ref string line)
  {
    int openParen = StringUtil.IndexOfCode(line, '(', 0);
    int closeParen = Brackets.FindClose(line, openParen);
    string[] parameters = StringUtil.SplitTopLevel(Brackets.Inner(line, openParen, closeParen), ',', false);
    if (closeParen > -1 && parameters.Any(parameter => TopLevelAssignment(parameter) > -1))
    {
      line = line.Substring(0, openParen + 1) + string.Join(", ", parameters.Select(parameter => parameter.Split('=')[0].Trim())) + line.Substring(closeParen);
    }
  }

  /// <summary>
  /// Moves the leading field assignments of a constructor body into an initializer list.
  /// "this.count = size;" becomes "count(size)" when count is a field. It stops at the first
  /// statement that isn't a single plain assignment to a field, or whose value reads this, base or
  /// a field that no parameter shadows. Each taken line becomes "ignore".
  /// </summary>
  public static void ExtractMemberInitializers(ref string line, List<string> lines, int start, int blockEnd, out string fieldInitializers)
  {
    fieldInitializers = "";
    var fieldNames = new HashSet<string>(SymbolTable.Current.Fields?.Select(field => field.Name) ?? new string[0]);
    int braceLine = BlockScanner.NextCodeLine(lines, start);
    // Requires fields and a body brace standing alone on the next code line within the block.
    if (fieldNames.Count == 0 || braceLine == -1 || braceLine >= blockEnd || lines[braceLine].Trim() != "{")
    {
      return;
    }
    string[] parameters = StringUtil.SplitTopLevel(Brackets.Inner(line, StringUtil.IndexOfCode(line, '(', 0)), ',', true);
    var parameterNames = new HashSet<string>(parameters.Select(parameter => Identifiers.LastIdentifier(parameter.Split('=')[0].Trim(), -1)));
    var initializers = new List<string>();
    for (int i = braceLine + 1; i < blockEnd; i++)
    {
      string text = lines[i].Trim();
      // Skips blank lines and lines already taken by earlier passes.
      if (text.Length == 0 || text == "ignore")
      {
        continue;
      }
      // A line with another ';' before its last one holds more than one statement.
      if (!TextUtil.EndsWithChar(text, ';') || StringUtil.IndexOfCode(text.Substring(0, text.Length - 1), ';', 0) > -1)
      {
        break;
      }
      string statement = text.Substring(0, text.Length - 1);
      int equalsIndex = TopLevelAssignment(statement);
      if (equalsIndex == -1)
      {
        break;
      }
      string target = statement.Substring(0, equalsIndex).Trim();
      string value = statement.Substring(equalsIndex + 1).Trim();
      if (target.StartsWith(Keywords.This + ".", StringComparison.Ordinal))
      {
        target = target.Substring(Keywords.This.Length + 1);
      }
      if (!fieldNames.Contains(target) || ReadsMembers(value, fieldNames, parameterNames))
      {
        break;
      }
      string converted = MainPass.ConvertSnippet(target + " = " + value + ";", true, null, false).Trim();
      int convertedEquals = TopLevelAssignment(converted);
      // Stops when conversion spreads the statement over several lines or leaves no plain
      // assignment.
      if (converted.IndexOf('\n') > -1 || convertedEquals == -1)
      {
        break;
      }
      initializers.Add(target + "(" + converted.Substring(convertedEquals + 1).Trim().TrimEnd(';').TrimEnd() + ")");
      lines[i] = "ignore";
    }
    fieldInitializers = string.Join(", ", initializers);
  }

  /// <summary>
  /// Wraps the static constructor's body in a nested class StaticConstructor, whose constructor
  /// holds the body, plus a static field of that class. Creating the field runs the body once
  /// during static initialization. The header line at index is not changed here.
  /// </summary>
  public static void ConvertStaticConstructor(string line, List<string> lines, int index)
  {
    int braceLine = BlockScanner.NextCodeLine(lines, index + 1);
    int blockEnd = braceLine == -1 || !lines[braceLine].Trim().StartsWith("{") ? -1 : BlockScanner.FindBlockEnd(lines, braceLine);
    if (blockEnd == -1)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    string unit = Preprocessor.IndentUnit;
    // The body, braces included, moves one unit deeper; blank and "ignore" lines are left.
    for (int i = braceLine; i <= blockEnd; i++)
    {
      if (lines[i].Trim().Length > 0 && lines[i] != "ignore")
      {
        lines[i] = unit + lines[i];
      }
    }
    // Lines below the block are inserted first, so blockEnd still points at the right line.
    lines.Insert(blockEnd + 1, indent + "}");
    lines.Insert(blockEnd + 2, indent + "private static StaticConstructor staticConstructor = new StaticConstructor();");
    // The three inserts at braceLine appear in reverse order: class line, "{", then the
    // constructor header.
    lines.Insert(braceLine, indent + unit + "public StaticConstructor()");
    lines.Insert(braceLine, indent + "{");
    lines.Insert(braceLine, indent + "private class StaticConstructor");
  }

  /// <summary>
  /// When the rank lists any dimension, the type becomes std::vector and the nested element type
  /// becomes its arguments. For int with "[,]", typeArguments becomes
  /// "&lt;std::vector&lt;int&gt;&gt;".
  /// </summary>
  public static void AdjustArrayType(ref string rank, ref string typeName, ref string typeArguments)
  {
    if (DimensionSizes(rank).Count == 0)
    {
      return;
    }
    typeArguments = GetArrayType(typeName, rank, typeArguments, "").Substring("std::vector".Length);
    typeName = "std::vector";
    rank = "";
  }

  public static string GetArrayType(string typeName, string rank, string typeArguments, string pointerSuffix)
  {
    string result = ElementType(typeName, typeArguments, pointerSuffix);
    // At least one vector level, even when the rank lists no sizes.
    int dimensions = Math.Max(DimensionSizes(rank).Count, 1);
    for (int i = 0; i < dimensions; i++)
    {
      result = "std::vector<" + result + ">";
    }
    return result;
  }

  /// <summary>
  /// Replaces "new T[n]", through its last bracket group, with "new" plus the element type and the
  /// rank, adding "()" unless an initializer brace follows.
  /// </summary>
  public static void ConvertArrayCreation(ref string line, int newIndex, string rank, int squareIndex, int squareEnd, string typeName, string typeArguments)
  {
    if (squareEnd < newIndex)
    {
      return;
    }
    string creation = Keywords.New + " " + ElementType(typeName, typeArguments, "") + rank;
    int rankEnd = RankEnd(line, squareIndex, squareEnd);
    if (StringUtil.CharAfter(line, rankEnd + 1) != '{')
    {
      creation += "()";
    }
    line = TextUtil.ReplaceAt(line, newIndex, 1 + rankEnd - newIndex, creation);
  }

  /// <summary>
  /// Builds nested vector constructors from the innermost size outward, each size using the inner
  /// value as fill. "[2,3]" gives "std::vector&lt;std::vector&lt;int&gt;&gt;(2,
  /// std::vector&lt;int&gt;(3))"; "[2][]" gives "std::vector&lt;std::vector&lt;int&gt;&gt;(2)".
  /// </summary>
  public static void ConvertArrayCreationToVector(ref string line, int newIndex, string rank, int squareIndex, int squareEnd, string typeName, string typeArguments)
  {
    List<string> sizes = DimensionSizes(rank);
    if (squareEnd < newIndex || sizes.Count == 0)
    {
      return;
    }
    string type = ElementType(typeName, typeArguments, "");
    string value = "";
    for (int i = sizes.Count - 1; i >= 0; i--)
    {
      type = "std::vector<" + type + ">";
      value = sizes[i].Length == 0 ? (i == 0 ? type + "()" : "") : type + "(" + sizes[i] + (value.Length > 0 ? ", " + value : "") + ")";
    }
    int rankEnd = RankEnd(line, squareIndex, squareEnd);
    line = TextUtil.ReplaceAt(line, newIndex, 1 + rankEnd - newIndex, value);
  }

  public static string InferArrayDimension(string line, int braceIndex)
  {
    int braceEnd = Brackets.FindClose(line, braceIndex);
    // Counts top-level initializer items, so "{1, 2, 3}" gives "[3]"; an unclosed brace gives
    // "[]".
    return braceEnd == -1 ? "[]" : "[" + StringUtil.SplitTopLevel(Brackets.Inner(line, braceIndex, braceEnd), ',', true).Length + "]";
  }

  public static bool IsValueTypeCreation(string line, int newIndex)
  {
    string typeName = Identifiers.FirstWord(line, newIndex + Keywords.New.Length);
    if (typeName.Length == 0 || ExceptionMapper.IsStdException(typeName))
    {
      return false;
    }
    int end = line.IndexOf(typeName, newIndex + Keywords.New.Length, StringComparison.Ordinal) + typeName.Length;
    // Strings, value types, and std:: types other than collections and std::shared_ptr are created
    // by value; standard exceptions never are.
    return IsStringType(typeName) || IsValueType(typeName, end < line.Length && line[end] == '<') || typeName.StartsWith("std::", StringComparison.Ordinal) && !TypeMapper.IsCollection(typeName) && typeName != "std::shared_ptr";
  }

  public static void ConvertTemporaryCreation(ref string line, ref int newIndex, string cppType, string typeArguments, int parenIndex, int argumentsEnd)
  {
    // Keeps the argument list from parenIndex onward and records a note.
    line = line.Substring(0, newIndex) + Keywords.New + " " + cppType.Replace(".", "::") + typeArguments + line.Substring(parenIndex);
    Notes.Add(NoteKind.TemporaryObjectNotDeleted);
  }

  /// <summary>
  /// Checked in order: arrays become vectors, type parameters stay as they are, nullable value
  /// types become std::optional, then std::shared_ptr or a pointer suffix is chosen. "int?" gives
  /// std::optional of the mapped int.
  /// </summary>
  public static string GetCastType(string typeName)
  {
    string text = (typeName ?? "").Trim();
    bool isNullable = text.EndsWith("?", StringComparison.Ordinal);
    ExprUtil.SplitType(text.TrimEnd('?'), out string name, out string typeArguments, out string arraySuffix);
    string cppArguments = typeArguments;
    if (cppArguments.Length > 0)
    {
      TypeNameConverter.ConvertTypes(ref cppArguments);
    }
    if (arraySuffix.Length > 0)
    {
      return GetArrayType(name, arraySuffix, cppArguments, "");
    }
    if (ClassContext.Current.IsTypeParameter(name))
    {
      return name;
    }
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    if (isNullable && IsValueType(name, typeArguments.Length > 0))
    {
      return "std::optional<" + cppName + cppArguments + ">";
    }
    string pointerSuffix = GetPointerSuffix(cppName, false);
    if (Options.Cpp.UseSharedPtrFor(pointerSuffix))
    {
      return "std::shared_ptr<" + cppName + cppArguments + ">";
    }
    return cppName + cppArguments + pointerSuffix;
  }

  /// <summary>
  /// "*" only for reference-like class types. It is empty for text already ending in *, &amp;, ] or
  /// ?, for auto, var, void, dynamic, type parameters, strings, std:: types, collections, value
  /// types and delegates. For object it is empty when std::any is in use.
  /// </summary>
  public static string GetPointerSuffix(string cppType, bool typeParametersArePointers)
  {
    string text = (cppType ?? "").Trim();
    if (text.Length == 0 || "*&]?".IndexOf(text[text.Length - 1]) > -1)
    {
      return "";
    }
    ExprUtil.SplitBaseType(text, out string name, out string typeArguments);
    if (name == "auto" || name == "var" || name == "void" || name == "dynamic" || ClassContext.Current.IsTypeParameter(name))
    {
      return "";
    }
    if (TypeResolver.GetBuiltInKind(name) == BuiltInType.Object)
    {
      return Options.Cpp.UseStdAny ? "" : "*";
    }
    bool isValue = IsStringType(name) || name.StartsWith("std::", StringComparison.Ordinal) || TypeMapper.IsCollection(name) || IsValueType(name, typeArguments.Length > 0);
    return isValue || TypeMapper.IsDelegateType(name, GenericArgs.Count(typeArguments)) ? "" : "*";
  }

  public static string FormatPointer(string pointerMark)
  {
    return " " + (pointerMark ?? "").Trim();
  }

  /// <summary>
  /// Checked in order: a '?' suffix, pointer or array text, a "System." prefix dropped, primitives,
  /// a symbol record (enum or struct), names seen in this file, the known list, std::chrono, and
  /// finally the current struct itself.
  /// </summary>
  public static bool IsValueType(string typeName, bool hasTypeArguments)
  {
    string text = (typeName ?? "").Trim();
    if (text.EndsWith("?", StringComparison.Ordinal))
    {
      return true;
    }
    ExprUtil.SplitBaseType(text, out string name, out string typeArguments);
    hasTypeArguments |= typeArguments.Length > 0;
    if (name.Length == 0 || name.EndsWith("*", StringComparison.Ordinal) || name.EndsWith("]", StringComparison.Ordinal))
    {
      return false;
    }
    if (name.StartsWith("System.", StringComparison.Ordinal))
    {
      name = name.Substring("System.".Length);
    }
    if (IsPrimitive(name))
    {
      return true;
    }
    // For generic names, FindTypeRecord tries one to four type parameters.
    TypeRecord record = FindTypeRecord(name, hasTypeArguments);
    if (record != null)
    {
      return record.IsEnum || record.Kind == TypeKind.DotNetStructType;
    }
    if (valueTypeNames.Contains(name) || valueTypeNames.Contains(Identifiers.LastSegment(name, -1)) || knownValueTypes.Contains(name) || name.StartsWith("std::chrono::", StringComparison.Ordinal))
    {
      return true;
    }
    return name == ClassContext.Current.GetClassName() && ClassContext.Current.CurrentKind == TypeKind.DotNetStructType;
  }

  public static void GetParameterPassing(string typeName, bool isString, bool isValueType, bool isRef, bool isOut, bool isInput, bool isParams, out bool passConst, out bool passByReference)
  {
    string name = (typeName ?? "").Trim();
    // Const reference for strings and for types that are not value types, type parameters or
    // primitives and carry no pointer suffix, such as std::vector<int>; everything else is passed
    // by value.
    passConst = !isValueType && (isString || (name.Length > 0 && !ClassContext.Current.IsTypeParameter(name) && !IsPrimitive(name) && GetPointerSuffix(name, false).Length == 0));
    passByReference = passConst;
  }

  /// <summary>
  /// Examples: "bool" gives "false", "int" gives "0", "Foo*" gives nullptr, "int?" gives
  /// std::nullopt, a struct Point gives "Point()", and a class needing a pointer gives nullptr.
  /// </summary>
  public static string GetDefaultValue(string typeName, string typeArguments, bool isPointer)
  {
    string text = (typeName ?? "").Trim();
    string arguments = (typeArguments ?? "").Trim();
    if (text.Length == 0 || text.EndsWith("*", StringComparison.Ordinal) || text.EndsWith("]", StringComparison.Ordinal))
    {
      return Keywords.Nullptr;
    }
    if (text.EndsWith("?", StringComparison.Ordinal))
    {
      return "std::nullopt";
    }
    // Type arguments are split from the name only when they weren't given separately.
    if (arguments.Length == 0)
    {
      ExprUtil.SplitBaseType(text, out text, out arguments);
    }
    string name = text.StartsWith("System.", StringComparison.Ordinal) ? text.Substring("System.".Length) : text;
    switch (name)
    {
      case "bool":
      case "Boolean":
        return "false";
      case "float":
      case "Single":
        return "0.0f";
      case "double":
      case "Double":
      case "long double":
        return "0.0";
      case "char":
      case "Char":
      case "wchar_t":
      case "char16_t":
      case "char32_t":
        return StringPrefix + "'\\0'";
    }
    if (IsStringType(name))
    {
      return StringPrefix + "\"\"";
    }
    if (IsPrimitive(name))
    {
      return "0";
    }
    if (TypeResolver.GetBuiltInKind(name) == BuiltInType.Object)
    {
      return Options.Cpp.UseStdAny ? "std::any()" : Keywords.Nullptr;
    }
    if (Regex.IsMatch(name, "^std::(shared_ptr|unique_ptr|weak_ptr|function)$"))
    {
      return Keywords.Nullptr;
    }
    string cppArguments = arguments;
    if (cppArguments.Length > 0)
    {
      TypeNameConverter.ConvertTypes(ref cppArguments);
    }
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    if (IsValueType(name, arguments.Length > 0) || GetPointerSuffix(cppName + cppArguments, false).Length == 0)
    {
      return cppName + cppArguments + "()";
    }
    return Keywords.Nullptr;
  }

  /// <summary>
  /// Emits a public shared_from_this that casts the base class's result to this class, but only
  /// when the scanned lines pass `this` as a value. For class Derived with base
  /// "std::shared_ptr&lt;Base&gt;*", the body is "return
  /// std::static_pointer_cast&lt;Derived&gt;(Base::shared_from_this());".
  /// </summary>
  public static void WriteSharedFromThisHelper(string indent, StringBuilder output, string className, string baseClass, List<string> lines, int index)
  {
    bool passesThis = false;
    int depth = 0;
    // Scans upward from index while closing braces outnumber opening ones, so when index holds a
    // block's closing brace the scan covers the block back to its opening line.
    for (int i = index; i >= 0 && (depth > 0 || i == index); i--)
    {
      depth -= BlockScanner.BraceBalance(lines[i]);
      passesThis |= ThisValueIndexes(lines[i]).Count > 0;
    }
    if (string.IsNullOrEmpty(className) || !passesThis)
    {
      return;
    }
    string baseName = (baseClass ?? "").Trim().TrimEnd('*', ' ');
    if (baseName.StartsWith("std::shared_ptr<", StringComparison.Ordinal) && baseName.EndsWith(">", StringComparison.Ordinal))
    {
      baseName = baseName.Substring("std::shared_ptr<".Length, baseName.Length - "std::shared_ptr<".Length - 1).Trim();
    }
    baseName = baseName.Replace(".", "::");
    string unit = Preprocessor.IndentUnit;
    string member = indent + unit;
    output.Append("\r\n\r\n" + indent + Keywords.Public + ":");
    output.Append("\r\n" + member + "std::shared_ptr<" + className + "> shared_from_this()");
    output.Append("\r\n" + member + "{");
    output.Append("\r\n" + member + unit + "return std::static_pointer_cast<" + className + ">(" + baseName + "::shared_from_this());");
    output.Append("\r\n" + member + "}");
  }

  private static string StringPrefix
  {
    get
    {
      StringKind kind = Options.Cpp.StringType;
      // u for UTF-16, U for UTF-32, and L for every other string kind.
      return kind == StringKind.StdU16String ? "u" : kind == StringKind.StdU32String ? "U" : "L";
    }
  }

  private static bool IsNameStart(char c)
  {
    // '~' lets destructor names count as names.
    return char.IsLetter(c) || c == '_' || c == '~';
  }

  private static bool IsStringType(string name)
  {
    return TypeResolver.GetBuiltInKind(name) == BuiltInType.String || name == "wstring";
  }

  private static bool IsPrimitive(string name)
  {
    string text = Regex.Replace((name ?? "").Trim(), "^std::", "");
    return primitiveTypes.Contains(text) || text.StartsWith("DorbevoCoreTemp", StringComparison.Ordinal);
  }

  private static TypeRecord FindTypeRecord(string name, bool hasTypeArguments)
  {
    string dotted = name.Replace("::", ".");
    // Generic names try one to four type parameters and take the first record found; other names
    // look up zero.
    return hasTypeArguments ? Enumerable.Range(1, 4).Select(count => SymbolTable.Current.FindType(dotted, count)).FirstOrDefault(record => record != null) : SymbolTable.Current.FindType(dotted, 0);
  }

  /// <summary>
  /// An explicit pointer suffix wins; otherwise one is computed, and std::shared_ptr replaces it
  /// when the options choose that.
  /// </summary>
  private static string ElementType(string typeName, string typeArguments, string pointerSuffix)
  {
    string name = (typeName ?? "").Trim();
    string cppName = TypeMapper.ToCpp(name).Replace(".", "::");
    string suffix = (pointerSuffix ?? "").Trim();
    if (suffix.Length == 0)
    {
      suffix = GetPointerSuffix(cppName + typeArguments, false);
    }
    if (Options.Cpp.UseSharedPtrFor(suffix))
    {
      return "std::shared_ptr<" + cppName + typeArguments + ">";
    }
    return cppName + typeArguments + suffix;
  }

  /// <summary>
  /// Extends past consecutive bracket groups, so in "new int[2][3]" it moves from the first ']' to
  /// the last.
  /// </summary>
  private static int RankEnd(string line, int squareIndex, int squareEnd)
  {
    int end = squareEnd;
    while (end > -1 && end + 1 < line.Length && StringUtil.CharAfter(line, end + 1) == '[')
    {
      int close = Brackets.FindClose(line, line.IndexOf('[', end + 1));
      if (close == -1)
      {
        break;
      }
      end = close;
    }
    return end;
  }

  /// <summary>
  /// Every comma-separated entry of every bracket group, so "[2][3,4]" gives "2", "3", "4"; an
  /// unclosed group ends the scan.
  /// </summary>
  private static List<string> DimensionSizes(string rank)
  {
    var sizes = new List<string>();
    string text = rank ?? "";
    int open = text.IndexOf('[');
    while (open > -1)
    {
      int close = Brackets.FindClose(text, open);
      if (close == -1)
      {
        break;
      }
      foreach (string size in StringUtil.SplitTopLevel(Brackets.Inner(text, open, close), ',', false))
      {
        sizes.Add(size.Trim());
      }
      open = text.IndexOf('[', close + 1);
    }
    return sizes;
  }

  /// <summary>
  /// Compound forms are tried first so "protected internal" isn't read as "protected", and a
  /// following identifier character keeps "publicity" from matching.
  /// </summary>
  private static string ReadAccess(string text, out int length)
  {
    length = 0;
    string[] forms = { "protected internal", "internal protected", "private protected", "public", "private", "protected", "internal" };
    foreach (string form in forms)
    {
      if (StringUtil.StartsWithToken(text, 0, form, false, true) && (text.Length == form.Length || !StringUtil.IsIdentifierChar(text[form.Length])))
      {
        length = form.Length;
        return form == "public" || form == "internal" ? Keywords.Public : form == "private" ? Keywords.Private : Keywords.Protected;
      }
    }
    return "";
  }

  /// <summary>
  /// If the last non-blank line of output is already a bare label, it is removed first, together
  /// with its CRLF or LF, so labels don't pile up.
  /// </summary>
  private static void AppendSection(StringBuilder output, string memberIndent, string access)
  {
    string text = output.ToString().TrimEnd();
    int lineStart = text.LastIndexOf('\n') + 1;
    if (Regex.IsMatch(text.Substring(lineStart).Trim(), "^(public|private|protected):$"))
    {
      output.Length = Math.Max(0, lineStart - (lineStart > 1 && text[lineStart - 2] == '\r' ? 2 : 1));
    }
    output.Append("\r\n" + SectionIndent(memberIndent) + access + ":");
  }

  private static string SectionIndent(string memberIndent)
  {
    string unit = Preprocessor.IndentUnit;
    // One indent unit shallower than the member, or one character when the member indent doesn't
    // end in a unit; with 4-space units, 8 spaces give 4.
    int cut = unit.Length > 0 && memberIndent.EndsWith(unit, StringComparison.Ordinal) ? unit.Length : Math.Min(1, memberIndent.Length);
    return memberIndent.Substring(0, memberIndent.Length - cut);
  }

  private static void RecordDeclaredType(string declaration, bool isTypeDeclaration, bool isTypeHeader)
  {
    // Records struct, enum, enum class and enum struct names; classes are not recorded.
    Match match = Regex.Match(declaration, @"^(struct|enum( class| struct)?) +(\w+)");
    if ((isTypeDeclaration || isTypeHeader) && match.Success)
    {
      valueTypeNames.Add(match.Groups[3].Value);
    }
  }

  // The first top-level plain "=" (not part of a comparison or a compound assignment).
  private static int TopLevelAssignment(string text)
  {
    int start = SymbolTable.TopLevelAssignment(text, out string op);
    return op == "=" ? start : -1;
  }

  private static int FieldInitializerIndex(string declaration)
  {
    int equalsIndex = TopLevelAssignment(declaration);
    int parenIndex = StringUtil.IndexOfCode(declaration, '(', 0);
    // An '=' before any '(' counts, so "void F(int a = 1)" gives -1 and is not taken for a field.
    return equalsIndex > -1 && (parenIndex == -1 || equalsIndex < parenIndex) ? equalsIndex : -1;
  }

  /// <summary>
  /// Where the declared name starts; -1 when no name is found, and 0 when nothing precedes it.
  /// </summary>
  private static int DeclaratorStart(string declarator)
  {
    int equalsIndex = TopLevelAssignment(declarator);
    string left = (equalsIndex > -1 ? declarator.Substring(0, equalsIndex) : declarator).TrimEnd();
    int start = left.Length - Identifiers.LastIdentifier(left, -1).Length;
    return start == left.Length ? -1 : start;
  }

  private static bool ReadsMembers(string value, HashSet<string> fieldNames, HashSet<string> parameterNames)
  {
    bool[] mask = StringUtil.CodeMask(value);
    // Identifiers preceded by a word character or a '.' are skipped, so "other.count" doesn't
    // count as reading count; the mask ignores strings and comments.
    foreach (Match word in Regex.Matches(value, @"(?<![\w.])[\p{L}_]\w*"))
    {
      if (mask[word.Index] && (word.Value == Keywords.This || word.Value == Keywords.Base || (fieldNames.Contains(word.Value) && !parameterNames.Contains(word.Value))))
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Positions where `this` is a value: not after '*', which excludes *this, and followed by ')',
  /// ';', ',', ':', '}' or the end of the line. "this-&gt;x" is not matched.
  /// </summary>
  private static List<int> ThisValueIndexes(string line)
  {
    var found = new List<int>();
    int index = -1;
    while (line != null && line.Contains(Keywords.This) && (index = StringUtil.IndexOfWord(line, Keywords.This, index + 1, true)) > -1)
    {
      if (StringUtil.CharBefore(line, index - 1) != '*' && ");,:}\0".IndexOf(StringUtil.CharAfter(line, index + Keywords.This.Length)) > -1)
      {
        found.Add(index);
      }
    }
    return found;
  }

  private static void ReplaceThisValues(ref string line)
  {
    // A struct passes *this; a class passes shared_from_this(). Replacing from last to first keeps
    // earlier positions valid.
    string replacement = ClassContext.Current.CurrentKind == TypeKind.DotNetStructType ? "*" + Keywords.This : "shared_from_this()";
    List<int> indexes = ThisValueIndexes(line);
    for (int i = indexes.Count - 1; i >= 0; i--)
    {
      line = TextUtil.ReplaceAt(line, indexes[i], Keywords.This.Length, replacement);
    }
  }

  /// <summary>
  /// Numeric and character or string literals give false. A simple name uses its variable record's
  /// IsPointer; a compound name uses TypeResolver and accepts smart pointers or types with a
  /// pointer suffix.
  /// </summary>
  private static bool IsHeldThroughPointer(string expression)
  {
    char last = expression[expression.Length - 1];
    string dotted = expression.Replace("->", ".").Replace("::", ".");
    if (dotted.StartsWith(Keywords.This + ".", StringComparison.Ordinal))
    {
      dotted = dotted.Substring(Keywords.This.Length + 1);
    }
    if (char.IsDigit(expression[0]) || last == '"' || last == '\'')
    {
      return false;
    }
    if (Identifiers.IsSimpleName(dotted) && dotted.IndexOf('.') == -1)
    {
      VariableRecord variable = SymbolTable.Current.FindVariable(dotted);
      return variable?.TypeInfo != null && variable.TypeInfo.IsPointer;
    }
    return TypeResolver.TryGetType(dotted, out string typeName, out string typeArguments, out string arraySuffix, false, true) && arraySuffix.Length == 0 && (typeName.StartsWith("std::shared_ptr", StringComparison.Ordinal) || typeName.StartsWith("std::unique_ptr", StringComparison.Ordinal) || (!ClassContext.Current.IsTypeParameter(typeName) && GetPointerSuffix(TypeMapper.ToCpp(typeName) + typeArguments, false).Length > 0));
  }

  /// <summary>
  /// On an object-typed variable, static_cast&lt;T&gt;(x) becomes std::any_cast&lt;T&gt;(x), and
  /// std::static_pointer_cast&lt;T&gt;(x) becomes std::any_cast&lt;std::shared_ptr&lt;T&gt;&gt;(x);
  /// other casts are kept.
  /// </summary>
  private static void ConvertAnyCasts(ref string line)
  {
    line = Regex.Replace(line, @"(?<![\w:])(static_cast|std::static_pointer_cast)<([^()]+?)>\(\s*([\w.@]+)\s*\)", match =>
    {
      string operand = match.Groups[3].Value;
      if (!Identifiers.IsSimpleName(operand) || TypeResolver.GetBuiltInKind(SymbolTable.Current.GetVariableType(operand)) != BuiltInType.Object)
      {
        return match.Value;
      }
      string target = match.Groups[2].Value.Trim();
      return "std::any_cast<" + (match.Groups[1].Value == "static_cast" ? target : "std::shared_ptr<" + target + ">") + ">(" + operand + ")";
    });
  }

  /// <summary>
  /// True after an extern keyword, or for the first argument of a standard exception constructor or
  /// a std:: name ending in "_error" or "exception".
  /// </summary>
  private static bool IsNarrowArgument(string line, int quoteIndex)
  {
    string before = line.Substring(0, quoteIndex).TrimEnd();
    if (before.EndsWith(Keywords.Extern, StringComparison.Ordinal))
    {
      return true;
    }
    string called = before.EndsWith("(", StringComparison.Ordinal) ? Identifiers.LastIdentifier(before.Substring(0, before.Length - 1), -1) : "";
    return called.Length > 0 && (ExceptionMapper.IsStdException(called) || (called.StartsWith("std::", StringComparison.Ordinal) && (called.EndsWith("_error", StringComparison.Ordinal) || called.EndsWith("exception", StringComparison.Ordinal))));
  }

  /// <summary>
  /// Scans right to left and rewrites "Foo* p" as "std::shared_ptr&lt;Foo&gt; p" when Foo is a
  /// known type that needs a pointer. It skips "**", "*=", a type after new or a cast, and a name
  /// that is a variable, as in multiplication.
  /// </summary>
  private static void ConvertClassPointers(ref string line)
  {
    bool[] mask = StringUtil.CodeMask(line);
    for (int star = line.Length - 1; star > 0; star--)
    {
      if (line[star] != '*' || !mask[star] || line[star - 1] == '*' || (star + 1 < line.Length && (line[star + 1] == '*' || line[star + 1] == '=')))
      {
        continue;
      }
      char next = StringUtil.CharAfter(line, star + 1);
      if (!IsNameStart(next) && ">,)&\0".IndexOf(next) == -1)
      {
        continue;
      }
      int typeEnd = line.Substring(0, star).TrimEnd(' ').Length;
      int typeStart = typeEnd;
      if (typeStart > 0 && line[typeStart - 1] == '>')
      {
        // A generic type is taken back to its matching '<', so arguments are included.
        typeStart = Brackets.FindOpenAngle(line, typeStart - 1);
        if (typeStart <= 0)
        {
          continue;
        }
      }
      while (typeStart > 0 && (StringUtil.IsIdentifierChar(line[typeStart - 1]) || line[typeStart - 1] == ':'))
      {
        typeStart--;
      }
      if (typeStart == typeEnd || !IsNameStart(line[typeStart]))
      {
        continue;
      }
      string type = line.Substring(typeStart, typeEnd - typeStart);
      ExprUtil.SplitBaseType(type, out string name, out _);
      string before = line.Substring(0, typeStart).TrimEnd();
      if (before.EndsWith(Keywords.New, StringComparison.Ordinal) || before.EndsWith("_cast<", StringComparison.Ordinal) || SymbolTable.Current.FindVariable(name) != null || !ClassContext.Current.IsKnownType(name) || GetPointerSuffix(name, false) != "*")
      {
        continue;
      }
      string rest = line.Substring(star + 1);
      line = line.Substring(0, typeStart) + "std::shared_ptr<" + type.Replace(".", "::") + ">" + (IsNameStart(next) ? " " + rest.TrimStart(' ') : rest);
      mask = StringUtil.CodeMask(line);
      // Resumes left of the rewritten type, since the line has changed length.
      star = typeStart;
    }
  }

  /// <summary>
  /// "Foo* a, b;" becomes "Foo *a, *b;" so each declarator stays a pointer; tuples, a '*' after the
  /// '=' and single declarators are left alone.
  /// </summary>
  private static void SplitPointerDeclarators(ref string line)
  {
    string text = line.Trim();
    if (!TextUtil.EndsWithChar(text, ';') || !ExprUtil.IsLocalDeclaration(text, out bool isTuple) || isTuple)
    {
      return;
    }
    int star = StringUtil.IndexOfCode(text, '*', 0);
    int equalsIndex = TopLevelAssignment(text);
    if (star == -1 || (equalsIndex > -1 && star > equalsIndex))
    {
      return;
    }
    string[] declarators = StringUtil.SplitTopLevel(text.Substring(star + 1, text.Length - star - 2), ',', false);
    if (declarators.Length < 2)
    {
      return;
    }
    line = StringUtil.GetIndent(line) + text.Substring(0, star).TrimEnd() + FormatPointer("*") + string.Join(", ", declarators.Select((declarator, i) => (i == 0 || declarator.Trim().StartsWith("*", StringComparison.Ordinal) ? "" : "*") + declarator.Trim())) + ";";
  }

  /// <summary>
  /// Pulls a multi-line brace initializer into this line, looking at most 500 lines ahead, then
  /// keeps adding following lines that start with ')', ';', ',' or '.' until the text ends in ';'.
  /// Absorbed lines become "ignore". A preprocessor line or braces that never balance leave
  /// everything unchanged.
  /// </summary>
  private static void JoinInitializerLines(ref string line, List<string> lines, int index)
  {
    string code = line.TrimEnd();
    bool braceOnNextLine = OpenInitializerBrace(code) == -1;
    int next = BlockScanner.NextCodeLine(lines, index + 1);
    // When the brace is on the next line, this line must not end in ';', '{' or '}', the next code
    // line must start with '{', and appending " {" must look like an initializer.
    if (braceOnNextLine && (code.Length == 0 || ";{}".IndexOf(code[code.Length - 1]) > -1 || next == -1 || !lines[next].Trim().StartsWith("{") || OpenInitializerBrace(code + " {") == -1))
    {
      return;
    }
    int balance = braceOnNextLine ? 0 : BlockScanner.BraceBalance(code);
    var pieces = new List<string>();
    int last = -1;
    for (int i = index + 1; i < lines.Count && i < index + 500; i++)
    {
      string piece = lines[i];
      if (piece == "ignore")
      {
        continue;
      }
      if (piece.Trim().StartsWith("#"))
      {
        return;
      }
      Comments.ExtractTrailingComment(ref piece, out _);
      piece = piece.Trim();
      if (piece.Length == 0 || piece.StartsWith("//"))
      {
        continue;
      }
      pieces.Add(piece);
      balance += BlockScanner.BraceBalance(piece);
      if (balance <= 0)
      {
        last = i;
        break;
      }
    }
    if (last == -1)
    {
      return;
    }
    string joined = code + " " + string.Join(" ", pieces);
    int tail = BlockScanner.NextCodeLine(lines, last + 1);
    while (!TextUtil.EndsWithChar(joined, ';') && tail > -1 && ");,.".IndexOf(lines[tail].Trim()[0]) > -1)
    {
      string piece = lines[tail];
      Comments.ExtractTrailingComment(ref piece, out _);
      joined += piece.Trim();
      last = tail;
      tail = BlockScanner.NextCodeLine(lines, last + 1);
    }
    for (int i = index + 1; i <= last; i++)
    {
      if (lines[i].Trim().Length > 0)
      {
        lines[i] = "ignore";
      }
    }
    line = joined;
  }

  /// <summary>
  /// The first unclosed top-level '{' if it opens an initializer: after a plain '=', after return,
  /// or after a new expression. Otherwise -1, for example for a lambda body after "=&gt;" or a
  /// block.
  /// </summary>
  private static int OpenInitializerBrace(string code)
  {
    bool[] mask = StringUtil.CodeMask(code);
    int depth = 0;
    int brace = -1;
    for (int i = 0; i < code.Length; i++)
    {
      if (mask[i] && code[i] == '{' && depth++ == 0)
      {
        brace = i;
      }
      else if (mask[i] && code[i] == '}' && depth > 0)
      {
        depth--;
      }
    }
    if (depth == 0)
    {
      return -1;
    }
    string before = code.Substring(0, brace).TrimEnd();
    if (before.Length == 0 || before.EndsWith("=>", StringComparison.Ordinal))
    {
      return -1;
    }
    if (before.EndsWith("=", StringComparison.Ordinal))
    {
      char previous = before.Length > 1 ? before[before.Length - 2] : ' ';
      // Excludes "==", "!=", "<=" and ">=".
      return "=!<>".IndexOf(previous) == -1 ? brace : -1;
    }
    if (before == Keywords.Return || before.EndsWith(" " + Keywords.Return, StringComparison.Ordinal))
    {
      return brace;
    }
    int newIndex = StringUtil.LastIndexOfWord(before, Keywords.New, before.Length - 1, true);
    return newIndex > -1 && IsCreationTail(before.Substring(newIndex + Keywords.New.Length)) ? brace : -1;
  }

  /// <summary>
  /// True when the text after new holds only type-name characters and balanced parentheses: "
  /// List&lt;int&gt;()" passes, " Foo() + x" fails.
  /// </summary>
  private static bool IsCreationTail(string text)
  {
    bool[] mask = StringUtil.CodeMask(text);
    int depth = 0;
    for (int i = 0; i < text.Length && depth >= 0; i++)
    {
      char c = text[i];
      depth += mask[i] && c == '(' ? 1 : mask[i] && c == ')' ? -1 : 0;
      if (mask[i] && depth == 0 && c != ')' && !StringUtil.IsIdentifierChar(c) && !char.IsWhiteSpace(c) && ".:<>,[]?".IndexOf(c) == -1)
      {
        return false;
      }
    }
    return depth == 0;
  }

  /// <summary>
  /// "{ [1] = a, [2] = b }" becomes "{ {1, a}, {2, b} }"; every item must have that form or the
  /// braces are left unchanged. The scan continues inside, so nested braces are checked too.
  /// </summary>
  private static void ConvertIndexInitializers(ref string line)
  {
    int brace = -1;
    while ((brace = StringUtil.IndexOfCode(line, '{', brace + 1)) > -1)
    {
      int close = Brackets.FindClose(line, brace);
      if (close == -1)
      {
        return;
      }
      var pairs = new List<string>();
      foreach (string item in StringUtil.SplitTopLevel(Brackets.Inner(line, brace, close), ',', true))
      {
        Match match = Regex.Match(item.Trim(), @"^\[(.*)\]\s*=(?!=)(.*)$");
        if (!match.Success)
        {
          pairs.Clear();
          break;
        }
        pairs.Add("{" + match.Groups[1].Value.Trim() + ", " + match.Groups[2].Value.Trim() + "}");
      }
      if (pairs.Count > 0)
      {
        line = line.Substring(0, brace + 1) + " " + string.Join(", ", pairs) + " " + line.Substring(close);
      }
    }
  }

  /// <summary>
  /// "x = [1, 2]" and "return [1, 2]" become brace lists; brackets in other positions, such as
  /// indexing, and ranges containing ".." are kept.
  /// </summary>
  private static void ConvertCollectionExpressions(ref string line)
  {
    int square = -1;
    while ((square = StringUtil.IndexOfCode(line, '[', square + 1)) > -1)
    {
      string before = line.Substring(0, square).TrimEnd();
      bool afterAssignment = before.EndsWith("=", StringComparison.Ordinal) && "=!<>".IndexOf(before.Length > 1 ? before[before.Length - 2] : ' ') == -1;
      bool afterReturn = before == Keywords.Return || before.EndsWith(" " + Keywords.Return, StringComparison.Ordinal);
      if (!afterAssignment && !afterReturn)
      {
        continue;
      }
      int close = Brackets.FindClose(line, square);
      if (close == -1 || Brackets.Inner(line, square, close).Contains(".."))
      {
        continue;
      }
      line = line.Substring(0, square) + "{" + line.Substring(square + 1, close - square - 1) + "}" + line.Substring(close + 1);
    }
  }
}
