/*
 * ConvertToField turns a property whose accessors sit in braces into a field declaration. It keeps
 * any "= value" initializer and adds the private keyword when no access modifier is given.
 * Virtual, abstract, override and dotted names are left alone. ConvertFieldInitializers rewrites
 * object initializers in declaration lines, such as "new T(args) { A = 1, B = 2 }", into an
 * immediately invoked lambda. The lambda creates a temporary, assigns each member and returns it.
 */
using System.Collections.Generic;

internal static class PropertyConverter
{
  public static void ConvertToField(ref string line, ref LineKind kind, string typeName)
  {
    // For example, "public int X { get; set; } = 5;" becomes "public int X = 5;" after the indent,
    // and kind becomes FieldDeclaration. The accessor bodies are discarded.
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
    // Any text after the braces other than "= ..." is dropped.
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
  }

  public static void ConvertFieldInitializers(ref string line, List<string> lines, int index, ref int insertIndex, bool isDeclaration)
  {
    if (!isDeclaration)
    {
      return;
    }
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, Keywords.New, newIndex + 1, true)) > -1)
    {
      int typeStart = ExprUtil.SkipSpaces(line, newIndex + Keywords.New.Length);
      int typeEnd = DeclarationConverter.ScanType(line, typeStart);
      // With no type after the keyword, this occurrence is skipped.
      if (typeEnd <= typeStart)
      {
        continue;
      }
      int position = ExprUtil.SkipSpaces(line, typeEnd);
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
      position = ExprUtil.SkipSpaces(line, position);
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
        // Every item must be "Name = value" with a simple name and not "==". Otherwise the whole
        // initializer, such as a collection initializer, is left unchanged.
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
      // For example, "new Foo { A = 1 }" with temp number 1 becomes "[&] { auto initializedObject1
      // = new Foo(); initializedObject1.A = 1; return initializedObject1; }()". "()" is added to
      // the creation when it lacks arguments.
      string lambda = "[&] { " + body + Keywords.Return + " " + temp + "; }()";
      line = line.Substring(0, newIndex) + lambda + line.Substring(braceEnd + 1);
      // The search resumes past the inserted lambda, so the creation inside it is not processed
      // again.
      newIndex += lambda.Length - 1;
    }
  }
}
