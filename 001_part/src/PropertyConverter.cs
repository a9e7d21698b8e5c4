using System.Collections.Generic;

/// <summary>
/// Property conversions outside the header converter: auto properties turned into plain fields,
/// and object initializers ("new T { A = 1 }") left in declarations, which become an immediately
/// invoked lambda that creates the object and sets its members.
/// </summary>
internal static class PropertyConverter
{
  private static readonly HashSet<string> fieldProperties = new HashSet<string>();

  /// <summary>
  /// "public string Name { get; set; } = x;" becomes the field "public string Name = x;" and kind
  /// becomes FieldDeclaration. Virtual, abstract, override and explicit interface properties stay
  /// properties, since a field cannot take their part. The converted property is recorded under
  /// its type's name (IsFieldProperty).
  /// </summary>
  public static void ConvertToField(ref string line, ref LineKind kind, string typeName)
  {
    string text = line.Trim();
    int braceIndex = StringUtil.IndexOfCode(text, '{', 0);
    if (braceIndex == -1)
    {
      return;
    }
    int braceEnd = Brackets.FindClose(text, braceIndex);
    if (braceEnd == -1)
    {
      return;
    }
    string header = text.Substring(0, braceIndex).TrimEnd();
    List<string> modifiers = LineClassifier.GetModifiers(header, out _);
    if (modifiers.Contains("virtual") || modifiers.Contains("abstract") || modifiers.Contains("override"))
    {
      return;
    }
    string name = Identifiers.LastIdentifier(header, -1);
    if (name.IndexOf('.') > -1)
    {
      return;
    }
    string initializer = text.Substring(braceEnd + 1).Trim().TrimEnd(';').Trim();
    if (initializer.StartsWith("="))
    {
      initializer = " " + initializer;
    }
    else
    {
      initializer = "";
    }
    if (!LineClassifier.HasAccessModifier(header))
    {
      header = Keywords.Private + " " + header;
    }
    line = StringUtil.GetIndent(line) + header + initializer + ";";
    kind = LineKind.FieldDeclaration;
    fieldProperties.Add(typeName + "." + name);
  }

  /// <summary>
  /// True when the auto property typeName.name was converted to a field.
  /// </summary>
  public static bool IsFieldProperty(string typeName, string name)
  {
    return fieldProperties.Contains(typeName + "." + name);
  }

  /// <summary>
  /// An object initializer that is still in a declaration, "x = new T(a) { A = 1, B = 2 }", becomes
  /// "x = [&amp;] { auto o = new T(a); o.A = 1; o.B = 2; return o; }()", which later steps give
  /// their C++ creation and member access. Collection initializers are left alone.
  /// </summary>
  public static void ConvertFieldInitializers(ref string line, List<string> lines, int index, ref int insertIndex, bool isDeclaration)
  {
    if (!isDeclaration)
    {
      return;
    }
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, Keywords.New, newIndex + 1, true)) > -1)
    {
      int typeStart = newIndex + Keywords.New.Length;
      while (typeStart < line.Length && line[typeStart] == ' ')
      {
        typeStart++;
      }
      int typeEnd = DeclarationConverter.ScanType(line, typeStart);
      if (typeEnd <= typeStart)
      {
        continue;
      }
      int position = typeEnd;
      while (position < line.Length && line[position] == ' ')
      {
        position++;
      }
      if (position < line.Length && line[position] == '(')
      {
        int argumentsEnd = Brackets.FindClose(line, position);
        if (argumentsEnd == -1)
        {
          return;
        }
        position = argumentsEnd + 1;
      }
      int creationEnd = position;
      while (position < line.Length && line[position] == ' ')
      {
        position++;
      }
      if (position >= line.Length || line[position] != '{')
      {
        continue;
      }
      int braceEnd = Brackets.FindClose(line, position);
      if (braceEnd == -1)
      {
        return;
      }
      string[] items = StringUtil.SplitTopLevel(line.Substring(position + 1, braceEnd - position - 1), ',', true);
      var assignments = new List<string>();
      foreach (string item in items)
      {
        string trimmed = item.Trim();
        int equalsIndex = StringUtil.IndexOfCode(trimmed, '=', 0);
        if (equalsIndex <= 0 || equalsIndex + 1 < trimmed.Length && trimmed[equalsIndex + 1] == '=' || !Identifiers.IsSimpleName(trimmed.Substring(0, equalsIndex).Trim()))
        {
          assignments = null;
          break;
        }
        assignments.Add(trimmed.Substring(0, equalsIndex).Trim() + " = " + trimmed.Substring(equalsIndex + 1).Trim());
      }
      if (assignments == null || assignments.Count == 0)
      {
        continue;
      }
      string creation = line.Substring(newIndex, creationEnd - newIndex).TrimEnd();
      if (!creation.EndsWith(")"))
      {
        creation += "()";
      }
      string temp = "initializedObject" + ClassContext.Current.NextTempNumber();
      string body = "auto " + temp + " = " + creation + "; ";
      foreach (string assignment in assignments)
      {
        body += temp + "." + assignment + "; ";
      }
      string lambda = "[&] { " + body + Keywords.Return + " " + temp + "; }()";
      line = line.Substring(0, newIndex) + lambda + line.Substring(braceEnd + 1);
      newIndex += lambda.Length - 1;
    }
  }
}
