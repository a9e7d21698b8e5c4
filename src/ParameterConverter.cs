/*
 * Rewrites C# parameter and argument syntax as C++. Convert edits one line in place: it turns a
 * local ref declaration into a C++ reference declaration, then strips ref, out and in from the
 * arguments in every parenthesised group. ConvertList converts a whole parameter list and records
 * each name and C# type in the caller's lists. It picks a reference, a const reference, a pointer
 * or CppHelper's passing style by modifier and type. ConvertDefaultValue turns each default value
 * into C++.
 */
using System.Collections.Generic;

internal static class ParameterConverter
{
  public static void Convert(ref string line, bool isDeclaration)
  {
    // Only for declarations. For example, "ref readonly int x = ref a[0];" becomes "const int" +
    // FormatPointer("&") + "x = a[0];" after the indent. Without an '=', the line is left as it
    // was.
    if (isDeclaration && StringUtil.StartsWithToken(line, 0, "ref ", true, true))
    {
      string indent = StringUtil.GetIndent(line);
      string text = line.Trim().Substring("ref ".Length).TrimStart();
      if (TextUtil.StartsWithCode(text, "readonly "))
      {
        text = "const " + text.Substring("readonly ".Length).TrimStart();
      }
      int equalsIndex = StringUtil.IndexOfCode(text, '=', 0);
      if (equalsIndex > -1)
      {
        string target = text.Substring(0, equalsIndex).TrimEnd();
        string name = Identifiers.LastIdentifier(target, -1);
        string value = text.Substring(equalsIndex + 1).TrimStart();
        if (TextUtil.StartsWithCode(value, "ref "))
        {
          value = value.Substring("ref ".Length).TrimStart();
        }
        line = indent + target.Substring(0, target.Length - name.Length).TrimEnd() + CppHelper.FormatPointer("&") + name + " = " + value;
      }
    }
    int openParen = -1;
    // Every '(' in code is visited, nested ones included, because the search resumes just past the
    // previous '('. An unbalanced group ends all processing of the line.
    while ((openParen = StringUtil.IndexOfCode(line, '(', openParen + 1)) > -1)
    {
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        return;
      }
      string arguments = line.Substring(openParen + 1, closeParen - openParen - 1);
      bool changed = false;
      string[] parts = StringUtil.SplitTopLevel(arguments, ',', false);
      for (int i = 0; i < parts.Length; i++)
      {
        string argument = parts[i].Trim();
        string modifier = "";
        // The three candidates begin differently, so at most one of them matches.
        foreach (string candidate in new[] { "ref ", "out ", "in " })
        {
          if (TextUtil.StartsWithCode(argument, candidate))
          {
            modifier = candidate.Trim();
          }
        }
        if (modifier.Length == 0)
        {
          continue;
        }
        string operand = argument.Substring(modifier.Length).Trim();
        string[] words = operand.Split(' ');
        // A bare operand such as "ref x" or "out y" loses its modifier. "ref int x" becomes a
        // reference declaration, while "out var y" and longer forms stay unchanged.
        if (words.Length == 1)
        {
          parts[i] = operand;
          changed = true;
        }
        else if (modifier == "ref" && words.Length == 2)
        {
          parts[i] = DeclarationConverter.ConvertType(words[0], out _) + CppHelper.FormatPointer("&") + words[1];
          changed = true;
        }
      }
      if (changed)
      {
        // The parts are rejoined with ", ", so the original spacing between arguments is
        // normalised.
        line = line.Substring(0, openParen + 1) + string.Join(", ", parts).Trim() + line.Substring(closeParen);
      }
    }
  }

  internal static string ConvertList(string parameters, List<string> names, List<string> csTypes)
  {
    // An empty or blank list adds nothing to names or csTypes.
    if (parameters.Trim().Length == 0)
    {
      return "";
    }
    var result = new List<string>();
    foreach (string part in StringUtil.SplitTopLevel(parameters, ',', false))
    {
      string parameter = part.Trim();
      // Leading attributes such as "[CallerMemberName]" are dropped. An unbalanced '[' stops the
      // stripping and leaves the text as it is.
      while (parameter.StartsWith("["))
      {
        int close = Brackets.FindClose(parameter, 0);
        if (close == -1)
        {
          break;
        }
        parameter = parameter.Substring(close + 1).TrimStart();
      }
      string defaultValue = "";
      int equalsIndex = StringUtil.IndexOfCode(parameter, '=', 0);
      if (equalsIndex > -1)
      {
        defaultValue = parameter.Substring(equalsIndex + 1).Trim();
        parameter = parameter.Substring(0, equalsIndex).TrimEnd();
      }
      string modifier = "";
      // Candidates are tried in order and each match strips its text, with the last match giving
      // the modifier. "ref readonly " must come before "ref ": otherwise "ref readonly int x"
      // would leave "readonly int x" with modifier "ref".
      foreach (string candidate in new[] { "this ", "params ", "ref readonly ", "ref ", "out ", "in ", "scoped " })
      {
        if (TextUtil.StartsWithCode(parameter, candidate))
        {
          modifier = candidate.Trim();
          parameter = parameter.Substring(candidate.Length).TrimStart();
        }
      }
      int typeEnd = DeclarationConverter.ScanType(parameter, 0);
      string typeText = parameter.Substring(0, typeEnd).Trim();
      string name = parameter.Substring(typeEnd).Trim();
      // These lists get one entry per parameter in list order, holding the C# type text before
      // conversion, so the caller can index names and types in parallel.
      names.Add(name);
      csTypes.Add(typeText);
      string cppType = DeclarationConverter.ConvertType(typeText, out string pointer);
      string converted;
      if (modifier == "ref" || modifier == "out")
      {
        // The reference is added to any pointer suffix from ConvertType: a suffix "*" gives "*&",
        // none gives "&".
        converted = cppType + CppHelper.FormatPointer(pointer.Length > 0 ? pointer + "&" : "&") + name;
      }
      else if (modifier == "in" || modifier == "ref readonly")
      {
        converted = "const " + cppType + CppHelper.FormatPointer(pointer.Length > 0 ? pointer + "&" : "&") + name;
      }
      else if (pointer.Length > 0)
      {
        converted = cppType + CppHelper.FormatPointer(pointer) + name;
      }
      else
      {
        // A nullable '?' is trimmed first. Strings and arrays are never treated as value types, so
        // CppHelper decides const and by-reference passing for the remaining types.
        ExprUtil.SplitType(typeText.TrimEnd('?'), out string typeName, out string typeArguments, out string arraySuffix);
        bool isString = typeName == "string" || typeName == "String" || typeName == "System.String";
        bool isValueType = !isString && arraySuffix.Length == 0 && CppHelper.IsValueType(typeName, typeArguments.Length > 0);
        CppHelper.GetParameterPassing(typeName, isString, isValueType, false, false, true, false, out bool passConst, out bool passByReference);
        converted = (passConst ? "const " : "") + cppType + CppHelper.FormatPointer(passByReference ? "&" : "") + name;
      }
      converted = converted.TrimEnd();
      if (defaultValue.Length > 0)
      {
        // The default is converted against the C# type text, which a bare "default" needs in order
        // to become default(T).
        converted += " = " + ConvertDefaultValue(defaultValue, typeText);
      }
      result.Add(converted);
    }
    return string.Join(", ", result);
  }

  private static string ConvertDefaultValue(string value, string typeText)
  {
    if (value == Keywords.Default)
    {
      // For example, a bare "default" on an int parameter becomes "default(int)" and is then
      // handled by the default(...) branch below.
      value = Keywords.Default + "(" + typeText + ")";
    }
    if (value == "null")
    {
      return Keywords.Nullptr;
    }
    if (value.StartsWith("\""))
    {
      // A regular literal keeps its escapes and only gains the L prefix, so "\"a\\n\"" becomes
      // L"a\n".
      return "L" + value;
    }
    if (value.StartsWith("@\"") && value.Length > 2)
    {
      // In a verbatim literal, backslashes are doubled and doubled quotes become escaped quotes.
      // For example, @"C:\x" gives inner C:\x and returns L"C:\\x".
      string inner = value.Substring(2, value.Length - 3);
      return "L\"" + inner.Replace("\\", "\\\\").Replace("\"\"", "\\\"") + "\"";
    }
    if (TextUtil.StartsWithCode(value, Keywords.Default + "(") && value.EndsWith(")"))
    {
      // The type is the text between the first '(' and the final ')'.
      string defaultType = value.Substring(value.IndexOf('(') + 1, value.Length - value.IndexOf('(') - 2).Trim();
      ExprUtil.SplitType(defaultType, out string typeName, out string typeArguments, out _);
      return CppHelper.GetDefaultValue(typeName, typeArguments, false);
    }
    // An enum member or constant such as "Color.Red" is qualified with "::".
    if (value.Length > 0 && (char.IsLetter(value[0]) || value[0] == '_') && value.IndexOf('(') == -1)
    {
      return value.Replace(".", "::");
    }
    // Numbers, calls and other expressions pass through unchanged.
    return value;
  }
}
