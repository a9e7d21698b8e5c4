/*
 * Rewrites one C# member header line into a C++ declaration in place and reports what the caller
 * needs to build the body. That includes the block kind, template prefix, constructor initializer,
 * return type details, property details and, for member operators, the dropped first parameter.
 * After stripping the trailing ';' and modifiers, Convert picks one of three paths:
 * ConvertProperty, the operator path, or the ordinary method path. Method parameters are entered
 * in the symbol table one block deeper than the current stack.
 */
using System.Collections.Generic;

internal static class MemberHeaderConverter
{
  public static void Convert(ref string line, List<string> lines, int index, MainPass state, out BlockType blockType, string className, bool isDeclarationOnly, bool isLocalFunction, bool isInterfaceMember, bool hasBody, out string templateText, bool isDelegate, out bool isOverride, bool isStatic, bool isDispose, out string initializer, out ReturnTypeInfo returnType, out bool isConstMethod, out PropertyDetails property, out string operatorParameter)
  {
    // Every out value gets its default first, so each early return leaves them defined. A header
    // counts as a method unless a later branch says otherwise.
    blockType = BlockType.MethodBlock;
    templateText = "";
    isOverride = false;
    initializer = "";
    returnType = null;
    isConstMethod = false;
    property = null;
    operatorParameter = "";
    string indent = StringUtil.GetIndent(line);
    string text = line.Trim();
    // The ';' of a member without a body is dropped here. It is put back at the end only for
    // declaration-only methods.
    if (text.EndsWith(";"))
    {
      text = text.Substring(0, text.Length - 1).TrimEnd();
    }
    List<string> modifiers = LineClassifier.GetModifiers(text, out int rest);
    string body = text.Substring(rest);
    bool hasDelegateKeyword = false;
    // Each word is peeled off at most once, in this order. So "implicit operator int(Foo f)" adds
    // implicit to the modifiers and leaves "operator int(Foo f)".
    foreach (string word in new[] { "delegate", "implicit", "explicit" })
    {
      if (StringUtil.StartsWithToken(body, 0, word, true, true))
      {
        modifiers.Add(word);
        body = body.Substring(word.Length).TrimStart();
        hasDelegateKeyword |= word == "delegate";
      }
    }
    isStatic = isStatic || modifiers.Contains("static");
    // A Dispose method never counts as an override, whatever its modifiers.
    isOverride = modifiers.Contains("override") && !isDispose;
    isConstMethod = modifiers.Contains("readonly");
    bool isAbstract = modifiers.Contains("abstract");
    // Interface members and static members are never virtual; abstract implies virtual.
    bool isVirtual = !isInterfaceMember && !isStatic && (modifiers.Contains("virtual") || isAbstract);
    string access = CppAccess(modifiers);
    string suffix = "";
    if (modifiers.Contains("sealed") && isOverride)
    {
      suffix += " final";
    }
    int open = LineClassifier.GetParameterStart(body);
    string accessorText = "";
    int braceIndex = StringUtil.IndexOfCode(body, '{', 0);
    // A brace before any parameter list marks accessors, as in "int Count { get { return f(); }
    // }", where the later paren belongs to the getter body. open is reset so the property path is
    // taken.
    if (braceIndex > -1 && (open == -1 || braceIndex < open))
    {
      accessorText = body.Substring(braceIndex);
      body = body.Substring(0, braceIndex).TrimEnd();
      open = -1;
    }
    if (open == -1)
    {
      ConvertProperty(body, accessorText, modifiers, access, isVirtual, isOverride, isStatic, isInterfaceMember || isDeclarationOnly, lines, index, out string propertyLine, out property, out returnType);
      // With accessors, an interface or declaration-only property ends here as getter and setter
      // declarations. A declaration-only one also gets " = 0;" appended.
      if ((isInterfaceMember || isDeclarationOnly) && accessorText.Length > 0)
      {
        line = indent + propertyLine + (isInterfaceMember ? "" : " = 0;");
        return;
      }
      // Otherwise the line holds access, static, virtual, type and name, and a property block
      // opens.
      blockType = BlockType.PropertyBlock;
      line = indent + propertyLine;
      return;
    }
    int close = Brackets.FindClose(body, open);
    string parameters = close == -1 ? body.Substring(open + 1) : body.Substring(open + 1, close - open - 1);
    string after = close == -1 ? "" : body.Substring(close + 1).Trim();
    string beforeParen = body.Substring(0, open).TrimEnd();
    if (after.StartsWith(":"))
    {
      int whereAt = StringUtil.IndexOfWord(after, "where", 0, true);
      initializer = (whereAt == -1 ? after.Substring(1) : after.Substring(1, whereAt - 1)).Trim();
    }
    var parameterNames = new List<string>();
    var parameterTypes = new List<string>();
    string typeText;
    string name;
    int operatorIndex = StringUtil.IndexOfWord(beforeParen, Keywords.Operator, 0, true);
    if (operatorIndex > -1)
    {
      blockType = BlockType.OperatorBlock;
      string beforeOperator = beforeParen.Substring(0, operatorIndex).Trim();
      string symbol = beforeParen.Substring(operatorIndex + Keywords.Operator.Length).Trim();
      string convertedParameters = ParameterConverter.ConvertList(parameters, parameterNames, parameterTypes);
      bool isConversion = modifiers.Contains("implicit") || modifiers.Contains("explicit");
      string returnText;
      if (isConversion)
      {
        returnText = "";
        symbol = " " + TypeText(symbol).TrimEnd();
      }
      else
      {
        returnText = TypeText(beforeOperator);
        returnType = Details(beforeOperator);
      }
      string prefix = access.Length > 0 ? access + " " : "";
      // When the first parameter is the class's own type, the operator becomes a member. In class
      // Vec, "static Vec operator +(Vec a, Vec b)" keeps only b's parameter and reports a in
      // operatorParameter. Any other first parameter makes it a friend with all parameters.
      if (parameterTypes.Count > 0 && IsOwnType(parameterTypes[0], className))
      {
        operatorParameter = parameterNames[0];
        string remaining = "";
        var split = StringUtil.SplitTopLevel(convertedParameters, ',', false);
        for (int i = 1; i < split.Length; i++)
        {
          remaining += (remaining.Length > 0 ? ", " : "") + split[i].Trim();
        }
        string explicitWord = modifiers.Contains("explicit") ? "explicit " : "";
        line = indent + prefix + (isStatic ? Keywords.Static + " " : "") + explicitWord + returnText + Keywords.Operator + symbol + "(" + remaining + ")";
      }
      else
      {
        line = indent + prefix + "friend " + returnText + Keywords.Operator + symbol + "(" + convertedParameters + ")";
      }
      line += suffix;
      return;
    }
    string convertedList = ParameterConverter.ConvertList(parameters, parameterNames, parameterTypes);
    RegisterParameters(parameterNames, parameterTypes, state);
    string nameText = beforeParen;
    string typeParameters = "";
    if (nameText.EndsWith(">"))
    {
      // For "T Max<T>" the text "<T>" is split off. angle must be past index 0, so a bare "<...>"
      // is never split from an empty name.
      int angle = Brackets.FindOpenAngle(nameText, nameText.Length - 1);
      if (angle > 0)
      {
        typeParameters = nameText.Substring(angle);
        nameText = nameText.Substring(0, angle).TrimEnd();
      }
    }
    name = Identifiers.LastIdentifier(nameText, -1);
    typeText = nameText.Substring(0, nameText.Length - name.Length).Trim();
    // A destructor "~Foo" leaves "~" as the type text; it is moved onto the name, and no return
    // type is written.
    bool isDestructor = typeText.EndsWith("~");
    if (isDestructor)
    {
      typeText = "";
      name = "~" + name;
    }
    // An explicit interface name such as "IDisposable.Dispose" keeps only Dispose and is made
    // public.
    if (name.IndexOf('.') > -1)
    {
      name = Identifiers.LastSegment(name, -1);
      access = Keywords.Public;
    }
    string returnPart = "";
    // Constructors have no type text and so no return part. void writes "void " but leaves
    // returnType null.
    if (typeText.Length > 0)
    {
      returnPart = TypeText(typeText);
      if (typeText != Keywords.Void)
      {
        returnType = Details(typeText);
      }
    }
    if (typeParameters.Length > 0)
    {
      var names = new List<string>();
      // Each type parameter keeps its last identifier, so "<TKey, in TValue>" becomes
      // "template<typename TKey, typename TValue>".
      foreach (string parameter in StringUtil.SplitTopLevel(typeParameters.Substring(1, typeParameters.Length - 2), ',', false))
      {
        names.Add("typename " + Identifiers.LastIdentifier(parameter.Trim(), -1));
      }
      templateText = "template<" + string.Join(", ", names) + ">";
    }
    if (isAbstract)
    {
      suffix += " = 0";
    }
    var words = new List<string>();
    if (access.Length > 0)
    {
      words.Add(access);
    }
    if (templateText.Length > 0)
    {
      words.Add(templateText);
    }
    if (isStatic && !isDelegate)
    {
      words.Add(Keywords.Static);
    }
    if (modifiers.Contains("extern"))
    {
      words.Add(Keywords.Extern);
    }
    // C++ member function templates cannot be virtual, so virtual is left out when a template
    // prefix is present.
    if (isVirtual && templateText.Length == 0)
    {
      words.Add(Keywords.Virtual);
    }
    if (hasDelegateKeyword || isDelegate)
    {
      words.Add("delegate");
    }
    line = indent + (words.Count > 0 ? string.Join(" ", words) + " " : "") + returnPart + name + "(" + convertedList + ")" + suffix;
    if (isDeclarationOnly)
    {
      line += ";";
    }
  }

  private static void ConvertProperty(string body, string accessorText, List<string> modifiers, string access, bool isVirtual, bool isOverride, bool isStatic, bool isInterfaceMember, List<string> lines, int index, out string propertyLine, out PropertyDetails property, out ReturnTypeInfo returnType)
  {
    property = new PropertyDetails();
    string typeText;
    string name;
    int thisIndex = StringUtil.IndexOfWord(body, Keywords.This, 0, true);
    // An indexer is recognised by the word this followed later by '['. Its bracketed parameters
    // are converted into IndexerParameters.
    int squareIndex = thisIndex > -1 ? body.IndexOf('[', thisIndex) : -1;
    if (squareIndex > -1)
    {
      typeText = body.Substring(0, thisIndex).Trim();
      name = Keywords.This;
      int squareEnd = Brackets.FindClose(body, squareIndex);
      string indexParameters = squareEnd == -1 ? body.Substring(squareIndex + 1) : body.Substring(squareIndex + 1, squareEnd - squareIndex - 1);
      var parameterNames = new List<string>();
      var parameterTypes = new List<string>();
      property.IndexerParameters = ParameterConverter.ConvertList(indexParameters, parameterNames, parameterTypes);
    }
    else
    {
      // Otherwise the type is scanned from the start, and the rest is the property name.
      int typeEnd = DeclarationConverter.ScanType(body, 0);
      typeText = body.Substring(0, typeEnd).Trim();
      name = body.Substring(typeEnd).Trim();
      if (name.IndexOf('.') > -1)
      {
        name = Identifiers.LastSegment(name, -1);
        access = Keywords.Public;
      }
    }
    string cppType = DeclarationConverter.ConvertType(typeText, out string pointer);
    property.Name = name;
    property.TypeName = cppType;
    property.PointerSuffix = pointer;
    property.OriginalTypeName = typeText;
    property.IsVirtual = isVirtual;
    property.IsOverride = isOverride;
    property.IsSealed = modifiers.Contains("sealed");
    property.IsStatic = isStatic;
    // Looks at most 11 lines ahead for the text TempPrivatePrefix + name + ";". Finding it marks
    // the property as auto-implemented. With no lines, nothing is searched.
    int probeEnd = lines == null ? 0 : System.Math.Min(lines.Count, index + 12);
    for (int i = index + 1; i < probeEnd; i++)
    {
      if (lines[i].Contains(MainPass.TempPrivatePrefix + name + ";"))
      {
        property.IsAutoImplemented = true;
        break;
      }
    }
    returnType = Details(typeText);
    string typePart = cppType + CppHelper.FormatPointer(pointer);
    string prefix = (access.Length > 0 ? access + " " : "") + (isStatic ? Keywords.Static + " " : "") + (isVirtual ? Keywords.Virtual + " " : "");
    if (isInterfaceMember && accessorText.Length > 0)
    {
      LineClassifier.GetAccessors(accessorText, out bool hasGetter, out bool hasSetter);
      string getter = typePart + NameMapper.GetterPrefix + name + "(" + property.IndexerParameters + ")";
      ExprUtil.SplitType(cppType, out string typeName, out string typeArguments, out string arraySuffix);
      bool isString = cppType == "std::wstring";
      CppHelper.GetParameterPassing(typeName, isString, !isString && CppHelper.IsValueType(typeName, typeArguments.Length > 0), false, false, true, false, out bool passConst, out bool passByReference);
      // Arrays pass the plain type. Others get const and & as GetParameterPassing decides, and
      // dots in the type become '::'.
      string valueType = arraySuffix.Length > 0 ? typePart : (passConst ? "const " : "") + cppType.Replace(".", "::") + CppHelper.FormatPointer(passByReference ? "&" : pointer);
      // The setter name is the getter prefix with Get turned into Set.
      string setter = Keywords.Void + " " + NameMapper.GetterPrefix.Replace("Get", "Set").Replace(Keywords.Get, Keywords.Set) + name + "(" + (property.IndexerParameters.Length > 0 ? property.IndexerParameters + ", " : "") + valueType + Keywords.Value + ")";
      if (hasGetter && hasSetter)
      {
        // With both accessors there are two declarations on one line: the getter is closed with "
        // = 0;", and the setter is left for the caller to finish.
        propertyLine = prefix + getter + " = 0; " + Keywords.Virtual + " " + setter;
      }
      else
      {
        propertyLine = prefix + (hasSetter ? setter : getter);
      }
      return;
    }
    if (name == Keywords.This)
    {
      propertyLine = prefix + typePart + Keywords.This + "[" + property.IndexerParameters + "]";
    }
    else
    {
      propertyLine = prefix + typePart + name;
    }
  }

  private static string CppAccess(List<string> modifiers)
  {
    // protected is tested first, so "protected internal" and "private protected" both map to
    // protected. No access word gives an empty string.
    if (modifiers.Contains("protected"))
    {
      return Keywords.Protected;
    }
    if (modifiers.Contains("private"))
    {
      return Keywords.Private;
    }
    if (modifiers.Contains("public") || modifiers.Contains("internal"))
    {
      return Keywords.Public;
    }
    return "";
  }

  private static string TypeText(string csType)
  {
    // void bypasses ConvertType and comes back as "void "; other types get their pointer suffix
    // appended.
    if (csType.Trim() == Keywords.Void)
    {
      return Keywords.Void + " ";
    }
    string cppType = DeclarationConverter.ConvertType(csType, out string pointer);
    return cppType + CppHelper.FormatPointer(pointer);
  }

  private static ReturnTypeInfo Details(string csType)
  {
    // A trailing '?' is dropped, so "int?" is described as int.
    ExprUtil.SplitType(csType.Trim().TrimEnd('?'), out string typeName, out string typeArguments, out string rank);
    return new ReturnTypeInfo(typeName, typeArguments, rank);
  }

  private static bool IsOwnType(string csType, string className)
  {
    ExprUtil.SplitBaseType(csType.Trim().TrimEnd('?'), out string typeName, out _);
    // An empty className never matches; otherwise the base name is compared with it and with the
    // current class name.
    return className.Length > 0 && (typeName == className || ClassContext.Current.GetClassName() == typeName);
  }

  private static void RegisterParameters(List<string> names, List<string> csTypes, MainPass state)
  {
    // Without a MainPass nothing is registered; unnamed parameters are skipped below.
    if (state == null)
    {
      return;
    }
    for (int i = 0; i < names.Count; i++)
    {
      if (names[i].Length == 0)
      {
        continue;
      }
      ExprUtil.SplitType(csTypes[i].TrimEnd('?'), out string typeName, out string typeArguments, out string arraySuffix);
      // Depth BlockStack.Count + 1 scopes the parameters to the method body that is about to open.
      SymbolTable.Current.Register(names[i], TypeMapper.ToCpp(typeName), false, state.BlockStack.Count + 1, false, typeArguments, arraySuffix, false, false, false, false, false, typeName, false, false);
    }
  }
}
