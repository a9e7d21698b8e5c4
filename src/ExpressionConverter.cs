/*
 * Rewrites C# lambdas, anonymous delegates, delegate invocations, method-group assignments and
 * simple LINQ calls on one source line into C++ lambdas, direct calls and
 * `<algorithm>`/`<numeric>` calls. The shared instance `Current` is called per line.
 * ConvertLambdas turns each `=>` into a capture list, a converted parameter list and a braced
 * body, then runs the LINQ-call rewrite over the result. ConvertDelegates handles `delegate`
 * blocks, `Invoke` calls, `new DelegateType(...)` and method-group values. The capture is `[&]`
 * inside a method body (taken from MainPass) and `[]` elsewhere, and LINQ forms that cannot be
 * rewritten only add a NoLinqEquivalent note.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal sealed class ExpressionConverter
{
  /// <summary>
  /// LINQ methods with no single-call STL form here; when one is called on a collection,
  /// ConvertLinqCalls adds a note and leaves the call unchanged.
  /// </summary>
  private static readonly HashSet<string> linqOnlyMethods = new HashSet<string>
  {
    "Where", "Select", "SelectMany", "OrderBy", "OrderByDescending", "ThenBy", "ThenByDescending", "GroupBy", "Distinct",
    "Skip", "Take", "SkipWhile", "TakeWhile", "Aggregate", "Zip", "Join", "GroupJoin", "Union", "Intersect", "Except",
    "FirstOrDefault", "LastOrDefault", "SingleOrDefault", "Single", "Average", "Cast", "OfType", "DefaultIfEmpty"
  };

  /// <summary>
  /// Matches a declaration whose whole initializer is a bare name. For `Action a = DoWork;` it
  /// captures head `Action a = `, type `Action` and value `DoWork`, so only the value is replaced.
  /// </summary>
  private static readonly Regex delegateDeclaration = new Regex(@"^(?<head>\s*(?<type>[\w.:]+(<.*>)?)\s+(?<name>\w+)\s*=\s*)(?<value>[A-Za-z_][\w.:]*)\s*;\s*$");
  /// <summary>
  /// Same shape for `=`, `+=` and `-=` assignments. The operator stays inside head, so it is kept
  /// when the value is rewritten.
  /// </summary>
  private static readonly Regex delegateAssignment = new Regex(@"^(?<head>\s*(?<name>[A-Za-z_][\w.]*)\s*(\+|-)?=\s*)(?<value>[A-Za-z_][\w.:]*)\s*;\s*$");

  public static ExpressionConverter Current { get; } = new ExpressionConverter();

  private ExpressionConverter()
  {
  }

  public void ConvertLambdas(ref string line, bool isDeclaration, List<string> lines, int index, ref int insertIndex, MainPass state)
  {
    // Switch expressions also use `=>` for their arms, so a line with `switch {` is left for other
    // code.
    if (StringUtil.IndexOfCode(line, "=>", 0, true) == -1 || IsSwitchExpression(line))
    {
      return;
    }
    string capture = state != null && state.InMethodBody ? "[&]" : "[]";
    bool converted = false;
    int arrow = -1;
    // Each search starts after the text already rewritten (see the reset of arrow below), so a
    // generated lambda head is not scanned again.
    while ((arrow = StringUtil.IndexOfCode(line, "=>", arrow + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      // An arrow with no valid parameter list to its left, such as an expression-bodied member, is
      // skipped and the scan moves to the next arrow.
      if (!TryGetParameters(line, arrow, out int parameterStart, out string parameters))
      {
        continue;
      }
      int bodyStart = ExprUtil.SkipSpaces(line, arrow + 2);
      // An expression body written on the next line is joined onto this line. That line becomes
      // the "ignore" marker so it is not emitted twice; a next line that starts with `{` stays
      // where it is as a block body.
      if (bodyStart >= line.Length && lines != null && index + 1 < lines.Count && !lines[index + 1].Trim().StartsWith("{") && lines[index + 1].Trim().Length > 0)
      {
        line = line.TrimEnd() + " " + lines[index + 1].Trim();
        lines[index + 1] = "ignore";
      }
      string head = capture + "(" + ConvertParameters(parameters) + ")";
      string replacement;
      int replaceEnd;
      // Block body, here or on the next line: only the parameter part is replaced and the braces
      // stay, so `x => {` becomes `[&](auto x) {`.
      if (bodyStart >= line.Length || line[bodyStart] == '{')
      {
        replacement = head + (bodyStart >= line.Length ? "" : " ");
        replaceEnd = bodyStart;
      }
      else
      {
        // The expression body ends at the first top-level `,` or `;` or at an unmatched closer. In
        // `list.Count(x => x > 2);` the body is `x > 2`, giving `[&](auto x) { return x > 2; }`.
        int bodyEnd = FindExpressionEnd(line, bodyStart);
        string body = line.Substring(bodyStart, bodyEnd - bodyStart).TrimEnd();
        replacement = head + " { return " + body + "; }";
        replaceEnd = bodyStart + body.Length;
      }
      line = line.Substring(0, parameterStart) + replacement + line.Substring(replaceEnd);
      arrow = parameterStart + head.Length;
      converted = true;
    }
    if (converted)
    {
      // The LINQ rewrite runs only after a lambda was converted, so predicate arguments are
      // already C++ lambdas when they are moved into STL calls.
      ConvertLinqCalls(ref line, state);
    }
  }

  public void ConvertLinq(ref string line, List<string> lines, int index, MainPass state)
  {
    // Query syntax (`from x in ...`) after the start of the line, `=`, `(`, `,` or `return` has no
    // conversion here; the line only gets a note.
    if (Regex.IsMatch(line, @"(^|[=(,]|\breturn)\s*from\s+\w+(\s+\w+)?\s+in\s+"))
    {
      Notes.Add(NoteKind.NoLinqEquivalent);
      return;
    }
    ConvertLinqCalls(ref line, state);
  }

  public void ConvertDelegates(ref string line, bool isDeclaration, MainPass state, List<string> lines, int index)
  {
    string capture = state != null && state.InMethodBody ? "[&]" : "[]";
    int delegateIndex = -1;
    // `delegate (int x) {` becomes `[&](int x) {` and `delegate {` becomes `[&]() {`. The
    // parameter text is copied unchanged, and a `delegate` followed by anything else is left
    // alone.
    while ((delegateIndex = StringUtil.IndexOfWord(line, "delegate", delegateIndex + 1, true)) > -1)
    {
      int next = ExprUtil.SkipSpaces(line, delegateIndex + "delegate".Length);
      if (next < line.Length && line[next] == '(')
      {
        int close = Brackets.FindClose(line, next);
        if (close == -1)
        {
          continue;
        }
        line = line.Substring(0, delegateIndex) + capture + line.Substring(next, close - next + 1) + line.Substring(close + 1);
      }
      else if (next >= line.Length || line[next] == '{')
      {
        line = line.Substring(0, delegateIndex) + capture + "()" + (next < line.Length ? " " : "") + line.Substring(next);
      }
    }
    // `h.Invoke(x)` becomes `h(x)`. The lookbehind needs a word character, `]` or `)` right before
    // the dot, so `?.Invoke(` is not touched here and is handled by the next step.
    line = Regex.Replace(line, @"(?<=[\w\])])\s*\.Invoke\(", "(");
    // A statement that starts with `h?.Invoke(a);` becomes `if (h != <null literal>) h(a);`. Only
    // a plain dotted target at the start of the line is rewritten.
    Match conditionalInvoke = Regex.Match(line, @"^(?<indent>\s*)(?<target>[A-Za-z_][\w.]*)\?\.Invoke\((?<rest>.*)$");
    if (conditionalInvoke.Success)
    {
      string target = conditionalInvoke.Groups["target"].Value;
      line = conditionalInvoke.Groups["indent"].Value + "if (" + target + " != " + CppKeywords.NullLiteral + ") " + target + "(" + conditionalInvoke.Groups["rest"].Value;
    }
    ConvertDelegateCreations(ref line, capture);
    // A method-group value is wrapped in a forwarding lambda only when the declared type, or the
    // variable's type from the symbol table, is a delegate or `std::function`, and the value is a
    // method name rather than a known variable.
    Match assignment = isDeclaration ? delegateDeclaration.Match(line) : delegateAssignment.Match(line);
    if (assignment.Success)
    {
      string value = assignment.Groups["value"].Value;
      string declaredType = isDeclaration ? assignment.Groups["type"].Value : SymbolTable.Current.GetVariableType(assignment.Groups["name"].Value);
      if (IsDelegate(declaredType) && IsMethodName(value))
      {
        line = assignment.Groups["head"].Value + Forward(capture, value) + ";";
      }
    }
  }

  /// <summary>
  /// Walks left from the arrow to find either `(a, b)` or a single identifier, and sets
  /// parameterStart to where replacement begins. A single `_` or a token that starts with a digit
  /// is rejected.
  /// </summary>
  private static bool TryGetParameters(string line, int arrow, out int parameterStart, out string parameters)
  {
    parameterStart = -1;
    parameters = "";
    int end = arrow - 1;
    while (end >= 0 && line[end] == ' ')
    {
      end--;
    }
    if (end < 0)
    {
      return false;
    }
    if (line[end] == ')')
    {
      int open = Brackets.FindOpen(line, end);
      if (open == -1)
      {
        return false;
      }
      parameters = Brackets.Inner(line, open, end);
      parameterStart = open;
    }
    else if (StringUtil.IsIdentifierChar(line[end]))
    {
      int start = end;
      while (start > 0 && StringUtil.IsIdentifierChar(line[start - 1]))
      {
        start--;
      }
      parameters = line.Substring(start, end - start + 1);
      if (parameters == "_" || char.IsDigit(parameters[0]))
      {
        return false;
      }
      parameterStart = start;
    }
    else
    {
      return false;
    }
    int before = parameterStart - 1;
    while (before >= 0 && line[before] == ' ')
    {
      before--;
    }
    // The word before the parameters decides: `async` or `static` is pulled into the replaced span
    // and so is dropped, `return` is allowed, and any other word rejects the arrow. That last case
    // covers a method header such as `int F() =>`.
    if (before >= 0 && StringUtil.IsIdentifierChar(line[before]))
    {
      int wordStart = before;
      while (wordStart > 0 && StringUtil.IsIdentifierChar(line[wordStart - 1]))
      {
        wordStart--;
      }
      string word = line.Substring(wordStart, before - wordStart + 1);
      if (word == "async" || word == "static")
      {
        parameterStart = wordStart;
      }
      else if (word != Keywords.Return)
      {
        return false;
      }
    }
    else if (before >= 0 && (line[before] == '>' || line[before] == ']' || line[before] == '.'))
    {
      return false;
    }
    return true;
  }

  /// <summary>
  /// Each top-level parameter is converted. A bare name becomes `auto name`. With `ref` or `out` a
  /// `&amp;` goes before the name, while `in` is dropped without a reference. Types go through
  /// TypeNameConverter and a `@` prefix is removed, so `(ref int n, s)` gives `int &amp;n, auto s`.
  /// </summary>
  private static string ConvertParameters(string parameters)
  {
    var converted = new List<string>();
    foreach (string part in StringUtil.SplitTopLevel(parameters, ',', false))
    {
      string parameter = part.Trim();
      if (parameter.Length == 0)
      {
        continue;
      }
      if (Identifiers.IsSimpleName(parameter))
      {
        converted.Add("auto " + parameter.TrimStart('@'));
        continue;
      }
      string byReference = "";
      foreach (string modifier in new[] { "ref ", "out ", "in " })
      {
        if (parameter.StartsWith(modifier))
        {
          parameter = parameter.Substring(modifier.Length).Trim();
          byReference = modifier == "in " ? "" : "&";
        }
      }
      string name = Identifiers.LastIdentifier(parameter, -1);
      string type = parameter.Substring(0, parameter.Length - name.Length).Trim();
      TypeNameConverter.ConvertTypes(ref type);
      converted.Add(type + " " + byReference + name.TrimStart('@'));
    }
    return string.Join(", ", converted);
  }

  /// <summary>
  /// Returns the index of the first `,` or `;` at bracket depth 0, or of the first closing bracket
  /// with no opener after start; it returns the line length if there is none. Characters the code
  /// mask marks false are ignored, and FinalPassFragments reuses this helper.
  /// </summary>
  internal static int FindExpressionEnd(string line, int start)
  {
    bool[] mask = StringUtil.CodeMask(line);
    int depth = 0;
    for (int i = start; i < line.Length; i++)
    {
      if (!mask[i])
      {
        continue;
      }
      char c = line[i];
      if (c == '(' || c == '[' || c == '{')
      {
        depth++;
      }
      else if (c == ')' || c == ']' || c == '}')
      {
        if (depth == 0)
        {
          return i;
        }
        depth--;
      }
      else if (depth == 0 && (c == ',' || c == ';'))
      {
        return i;
      }
    }
    return line.Length;
  }

  private static bool IsSwitchExpression(string line)
  {
    int switchIndex = StringUtil.IndexOfWord(line, Keywords.Switch, 0, true);
    return switchIndex > -1 && StringUtil.CharAfter(line, switchIndex + Keywords.Switch.Length) == '{';
  }

  /// <summary>
  /// Scans dots from the end of the line. A call is rewritten only when the target's type resolves
  /// to an array or to a generic collection other than string. For example `list.Count(p)` becomes
  /// `std::count_if(list.begin(), list.end(), p)` and `list.Any()` becomes `!list.empty()`.
  /// </summary>
  private static void ConvertLinqCalls(ref string line, MainPass state)
  {
    bool[] mask = StringUtil.CodeMask(line);
    for (int dot = line.Length - 1; dot > 0; dot--)
    {
      if (line[dot] != '.' || !mask[dot])
      {
        continue;
      }
      string method = Identifiers.FirstIdentifier(line, dot + 1);
      int open = dot + 1 + method.Length;
      if (method.Length == 0 || open >= line.Length || line[open] != '(')
      {
        continue;
      }
      int close = Brackets.FindClose(line, open);
      string target = ExprUtil.OperandBefore(line, dot, OperandOptions.None).Trim();
      if (close == -1 || target.Length == 0)
      {
        continue;
      }
      string argument = Brackets.Inner(line, open, close).Trim();
      bool isCollection = TypeResolver.TryGetType(target, out string typeName, out string typeArguments, out string arraySuffix, false, true) && (arraySuffix.Length > 0 || typeArguments.Length > 0 && TypeMapper.IsCollection(typeName) && TypeResolver.GetBuiltInKind(typeName) != BuiltInType.String);
      if (!isCollection)
      {
        continue;
      }
      string range = target + ".begin(), " + target + ".end()";
      string replacement = "";
      string header = "<algorithm>";
      // An empty replacement means that overload has no mapping (for example `Last(p)`); it
      // produces a note below instead of a rewrite.
      switch (method)
      {
        case "Any":
          replacement = argument.Length == 0 ? "!" + target + ".empty()" : "std::any_of(" + range + ", " + argument + ")";
          break;
        case "All":
          replacement = argument.Length == 0 ? "" : "std::all_of(" + range + ", " + argument + ")";
          break;
        case "Count":
          replacement = argument.Length == 0 ? target + ".size()" : "std::count_if(" + range + ", " + argument + ")";
          break;
        case "First":
          replacement = argument.Length == 0 ? target + ".front()" : "*std::find_if(" + range + ", " + argument + ")";
          break;
        case "Last":
          replacement = argument.Length == 0 ? target + ".back()" : "";
          break;
        case "Max":
          replacement = argument.Length == 0 ? "*std::max_element(" + range + ")" : "";
          break;
        case "Min":
          replacement = argument.Length == 0 ? "*std::min_element(" + range + ")" : "";
          break;
        case "Sum":
          // The seed for std::accumulate is `0` when `target[0]` resolves as an integer expression
          // and `0.0` otherwise, so the sum keeps the element's numeric kind.
          replacement = argument.Length == 0 ? "std::accumulate(" + range + ", " + (TypeResolver.IsIntegerExpression(target + "[0]") ? "0" : "0.0") + ")" : "";
          header = "<numeric>";
          break;
        case "ToList":
        case "ToArray":
          replacement = argument.Length == 0 ? target : "";
          break;
        default:
          if (linqOnlyMethods.Contains(method))
          {
            Notes.Add(NoteKind.NoLinqEquivalent);
          }
          continue;
      }
      if (replacement.Length == 0)
      {
        Notes.Add(NoteKind.NoLinqEquivalent);
        continue;
      }
      // The rewrite spans from the start of the target text through the call's closing
      // parenthesis; if the target text cannot be found before the dot, the call is left alone.
      int targetStart = TextUtil.LastIndexOfBefore(line, target, dot);
      if (targetStart == -1)
      {
        continue;
      }
      line = line.Substring(0, targetStart) + replacement + line.Substring(close + 1);
      if (state != null && state.Includes != null)
      {
        state.Includes.Add(header);
      }
      // The mask is rebuilt because the line changed length. The scan then continues leftward from
      // the end of the inserted text.
      mask = StringUtil.CodeMask(line);
      dot = Math.Min(targetStart + replacement.Length, line.Length);
    }
  }

  /// <summary>
  /// `new Action(DoWork)` becomes a forwarding lambda. Any other argument, such as an already
  /// converted lambda, replaces the whole `new` expression unchanged. Only names that TypeMapper
  /// reports as delegate types for that generic arity are affected.
  /// </summary>
  private static void ConvertDelegateCreations(ref string line, string capture)
  {
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, Keywords.New, newIndex + 1, true)) > -1)
    {
      string typeName = Identifiers.FirstWord(line, newIndex + Keywords.New.Length);
      // typeEnd is found by searching for the type name after `new`; a `<...>` that follows is
      // counted as generic arguments before the `(` is expected.
      int typeEnd = line.IndexOf(typeName, newIndex + Keywords.New.Length, StringComparison.Ordinal) + typeName.Length;
      string typeArguments = "";
      int open = typeEnd;
      if (open < line.Length && line[open] == '<')
      {
        int angleEnd = Brackets.FindCloseAngle(line, open);
        if (angleEnd == -1)
        {
          continue;
        }
        typeArguments = line.Substring(open, angleEnd - open + 1);
        open = angleEnd + 1;
      }
      if (typeName.Length == 0 || open >= line.Length || line[open] != '(' || !TypeMapper.IsDelegateType(typeName, GenericArgs.Count(typeArguments)))
      {
        continue;
      }
      int close = Brackets.FindClose(line, open);
      if (close == -1)
      {
        continue;
      }
      string argument = Brackets.Inner(line, open, close).Trim();
      string replacement = IsMethodName(argument) ? Forward(capture, argument) : argument;
      if (replacement.Length == 0)
      {
        continue;
      }
      line = line.Substring(0, newIndex) + replacement + line.Substring(close + 1);
    }
  }

  private static bool IsDelegate(string typeText)
  {
    ExprUtil.SplitBaseType((typeText ?? "").Trim(), out string typeName, out string typeArguments);
    // Null type text is treated as empty, and empty text is never a delegate.
    return typeName.Length > 0 && (typeName == "std::function" || TypeMapper.IsDelegateType(typeName, GenericArgs.Count(typeArguments)));
  }

  private static bool IsMethodName(string text)
  {
    // Accepts dotted or `::`-qualified identifiers such as `Foo.Bar` or `A::B`, and rejects null
    // and boolean literals. Known variables are excluded so that copying one delegate variable
    // into another stays a plain copy.
    if (!Regex.IsMatch(text, @"^[A-Za-z_][\w]*((\.|::)[A-Za-z_]\w*)*$") || text == "null" || text == CppKeywords.NullLiteral || text == "true" || text == "false")
    {
      return false;
    }
    return SymbolTable.Current.FindVariable(text) == null && !text.StartsWith("[");
  }

  private static string Forward(string capture, string method)
  {
    // A variadic generic lambda forwards any argument list and return value. `Forward("[]",
    // "A::F")` gives `[](auto&&... args) { return A::F(args...); }`.
    return capture + "(auto&&... args) { return " + method + "(args...); }";
  }
}
