using System.Collections.Generic;

/// <summary>
/// Converts parameter lists of member headers to C++, and the argument modifiers of calls:
/// "ref x", "in x" and "out x" pass x itself, since the C++ parameter is a reference.
/// </summary>
internal static class ParameterConverter
{
  /// <summary>
  /// Rewrites the ref/out/in argument modifiers in every argument list of the line. The three-word
  /// "out T x" form is left for MainPass.ConvertOutArguments, which declares x first. Typed
  /// "ref T x" lambda parameters become "T &amp;x". In a declaration, a ref local
  /// "ref T x = ref y" becomes a C++ reference "T &amp;x = y".
  /// </summary>
  public static void Convert(ref string line, bool isDeclaration)
  {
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
    while ((openParen = StringUtil.IndexOfCode(line, '(', openParen + 1)) > -1)
    {
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        return;
      }
      string arguments = line.Substring(openParen + 1, closeParen - openParen - 1);
      if (arguments.Trim().Length == 0 || (StringUtil.IndexOfWord(arguments, "ref", 0, true) == -1 && StringUtil.IndexOfWord(arguments, "out", 0, true) == -1 && StringUtil.IndexOfWord(arguments, "in", 0, true) == -1))
      {
        continue;
      }
      bool changed = false;
      string[] parts = StringUtil.SplitTopLevel(arguments, ',', false);
      for (int i = 0; i < parts.Length; i++)
      {
        string argument = parts[i].Trim();
        string modifier = "";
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
        string joined = string.Join(", ", parts);
        line = line.Substring(0, openParen + 1) + joined.Trim() + line.Substring(closeParen);
      }
    }
  }

  /// <summary>
  /// Converts a C# parameter list (the text between the parentheses) to C++ and returns the
  /// parameter names in order. ref and out become references, in a const reference, params its
  /// array type; the extension "this" is dropped; string and other non-value types are passed as
  /// GetParameterPassing decides, class types as shared_ptr or pointers. Default values get their
  /// C++ form.
  /// </summary>
  internal static string ConvertList(string parameters, List<string> names, List<string> csTypes)
  {
    if (parameters.Trim().Length == 0)
    {
      return "";
    }
    var result = new List<string>();
    foreach (string part in StringUtil.SplitTopLevel(parameters, ',', false))
    {
      string parameter = part.Trim();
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
      if (name.Length == 0)
      {
        // A parameter with no name, as in a delegate type list, keeps an empty name.
        name = "";
      }
      names.Add(name);
      csTypes.Add(typeText);
      string cppType = DeclarationConverter.ConvertType(typeText, out string pointer);
      string converted;
      if (modifier == "ref" || modifier == "out")
      {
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
        ExprUtil.SplitType(typeText.TrimEnd('?'), out string typeName, out string typeArguments, out string arraySuffix);
        bool isString = typeName == "string" || typeName == "String" || typeName == "System.String";
        bool isValueType = !isString && arraySuffix.Length == 0 && CppHelper.IsValueType(typeName, typeArguments.Length > 0);
        CppHelper.GetParameterPassing(typeName, isString, isValueType, false, false, true, false, out bool passConst, out bool passByReference);
        converted = (passConst ? "const " : "") + cppType + CppHelper.FormatPointer(passByReference ? "&" : "") + name;
      }
      converted = converted.TrimEnd();
      if (defaultValue.Length > 0)
      {
        converted += " = " + ConvertDefaultValue(defaultValue, typeText);
      }
      result.Add(converted);
    }
    return string.Join(", ", result);
  }

  /// <summary>
  /// null becomes nullptr, a string literal a wide literal, and default or default(T) the type's
  /// default value.
  /// </summary>
  private static string ConvertDefaultValue(string value, string typeText)
  {
    if (value == Keywords.Default)
    {
      value = Keywords.Default + "(" + typeText + ")";
    }
    if (value == "null")
    {
      return Keywords.Nullptr;
    }
    if (value.StartsWith("\""))
    {
      return "L" + value;
    }
    if (value.StartsWith("@\"") && value.Length > 2)
    {
      string inner = value.Substring(2, value.Length - 3);
      return "L\"" + inner.Replace("\\", "\\\\").Replace("\"\"", "\\\"") + "\"";
    }
    if (TextUtil.StartsWithCode(value, Keywords.Default + "(") && value.EndsWith(")"))
    {
      string defaultType = value.Substring(value.IndexOf('(') + 1, value.Length - value.IndexOf('(') - 2).Trim();
      ExprUtil.SplitType(defaultType, out string typeName, out string typeArguments, out _);
      return CppHelper.GetDefaultValue(typeName, typeArguments, false);
    }
    // An enum member or constant such as "Color.Red" is qualified with "::".
    if (value.Length > 0 && (char.IsLetter(value[0]) || value[0] == '_') && value.IndexOf('(') == -1)
    {
      return value.Replace(".", "::");
    }
    return value;
  }
}
