/*
 * Translates C# source text into C++ text one line at a time, writing to a main buffer and, when
 * definitions are split out, to a second buffer for out-of-class member definitions. Execute
 * splits the source into a mutable list of lines and walks it by index. Each line goes through the
 * local ConvertCodeLine, which classifies it and hands it to the header, block and expression
 * converters below; those converters may insert generated lines just after the cursor or overwrite
 * later lines with the literal "ignore" so the loop skips them. A MainPass instance carries the
 * state these steps share: the stack of open blocks, the alias tables, include tracking, and flags
 * for the method, property or enum in progress. Text that needs converting mid-line is sent back
 * through ConvertSnippet, which passes a clone of the current state to a nested Execute through
 * the static sharedState field and clears that field afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Holds the state of one conversion run. The constructor is private, so instances come only from
/// Execute or from Clone. Every converter below is static and receives the state it works on as a
/// parameter, and many of them also read and change global helpers such as ClassContext.Current and
/// SymbolTable.Current.
/// </summary>
internal sealed class MainPass
{
  /// <summary>
  /// Outcome of ConvertCodeLine for the loop in Execute. Finish lets the converted line go through
  /// the shared output steps. Next skips those steps, so the line is not written. Abort makes
  /// Execute return at once because conversion was canceled.
  /// </summary>
  private enum LineResult
  {
    Finish,
    Next,
    Abort
  }

  /// <summary>
  /// ExpandAutoProperty joins this prefix to a property name to build the name of the generated
  /// backing field, which the expanded getter returns and the setter assigns, unless NameMapper
  /// supplies a mapped name instead.
  /// </summary>
  public const string TempPrivatePrefix = "tempDorbevoPrivatePrefix";
  /// <summary>
  /// Passed by reference to SyntaxFixer.AdjustSwitch at each switch header. ConvertMethodHeader
  /// resets it to zero, so its value carries only across the switches of one method.
  /// </summary>
  private int switchInsertIndex;
  /// <summary>
  /// Numbers the names made up for catch clauses that declare no variable (e1, e2, ...).
  /// ConvertMethodHeader resets it, so the count restarts in each method.
  /// </summary>
  private int tempCounter;
  /// <summary>
  /// True while converting a member whose header contains the static keyword. It keeps const off
  /// the method, selects the static-constructor path, adds static to accessor definitions and makes
  /// NeedsVirtual return false.
  /// </summary>
  private bool isStaticMember;
  /// <summary>
  /// Return type of the current method, used by the return branch of ConvertCodeLine to rewrite
  /// returned values. It is null when the header converter reported no return type, and after
  /// ResetMethodState.
  /// </summary>
  private ReturnTypeInfo returnTypeInfo;
  /// <summary>
  /// Computed once per top-level file from all of its lines. In snippet conversions, the
  /// enable_shared_from_this base and the closing shared-from-this helper are added only when this
  /// is true.
  /// </summary>
  private bool needsSharedFromThis;
  /// <summary>
  /// Set only by ConvertSnippetWithState. HandleScopeExit passes its negation to EmitScopeCleanup.
  /// </summary>
  private bool isSnippet;
  /// <summary>
  /// True between a constructor header and the end of its body. It controls member-initializer
  /// extraction, skips renaming and name mangling, keeps const off the header and is passed to
  /// CppHelper.ConvertConstructorCall.
  /// </summary>
  private bool isConstructor;
  /// <summary>
  /// True from an enum header until its closing brace. While it is set, code lines go to
  /// ConvertEnumLine, and HandleBlockKeyword does not treat get, set, add or remove as accessor
  /// keywords.
  /// </summary>
  private bool inEnum;
  /// <summary>
  /// Set by a void InitializeComponent() header and passed to the add-handler and remove-handler
  /// checks in ConvertCodeLine; ResetMethodState clears it.
  /// </summary>
  private bool inDesignerMethod;
  /// <summary>
  /// True inside an operator body. Together with operatorParameterName, it makes each use of that
  /// parameter name become this.
  /// </summary>
  private bool inOperator;
  /// <summary>
  /// True between a property header and its closing brace. WriteMethodDefinition then nests
  /// accessor definitions under the property's scope, and comment lines between the accessors are
  /// outdented.
  /// </summary>
  private bool inProperty;
  /// <summary>
  /// True inside a set accessor. Together with InGetter, it tells whether a comment line sits
  /// inside an accessor or directly in the property body.
  /// </summary>
  private bool inSetter;
  /// <summary>
  /// Details of the property being converted, as returned by the member header converter. The
  /// accessor branches of HandleBlockKeyword build the get and set signatures from its type,
  /// pointer suffix, indexer parameters and modifiers. It is null outside properties.
  /// </summary>
  private PropertyDetails currentProperty;
  /// <summary>
  /// Hand-off slot for nested runs. ConvertSnippet stores a clone here, Execute takes it when
  /// isNested is true, and the finally blocks set it back to null. Because it is static, every
  /// conversion in the process shares this one slot.
  /// </summary>
  private static MainPass sharedState;
  /// <summary>
  /// Attribute lines that TemplateHelper.CollectAttribute kept back. They are appended to the
  /// output after the last line of a top-level run.
  /// </summary>
  private List<string> collectedAttributes = new List<string>();
  /// <summary>
  /// Qualified names of the types, delegates and enums declared so far. They are passed to
  /// HeaderWriter.Track with every tracked line.
  /// </summary>
  private List<string> declaredTypeNames = new List<string>();
  /// <summary>
  /// Name of the innermost open namespace, as text. It is set from a namespace line and refreshed
  /// from ClassContext when a namespace closes.
  /// </summary>
  private string currentNamespace = "";
  /// <summary>
  /// Name of the operator parameter that the header converter reported. It is empty when there is
  /// none, and is reset with the rest of the method state.
  /// </summary>
  private string operatorParameterName = "";
  /// <summary>
  /// Access modifier last written into the current type body. It is passed by reference to the
  /// CppHelper writers, which update it, and it is cleared at every type header and at the close of
  /// a class, struct or interface.
  /// </summary>
  private string currentAccessModifier = "";
  /// <summary>
  /// Buffer that lines are currently written to. Execute points it at the run's main buffer;
  /// WriteMethodDefinition switches it to the definition buffer, and it returns to the main buffer
  /// when the method closes.
  /// </summary>
  public StringBuilder Output { get; private set; }
  /// <summary>
  /// True inside member bodies and statement blocks. When it is false, non-blank lines are
  /// classified as declarations; when it is true, they are treated as statements. Any control
  /// statement sets it, and ResetMethodState clears it at the end of a member.
  /// </summary>
  public bool InMethodBody { get; private set; }
  public bool InGetter { get; private set; }
  /// <summary>
  /// Open blocks, innermost on top. Headers push a block, HandleBlockKeyword marks it opened at its
  /// '{' and pops it at its '}'. The stack's count is the scope depth handed to SymbolTable for
  /// registrations and cleanup.
  /// </summary>
  public Stack<Block> BlockStack { get; private set; } = new Stack<Block>();
  /// <summary>
  /// Alias tables filled from using directives. All three are applied to each line before
  /// conversion; the type and namespace aliases are restored again near the end of ConvertCodeLine.
  /// </summary>
  public Dictionary<string, string> TypeAliases { get; private set; } = new Dictionary<string, string>();
  public Dictionary<string, string> NamespaceAliases { get; private set; } = new Dictionary<string, string>();
  public Dictionary<string, string> StaticUsings { get; private set; } = new Dictionary<string, string>();
  public string CurrentMethodName { get; private set; } = "";
  public string CurrentEnumName { get; private set; } = "";
  /// <summary>
  /// Collects the C++ headers the converted text needs; HeaderWriter turns them into include lines
  /// at the end of a top-level run. Clone keeps the same tracker, so nested runs add to the
  /// caller's includes.
  /// </summary>
  public IncludeTracker Includes { get; private set; } = new IncludeTracker();
  /// <summary>
  /// Indent of the current method or accessor header. Body lines bound for the definition buffer
  /// are re-indented against it.
  /// </summary>
  public string MethodIndent { get; private set; } = "";

  private MainPass()
  {
  }

  /// <summary>
  /// Returns a copy for a nested run. The block stack, alias tables, attribute and type-name lists
  /// and the current property are replaced with the results of CloneHelper.Clone or of their own
  /// Clone, so the nested run does not work on the caller's objects for these. Every other
  /// reference field, including Output and Includes, is shared with the original because of the
  /// memberwise copy.
  /// </summary>
  public MainPass Clone
  {
    get
    {
      // MemberwiseClone copies each field as it stands, so reference fields would point at the
      // original's objects until they are replaced below.
      var copy = (MainPass)MemberwiseClone();
      copy.BlockStack = CloneHelper.Clone(BlockStack, c => c.Clone);
      copy.TypeAliases = CloneHelper.Clone(TypeAliases);
      copy.NamespaceAliases = CloneHelper.Clone(NamespaceAliases);
      copy.collectedAttributes = CloneHelper.Clone(collectedAttributes, null);
      copy.declaredTypeNames = CloneHelper.Clone(declaredTypeNames, null);
      // currentProperty is null outside properties, so it is cloned only when present.
      if (currentProperty != null)
        copy.currentProperty = currentProperty.Clone;
      copy.StaticUsings = CloneHelper.Clone(StaticUsings);
      return copy;
    }
  }

  /// <summary>
  /// Converts a fragment, such as a constructor initializer or a generated declaration, and returns
  /// only the main text; any definitions output is discarded. Given a state, the nested run
  /// continues from a clone of it and sees the caller's aliases, blocks and flags. Given null,
  /// Execute builds a fresh state whose InMethodBody comes from inMethodBody.
  /// </summary>
  public static string ConvertSnippet(string source, bool inMethodBody = true, MainPass state = null, bool trackLines = false)
  {
    try
    {
      // A null state leaves the slot empty, so the nested Execute builds a new state instead of
      // reusing an earlier one.
      sharedState = state == null ? null : state.Clone;
      string converted;
      string definitions;
      // Runs nested, without definitions and with empty file names, so Execute skips the per-file
      // setup, header tracking, note flushing and include generation.
      Execute(source, true, trackLines, inMethodBody, false, out converted, out definitions, "", "");
      return converted;
    }
    finally
    {
      // Cleared even when conversion throws, so a later nested call made without a state cannot
      // pick up this clone.
      sharedState = null;
    }
  }

  /// <summary>
  /// Converts source inside the context of the given state, forcing method-body and snippet mode on
  /// the clone. Unlike ConvertSnippet, it always tracks lines, so notes and the current indent are
  /// kept per line even though the run is nested.
  /// </summary>
  public static string ConvertSnippetWithState(string source, MainPass state)
  {
    // Without a state there is no context to convert in, so the source comes back unchanged.
    if (state == null)
      return source;
    try
    {
      sharedState = state.Clone;
      sharedState.InMethodBody = true;
      // Snippet mode makes HandleScopeExit pass false as the third argument to EmitScopeCleanup.
      sharedState.isSnippet = true;
      string converted;
      string definitions;
      Execute(source, true, true, true, false, out converted, out definitions, "", "");
      return converted;
    }
    finally
    {
      sharedState = null;
    }
  }

  /// <summary>
  /// Converts source into mainText and, when writeDefinitions is set, into definitionText holding
  /// out-of-class member definitions. isNested marks a snippet run: it reuses sharedState when one
  /// is present and skips the per-file setup, header tracking, note flushing and the include and
  /// using header. trackLines lets a nested run still open note lines and set the current indent.
  /// After a cancellation, both outputs are empty strings.
  /// </summary>
  public static void Execute(string source, bool isNested, bool trackLines, bool inMethodBody, bool writeDefinitions, out string mainText, out string definitionText, string fileName, string headerFileName)
  {
    // Set first so that the out parameters hold valid values when cancellation returns early.
    mainText = "";
    definitionText = "";
    // Start time for the profiler record written at the end of the run.
    var startTicks = Environment.TickCount;
    // Current decision on whether member bodies go to the definition buffer. It starts as
    // writeDefinitions, is turned off inside templates and is set back when a type or member
    // closes.
    var splitDefinitions = writeDefinitions;
    var mainOutput = new StringBuilder();
    var definitionOutput = new StringBuilder();
    // Set by Rewriter.RewriteMathCalls and passed to HeaderWriter.GetIncludes at the end.
    var needsHelpers = false;
    // Preprocessor text waiting to be written in front of the next definition. It is passed by
    // reference to the TemplateHelper conditional writers.
    var pendingDirectives = "";
    MainPass state;
    // A nested run continues from the state the caller handed over. A top-level run, or a nested
    // run with nothing handed over, starts from a new state.
    if (isNested && sharedState != null)
    {
      state = sharedState;
    }
    else
    {
      state = new MainPass();
      state.InMethodBody = inMethodBody;
    }
    // Pointed at this run's own main buffer even when state came from sharedState, so a nested run
    // does not append to the caller's buffer through the cloned reference.
    state.Output = mainOutput;
    // Passed to Preprocessor.Process, which receives state by reference and may replace it at
    // directives.
    var stateStack = new Stack<MainPass>();
    var contextStack = new Stack<ClassContext>();
    // Mutable on purpose: converters insert generated lines after the cursor and overwrite later
    // lines with "ignore". Because the loop rereads lines.Count on every pass, inserted lines are
    // converted in their turn.
    var lines = new List<string>(StringUtil.SplitLines(source));
    // Records each preprocessor line as it passes, so that using directives and definitions can be
    // wrapped in the same conditions.
    var directives = new DirectiveTracker();
    // Per-file setup runs only at top level: ClassContext, IndentTracker and the line pre-scan are
    // global and would be reset in the middle of a file if a snippet ran it.
    if (!isNested)
    {
      state.needsSharedFromThis = CppHelper.NeedsSharedFromThis(lines);
      ClassContext.Current.Reset(false, fileName);
      IndentTracker.Reset();
      IndentTracker.ResetClass();
      IndentTracker.SetOutput(state.Output, 0);
      LinePreScan.Scan(lines);
      MemberTables.Instance.CheckFile();
    }
    // Read once, so the profiling setting stays the same for the whole run.
    var profiling = Profiler.Enabled;
    // Starts at -1 because each pass increments it first. A continue therefore moves straight on
    // to the next line.
    int index = -1;
    while (index < lines.Count - 1)
    {
      // Returning here leaves mainText and definitionText as the empty strings set above.
      if (App.Canceled)
      {
        return;
      }
      // Only top-level runs, or nested runs asked to track lines, open a new notes line.
      if (!isNested || trackLines)
        Notes.BeginLine();
      // Per-line results that ConvertCodeLine fills in and the shared steps after it read. They
      // are declared inside the loop, so each line starts with fresh values.
      string trailingComment = "";
      var hasAttribute = false;
      string attributeText = "";
      var isOverride = false;
      var closedMethod = false;
      var isMethodDefinition = false;
      string memberInitializers = "";
      var isDeclaration = false;
      var openCaseBrace = false;
      string templateText = "";
      var isLocalFunction = false;
      var closeDoWhile = false;
      var isGetter = false;
      var isSetter = false;
      var isInline = false;
      LineKind kind = LineKind.Other;
      index++;
      // Position after which generated lines are inserted. Converters advance it with each
      // insertion, so lines added for the same source line stay in order: ExpandAutoProperty, for
      // example, puts its header at index+1, its '{' at index+2 and so on.
      var insertIndex = index;
      // Lines may still carry a carriage return from the split; it is removed so that end-of-line
      // tests see the code itself.
      string line = lines[index].TrimEnd('\r');

      // Runs the conversion pipeline for one non-blank, non-comment, non-directive line. It
      // captures line, kind and the per-line flags from the loop, so its early returns leave them
      // in whatever state they have reached. The order of steps matters: aliases are applied
      // before generic fixing, classification happens before member conversion, and aliases are
      // restored before name mapping.
      LineResult ConvertCodeLine()
      {
        // A fixed statement pushes a FixedBlock so that its '{' is swallowed in
        // HandleBlockKeyword, and PopBlock records a note and writes no closing brace for it. The
        // header itself is commented out.
        if (TextUtil.StartsWithCode(TextUtil.RemoveWhitespace(line), "fixed("))
        {
          state.InMethodBody = true;
          state.BlockStack.Push(new Block(BlockType.FixedBlock, StringUtil.GetIndent(line)));
          line = Comments.CommentOut(line);
          Notes.Add(NoteKind.NoFixedBlockEquivalent);
          return LineResult.Finish;
        }
        // An extern alias line gets a note and is written unchanged.
        if (StringUtil.StartsWithToken(line, 0, "extern alias", true, true))
        {
          Notes.Add(NoteKind.NoExternAlias);
          return LineResult.Finish;
        }
        IndentTracker.NextLine();
        // The trailing comment is taken off first so that no rewrite touches comment text; the
        // tail of the loop appends it again after the line.
        Comments.ExtractTrailingComment(ref line, out trailingComment);
        // Aliases are expanded before any conversion, so later steps see full type and namespace
        // names. The type and namespace aliases are put back near the end; the static-using
        // expansions stay.
        SyntaxFixer.ApplyAliases(ref line, state.TypeAliases);
        SyntaxFixer.ApplyAliases(ref line, state.NamespaceAliases);
        SyntaxFixer.ApplyAliases(ref line, state.StaticUsings);
        // Generic joining and name mangling are skipped for using directives without a
        // parenthesis, so the names in the directive reach TypeNameConverter.ConvertUsing
        // unchanged.
        if (!StringUtil.StartsWithToken(line, 0, "using ", true, true) || line.IndexOf('(') != -1)
        {
          GenericFixer.JoinSplitGenerics(ref line, lines, index);
          GenericFixer.NormalizeGenerics(ref line);
          NameMangler.Apply(ref line, false);
        }
        Rewriter.RewriteVerbatimStrings(ref line);
        SyntaxFixer.ProcessLine(ref line, lines, index, ref trailingComment);
        // Outside method bodies, a statement embedded on the same line is split off by
        // StatementParser; the second result is not used here.
        if (!state.InMethodBody)
        {
          StatementParser.SplitEmbeddedStatement(ref line, out _);
        }
        // Lines that start with '[' carry attributes. The statement text is recorded, and
        // TemplateHelper may keep the whole line back for output at the end of the file.
        if (StringUtil.StartsWithToken(line, 0, '[', true))
        {
          ConversionState.CurrentStatement = line;
          // A collected attribute is not written now; TemplateHelper.AppendCollected writes it
          // after the last line of a top-level run.
          if (TemplateHelper.CollectAttribute(line, fileName, state.collectedAttributes))
          {
            return LineResult.Next;
          }
          // Splits the attribute text off the line, so what stays in line is the code that follows
          // the attribute.
          AttributeParser.Extract(ref line, out attributeText);
          // An attribute standing alone on its line is dropped. A note is added for assembly and
          // module attributes, and for attributes whose next code line is a preprocessor directive
          // other than #region. The now-empty line is still written.
          if (line.Trim().Length == 0)
          {
            var compactAttribute = TextUtil.RemoveWhitespace(attributeText);
            if (StringUtil.StartsWithToken(compactAttribute, 0, "[assembly:", false, false) || StringUtil.StartsWithToken(compactAttribute, 0, "[module:", false, false))
            {
              Notes.Add(NoteKind.NoEquivalentToAttributes);
            }
            else
            {
              var nextLine = ExprUtil.NextCodeLine(lines, index + 1);
              if (nextLine > -1 && StringUtil.StartsWithToken(lines[nextLine], 0, "#", true, true) && !StringUtil.StartsWithToken(lines[nextLine], 0, "#region", true, true))
              {
                Notes.Add(NoteKind.NoEquivalentToAttributes);
              }
            }
            attributeText = "";
            return LineResult.Finish;
          }
          // The shared steps after ConvertCodeLine use this flag to add a NoEquivalentToAttributes
          // note, or to write the attribute commented out when the line was a local function.
          hasAttribute = true;
          // An AggressiveInlining attribute is not reported as lost; instead it makes
          // ConvertMethodHeader prefix the header with inline. The test looks for the name in its
          // :: form.
          if (attributeText.Contains("MethodImplOptions::AggressiveInlining"))
          {
            isInline = true;
            attributeText = "";
            hasAttribute = false;
          }
        }
        else if (!isNested)
        {
          // Top-level runs record each non-attribute line as the current statement. The
          // tuple-switch branch later comments out this recorded text.
          ConversionState.CurrentStatement = line;
        }
        SyntaxFixer.NormalizeBraces(ref line);
        // Handles braces, get, set, add and remove accessors, and keywords such as try, catch,
        // finally, else, do, checked, unchecked and unsafe. It pushes and pops blocks and may
        // switch the output buffer when a method ends.
        HandleBlockKeyword(ref line, state, out bool isBlockKeyword, out bool skipLine, isNested, mainOutput, definitionOutput, lines, index, ref insertIndex, ref trailingComment, ref splitDefinitions, writeDefinitions, ref isGetter, ref isSetter, ref isMethodDefinition, ref closedMethod, ref pendingDirectives, directives);
        // skipLine means the line has been fully handled, for example a closing brace already
        // written by Block.Close or a brace swallowed for a fixed or using block, so nothing more
        // is written for it.
        if (skipLine)
        {
          return LineResult.Next;
        }
        // A block keyword line is complete as it stands and goes straight to the shared output
        // steps.
        if (isBlockKeyword)
        {
          return LineResult.Finish;
        }
        // A lone semicolon is kept as an empty statement inside method bodies; elsewhere it
        // becomes a blank line.
        if (TextUtil.EndsWithChar(line, ';') && line.Trim() == ";")
        {
          if (!state.InMethodBody)
          {
            line = "";
          }
          return LineResult.Finish;
        }
        SyntaxFixer.FixKeywords(ref line);
        CppHelper.ConvertInitializers(ref line, lines, index);
        // LineMerger may join following source lines into this one and move insertIndex; this
        // happens before classification, so the joined text is classified as a whole.
        LineMerger.Prepare(ref line, lines, index, ref insertIndex, state);
        var isMethod = false;
        var isAutoProperty = false;
        var isField = false;
        // Inside an enum, ConvertEnumLine writes each member itself and reports the line as
        // handled. Braces and blank lines are not handled there and fall through to the normal
        // steps.
        if (state.inEnum)
        {
          ConvertEnumLine(line, state, ref trailingComment, ref hasAttribute, ref attributeText, out bool enumLineHandled);
          if (enumLineHandled)
          {
            return LineResult.Next;
          }
        }
        else if (ClassContext.Current.CurrentKind == TypeKind.InterfaceType && !state.InMethodBody)
        {
          // Interface members outside a body are classified separately: fields are converted as
          // fields, and other members become declarations without bodies.
          line = line.TrimEnd();
          // Classified with an empty class name, unlike class members, which pass the current
          // class name.
          LineKind interfaceKind = LineClassifier.Classify(line, BlockScanner.HasBody(line, lines, index), "", out bool isTupleMember);
          if (interfaceKind == LineKind.FieldDeclaration)
          {
            // A tuple field in an interface gets a note and is written without conversion.
            if (isTupleMember)
            {
              Notes.Add(NoteKind.TupleField);
              return LineResult.Finish;
            }
            SyntaxFixer.FixInterfaceField(ref line);
            DeclarationConverter.ConvertField(ref line, false);
            isField = true;
          }
          else if (interfaceKind == LineKind.MethodHeader)
          {
            // A method header without an access modifier gets public before ConvertMethodHeader
            // runs, and the public added here is removed again once conversion is done.
            if (LineClassifier.GetAccessModifier(line).Length == 0)
            {
              line = StringUtil.GetIndent(line) + Keywords.Public + " " + line.TrimStart();
            }
            ConvertMethodHeader(ref line, state, lines, index, isInline, out templateText, out isOverride, ref splitDefinitions, writeDefinitions, ref isMethodDefinition, ref memberInitializers, out bool headerSkipped, out _);
            if (headerSkipped)
            {
              return LineResult.Finish;
            }
            // Removes the public again once the header has been converted.
            line = StringUtil.ReplaceWord(line, Keywords.Public + " ", "", false, true);
            if (!isNested)
            {
              // Nested runs never track header lines, so declarations inside snippets are not
              // registered with HeaderWriter.
              HeaderWriter.Track(line, splitDefinitions, object.ReferenceEquals(state.Output, definitionOutput), state.declaredTypeNames, true);
            }
            isMethod = true;
          }
          else
          {
            // Members that LineClassifier says to skip, event accessors, tuple-returning members
            // and members with unsupported signatures are each commented out instead of converted.
            if (LineClassifier.ShouldSkip(line))
            {
              line = Comments.CommentOut(line);
              return LineResult.Finish;
            }
            if (LineClassifier.IsEventAccessor(line))
            {
              Notes.Add(NoteKind.EventCannotBeConvertedToCPlus);
              line = Comments.CommentOut(line);
              return LineResult.Finish;
            }
            if (!LineClassifier.IsTypeDeclaration(interfaceKind))
            {
              if (LineClassifier.ReturnsTuple(line))
              {
                Notes.Add(NoteKind.TupleReturningMethod);
                line = Comments.CommentOut(line);
                return LineResult.Finish;
              }
              if (LineClassifier.HasUnsupportedSignature(line))
              {
                Notes.Add(NoteKind.UnsupportedSignature);
                line = Comments.CommentOut(line);
                return LineResult.Finish;
              }
              // BeginMember and EndMember bracket the header conversion so that ClassContext knows
              // which member the converter is working on.
              ClassContext.Current.BeginMember(line);
              SyntaxFixer.CheckUnsupportedMember(ref line, out bool unsupportedMember);
              if (unsupportedMember)
              {
                return LineResult.Finish;
              }
              MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType memberBlockType, "", false, false, true, false, out templateText, false, out isOverride, false, false, out _, out _, out _, out _, out _);
              ClassContext.Current.EndMember();
              string memberName = LineClassifier.GetMethodName(line);
              string accessModifier = LineClassifier.GetAccessModifier(line);
              // Rebuilds the declaration as pure virtual. The access modifier is moved to the
              // front (public when there is none), virtual is added unless the member is a
              // template, and the trailing ';' is removed before " = 0;" is appended. Example:
              // void Run(); with no modifier and no template becomes public virtual void Run() =
              // 0;. C++ does not allow virtual member function templates.
              if (accessModifier.Length > 0)
              {
                line = StringUtil.ReplaceWord(line, accessModifier + " ", "", false, true);
                if (templateText.Length == 0)
                {
                  line = StringUtil.GetIndent(line) + accessModifier + " " + Keywords.Virtual + " " + line.TrimStart().TrimEnd(';');
                }
                else
                {
                  line = StringUtil.GetIndent(line) + accessModifier + " " + line.TrimStart().TrimEnd(';');
                }
              }
              else if (templateText.Length == 0)
              {
                line = StringUtil.GetIndent(line) + Keywords.Public + " " + Keywords.Virtual + " " + line.TrimStart().TrimEnd(';');
              }
              else
              {
                line = StringUtil.GetIndent(line) + Keywords.Public + " " + line.TrimStart().TrimEnd(';');
              }
              // Property declarations do not get " = 0;"; only method-like members do, and only
              // they are checked for a rename.
              if (memberBlockType != BlockType.PropertyBlock)
              {
                line += " = 0;";
                // When the symbol table reports a renamed method, only the text name( is replaced,
                // so other uses of the same word on the line are left alone.
                if (SymbolTable.Current.TryGetRenamedMethod(out string renamedMember))
                {
                  line = StringUtil.ReplaceWord(line, memberName + "(", renamedMember + "(", false, true);
                }
              }
              if (!isNested)
              {
                HeaderWriter.Track(line, splitDefinitions, object.ReferenceEquals(state.Output, definitionOutput), state.declaredTypeNames, true);
              }
              // The interface classification picks the kind used by the rest of the pipeline: an
              // automatic property stays a property, and anything else is treated as a method
              // header.
              if (interfaceKind == LineKind.AutomaticProperty)
              {
                isAutoProperty = true;
              }
              else
              {
                isMethod = true;
              }
            }
          }
        }
        // Kinds chosen in the interface branch skip the general classification below.
        if (isField)
        {
          kind = LineKind.FieldDeclaration;
        }
        else if (isMethod)
        {
          kind = LineKind.MethodHeader;
        }
        else if (isAutoProperty)
        {
          kind = LineKind.AutomaticProperty;
        }
        else
        {
          // Lines inside method bodies and blank lines are always treated as statements (Other);
          // only declaration-level lines are classified.
          line = line.TrimEnd();
          if (state.InMethodBody || line.Trim().Length == 0)
          {
            kind = LineKind.Other;
          }
          else
          {
            // HasBody looks ahead in lines to tell declarations with a body from those without,
            // which guides the classification.
            var hasBody = BlockScanner.HasBody(line, lines, index);
            kind = LineClassifier.Classify(line, hasBody, ClassContext.Current.GetClassName(), out bool isTupleField);
            // With the ConvertAutoProperties option, an automatic property becomes a plain field
            // unless it has a private setter or getter. Those keep the property form so that
            // access can differ between reading and writing.
            if (kind == LineKind.AutomaticProperty && Options.General.ConvertAutoProperties && TextUtil.IndexOfText(line, "private set") == -1 && TextUtil.IndexOfText(line, "private get") == -1)
            {
              PropertyConverter.ConvertToField(ref line, ref kind, ClassContext.Current.TypeName);
            }
            switch (kind)
            {
              // A partial method definition loses its partial keyword and gets a note, then passes
              // the same tuple, signature and skip checks as an abstract method before its header
              // is converted.
              case LineKind.PartialMethodDefinition:
                {
                  Notes.Add(NoteKind.PartialMethods);
                  line = StringUtil.ReplaceWord(line, "partial ", "", false, true);
                  if (LineClassifier.ReturnsTuple(line))
                  {
                    Notes.Add(NoteKind.TupleReturningMethod);
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  if (LineClassifier.HasUnsupportedSignature(line))
                  {
                    Notes.Add(NoteKind.UnsupportedSignature);
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  ClassContext.Current.BeginMember(line);
                  // The true argument in this position is passed only for partial and abstract
                  // headers; the ordinary method path goes through ConvertMethodHeader instead.
                  MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType partialBlockType, ClassContext.Current.GetClassName(), true, false, false, false, out templateText, false, out isOverride, false, false, out _, out _, out _, out _, out _);
                  ClassContext.Current.EndMember();
                  string partialName = LineClassifier.GetMethodName(line);
                  if (SymbolTable.Current.TryGetRenamedMethod(out string renamedPartial))
                  {
                    line = StringUtil.ReplaceWord(line, partialName + "(", renamedPartial + "(", false, true);
                  }
                  break;
                }
              // Abstract methods have no body, so they are converted here without opening a block.
              case LineKind.AbstractMethodHeader:
                {
                  if (LineClassifier.ReturnsTuple(line))
                  {
                    Notes.Add(NoteKind.TupleReturningMethod);
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  if (LineClassifier.HasUnsupportedSignature(line))
                  {
                    Notes.Add(NoteKind.UnsupportedSignature);
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  ClassContext.Current.BeginMember(line);
                  MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType abstractBlockType, ClassContext.Current.GetClassName(), true, false, false, false, out templateText, false, out isOverride, false, false, out _, out _, out _, out _, out _);
                  ClassContext.Current.EndMember();
                  // Property declarations keep their names, so only method-like abstract members
                  // are checked for a rename.
                  if (abstractBlockType != BlockType.PropertyBlock)
                  {
                    string abstractName = LineClassifier.GetMethodName(line);
                    if (SymbolTable.Current.TryGetRenamedMethod(out string renamedAbstract))
                    {
                      line = StringUtil.ReplaceWord(line, abstractName + "(", renamedAbstract + "(", false, true);
                    }
                  }
                  break;
                }
              // An automatic property that stays a property is expanded into a full get/set
              // property written on new lines after this one. The original line is then not
              // written, and notes are flushed here so that they appear before the expansion.
              case LineKind.AutomaticProperty:
                {
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  ExpandAutoProperty(ref line, lines, ref insertIndex, out bool expanded);
                  if (expanded)
                  {
                    Notes.Flush(state.Output);
                    return LineResult.Next;
                  }
                  break;
                }
              // A P/Invoke-style declaration becomes a __declspec(dllimport) declaration. Example:
              // static extern int Beep(int f) becomes __declspec(dllimport) static int Beep(int
              // f); after header conversion, with the extern keyword dropped in either order.
              case LineKind.APIDeclaration:
                {
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType apiBlockType, "", false, false, false, false, out templateText, false, out isOverride, StringUtil.IndexOfWord(line, Keywords.Static, 0, true) > -1, false, out _, out _, out _, out _, out _);
                  line = StringUtil.ReplaceWord(line, Keywords.Static + " " + Keywords.Extern, Keywords.Static, false, true);
                  line = StringUtil.ReplaceWord(line, Keywords.Extern + " " + Keywords.Static, Keywords.Static, false, true);
                  line += ";";
                  line = StringUtil.GetIndent(line) + "__declspec(dllimport) " + line.TrimStart();
                  // Its attribute text, which typically names the library, is written commented
                  // out after a DllImportConversion note, and hasAttribute is cleared so that the
                  // generic attribute note is not added as well.
                  if (attributeText.Length > 0)
                  {
                    Notes.AddTo(state.Output, NoteKind.DllImportConversion);
                    state.Output.Append("\r\n" + Comments.CommentOut(attributeText.TrimStart()));
                    hasAttribute = false;
                    attributeText = "";
                  }
                  string apiName = LineClassifier.GetMethodName(line);
                  // Whether the declaration is private is passed to NameMapper, which may map the
                  // function name.
                  bool isPrivateApi = StringUtil.IndexOfWord(line, "private", 0, true) > -1;
                  if (NameMapper.TryMapFunction(apiName, isPrivateApi, out string mappedApiName))
                  {
                    line = StringUtil.ReplaceWord(line, apiName + "(", mappedApiName + "(", false, true);
                  }
                  break;
                }
              // A delegate declaration becomes a std::function alias. Its name is recorded as a
              // declared type, the header is converted, the name is removed before the parameter
              // list and delegate is replaced. Example: delegate void Handler(int x) becomes using
              // Handler = std::function<void (int x)>;.
              case LineKind.DelegateDeclaration:
                {
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  var delegateName = LineClassifier.GetDelegateName(line);
                  // Nested delegates are recorded with their enclosing type's qualified name and a
                  // dot in front.
                  state.declaredTypeNames.Add((ClassContext.Current.QualifiedName.Length > 0 ? ClassContext.Current.QualifiedName + "." : "") + delegateName);
                  ClassContext.Current.BeginMember(line);
                  MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType delegateBlockType, ClassContext.Current.GetClassName(), false, false, false, false, out templateText, true, out isOverride, StringUtil.IndexOfWord(line, Keywords.Static, 0, true) > -1, false, out _, out _, out _, out _, out _);
                  ClassContext.Current.EndMember();
                  // Without a parameter list the name is not removed.
                  int parenIndex = line.IndexOf('(');
                  if (parenIndex > -1)
                  {
                    var nameIndex = TextUtil.LastIndexOfBefore(line, delegateName, parenIndex);
                    line = line.Remove(nameIndex, delegateName.Length);
                  }
                  line = StringUtil.ReplaceWord(line, "delegate ", "using " + delegateName + " = std::function<", false, true);
                  line = line.TrimEnd() + ">;";
                  break;
                }
              // A method header with a body. Tuple-returning methods and unsupported signatures
              // are commented out (the whole block when there is a body), and everything else goes
              // through ConvertMethodHeader.
              case LineKind.MethodHeader:
                {
                  if (LineClassifier.ReturnsTuple(line))
                  {
                    BlockScanner.CommentOutBlock(ref line, lines, index);
                    Notes.Add(NoteKind.TupleReturningMethod);
                    return LineResult.Finish;
                  }
                  if (LineClassifier.HasUnsupportedSignature(line))
                  {
                    if (hasBody)
                    {
                      BlockScanner.CommentOutBlock(ref line, lines, index);
                    }
                    else
                    {
                      line = Comments.CommentOut(line);
                    }
                    Notes.Add(NoteKind.UnsupportedSignature);
                    return LineResult.Finish;
                  }
                  ConvertMethodHeader(ref line, state, lines, index, isInline, out templateText, out isOverride, ref splitDefinitions, writeDefinitions, ref isMethodDefinition, ref memberInitializers, out bool methodSkipped, out bool staticConstructorHandled);
                  // A static constructor has already been handed to CppHelper, so its header line
                  // is not written.
                  if (staticConstructorHandled)
                  {
                    return LineResult.Next;
                  }
                  if (methodSkipped)
                  {
                    return LineResult.Finish;
                  }
                  break;
                }
              // A class header. The class name is registered, the header is converted, a
              // ClassBlock is pushed and ClassContext begins the type; the template prefix, base
              // list and enable_shared_from_this base are then added as the options require.
              case LineKind.ClassHeader:
                {
                  IndentTracker.ResetClass();
                  if (LineClassifier.ShouldSkip(line))
                  {
                    BlockScanner.CommentOutBlock(ref line, lines, index);
                    return LineResult.Finish;
                  }
                  string className = LineClassifier.GetClassName(line);
                  LineClassifier.RegisterTypeName(line, className);
                  LineClassifier.GetTypeParameterConstraints(line, out List<string> classTypeParameters, out Dictionary<string, List<string>> classConstraints);
                  // Access modifiers are tracked per class, so the last one written in an outer
                  // type must not carry over into this class.
                  state.currentAccessModifier = "";
                  List<string> classTypeParameterNames = new List<string>();
                  CppHelper.SetCurrentTypeName(className);
                  // Depth zero means the class is not nested in another type; the header converter
                  // receives this.
                  bool isTopLevelClass = ClassContext.Current.Depth == 0;
                  TypeHeaderConverter.ConvertClass(ref line, className, isTopLevelClass, out string baseTypeText, out bool isStaticClass, out bool isAbstractClass, out string classTemplateParameters, classTypeParameterNames, out string classBaseList);
                  // Pushed with the header's indent; the block waits for its '{', which
                  // HandleBlockKeyword uses to insert pending members.
                  state.BlockStack.Push(new Block(BlockType.ClassBlock, StringUtil.GetIndent(line)));
                  ExprUtil.SplitBaseType(baseTypeText, out string baseName, out string baseTypeArguments);
                  // The number of base type arguments lets the symbol table find the right generic
                  // overload of the base type.
                  int baseTypeArgumentCount = GenericArgs.Count(baseTypeArguments);
                  string classTemplate;
                  // Type parameters become a template<typename ...> prefix through
                  // ConvertTypeParameters; any trailing constraint text is kept and checked for
                  // "where " below.
                  if (classTemplateParameters.Length > 0)
                  {
                    classTemplate = ConvertTypeParameters(classTemplateParameters);
                  }
                  else
                  {
                    classTemplate = "";
                  }
                  MemberTables.Instance.NoteConflict(className);
                  ClassContext.Current.BeginType(className, classTypeParameters, classConstraints, TypeKind.ClassType, isStaticClass, isAbstractClass, classTypeParameterNames, false, classTemplate);
                  TypeRecord currentType = SymbolTable.Current.CurrentType;
                  // When the type uses lock and no lock field name is known, a std::mutex field
                  // declaration is inserted just after the class's '{' when UseMutexLocks is on,
                  // followed by a blank line when more code follows. The blank line is inserted
                  // first, so the field line ends up above it. The inserted lines are C# text and
                  // are converted when the loop reaches them.
                  if (currentType != null && currentType.UsesLock)
                  {
                    int openBraceLine = ExprUtil.NextCodeLine(lines, index + 1);
                    if (openBraceLine > -1 && StringUtil.StartsWithToken(lines[openBraceLine], 0, '{', true) && CppHelper.LockFieldName.Length == 0)
                    {
                      if (ExprUtil.NextCodeLine(lines, openBraceLine + 1) > -1)
                      {
                        lines.Insert(openBraceLine + 1, "");
                      }
                      if (Options.Cpp.UseMutexLocks)
                      {
                        lines.Insert(openBraceLine + 1, StringUtil.GetIndent(line) + Preprocessor.IndentUnit + "private std::mutex lock_object;");
                      }
                    }
                  }
                  TemplateHelper.CheckSpecialization(ref line, out bool isSpecialization);
                  // The template prefix is written on its own line before the class line:
                  // template<> for a specialization, otherwise the converted template parameters.
                  if (classTemplateParameters.Length > 0 || isSpecialization)
                  {
                    if (isSpecialization)
                    {
                      state.Output.Append("\r\n" + StringUtil.GetIndent(line) + "template<>");
                    }
                    else
                    {
                      state.Output.Append("\r\n" + StringUtil.GetIndent(line) + classTemplate);
                      // Constraint text needs either the concepts or the type-traits header,
                      // depending on UseConcepts.
                      if (StringUtil.IndexOfWord(classTemplate, "where ", 0, true) > -1)
                      {
                        if (Options.Cpp.UseConcepts)
                        {
                          state.Includes.AddConcepts();
                        }
                        else
                        {
                          state.Includes.AddTypeTraits();
                        }
                      }
                    }
                    // With SeparateTemplates, a template keeps its member bodies inside the class,
                    // so splitting stops until the type closes.
                    if (Options.Cpp.SeparateTemplates)
                    {
                      splitDefinitions = false;
                    }
                  }
                  else if (Options.Cpp.SeparateTemplates)
                  {
                    // A non-template class nested inside a template stays unsplit; otherwise
                    // splitting returns to what the caller asked for.
                    if (ClassContext.Current.IsTemplate)
                    {
                      splitDefinitions = false;
                    }
                    else
                    {
                      splitDefinitions = writeDefinitions;
                    }
                  }
                  ClassContext.Current.SetBaseClass(baseName, baseTypeArguments);
                  ClassContext.Current.SetBaseTypeArgumentCount(baseName, baseTypeArgumentCount);
                  ClassContext.Current.SetTypeParameters(classTypeParameterNames);
                  // The base type's C++ name comes from the symbol table when the base is known,
                  // and otherwise is the name as written.
                  TypeRecord baseType = SymbolTable.Current.FindType(baseName, baseTypeArgumentCount);
                  string baseCppName;
                  if (baseType != null)
                  {
                    baseCppName = baseType.CppName;
                  }
                  else
                  {
                    baseCppName = baseName;
                  }
                  // When the base is the enclosing class, CppHelper adjusts the base initializer
                  // and may change the trailing comment.
                  if (baseCppName.Length > 0 && ClassContext.Current.OuterClassName == baseCppName)
                  {
                    CppHelper.ConvertBaseInitializer(ref trailingComment);
                  }
                  state.declaredTypeNames.Add(ClassContext.Current.QualifiedName);
                  // The converted base list is appended after " : ". With smart pointers,
                  // reference types also gain a public std::enable_shared_from_this base naming
                  // the class and its template parameters; in snippets this happens only when the
                  // file needs it.
                  if (classBaseList.Length > 0)
                  {
                    var baseList = ConvertBaseList(classBaseList);
                    line = line + " : " + baseList;
                    if (Options.Cpp.UseSmartPointers && ClassContext.Current.IsReferenceType && (!ConversionState.IsSnippet || state.needsSharedFromThis))
                    {
                      line = line + ", public std::enable_shared_from_this<" + className + classTemplateParameters + ">";
                      state.Includes.AddMemory();
                    }
                  }
                  else if (Options.Cpp.UseSmartPointers && !isStaticClass)
                  {
                    // Without a base list, every non-static class under smart pointers gets
                    // enable_shared_from_this as its only base, subject to the same snippet rule;
                    // the memory header is added with it.
                    if (!ConversionState.IsSnippet || state.needsSharedFromThis)
                    {
                      line = line + " : public std::enable_shared_from_this<" + className + classTemplateParameters + ">";
                      state.Includes.AddMemory();
                    }
                  }
                  // The class, its base and its type parameters are registered with NameMangler so
                  // that later lines resolve these names.
                  NameMangler.RegisterType(className, GenericArgs.Join(classTypeParameters));
                  if (baseName.Length > 0)
                  {
                    NameMangler.RegisterType(baseName, baseTypeArguments);
                  }
                  if (classTypeParameterNames != null)
                  {
                    NameMangler.RegisterTypeParameters(classTypeParameterNames);
                  }
                  // Mapping is applied last, so the base list and template text are built from the
                  // original class name.
                  if (NameMapper.TryMapType(className, out string mappedClassName))
                  {
                    line = StringUtil.ReplaceWord(line, className, mappedClassName, false, true);
                  }
                  break;
                }
              // A struct header. It is handled like a class, except that it has no static or
              // abstract flags and no enable_shared_from_this base, and a readonly struct marks
              // the context read-only so its methods get const.
              case LineKind.StructureHeader:
                {
                  IndentTracker.ResetClass();
                  if (LineClassifier.ShouldSkip(line))
                  {
                    BlockScanner.CommentOutBlock(ref line, lines, index);
                    return LineResult.Finish;
                  }
                  string structName = LineClassifier.GetStructName(line);
                  LineClassifier.RegisterTypeName(line, structName);
                  LineClassifier.GetTypeParameterConstraints(line, out List<string> structTypeParameters, out Dictionary<string, List<string>> structConstraints);
                  // Detected before the header is converted, while the readonly keyword is still
                  // in the line.
                  bool isReadOnlyStruct = StringUtil.IndexOfWord(line, "readonly struct", 0, true) > -1;
                  state.currentAccessModifier = "";
                  List<string> structTypeParameterNames = new List<string>();
                  CppHelper.SetCurrentTypeName(structName);
                  bool isTopLevelStruct = ClassContext.Current.Depth == 0;
                  TypeHeaderConverter.ConvertStruct(ref line, structName, isTopLevelStruct, out string structTemplateParameters, structTypeParameterNames, out string structBaseList);
                  string structTemplate = "";
                  if (structTemplateParameters.Length > 0)
                  {
                    structTemplate = ConvertTypeParameters(structTemplateParameters);
                    state.Output.Append("\r\n" + StringUtil.GetIndent(line) + structTemplate);
                    if (StringUtil.IndexOfWord(structTemplate, "where ", 0, true) > -1)
                    {
                      if (Options.Cpp.UseConcepts)
                      {
                        state.Includes.AddConcepts();
                      }
                      else
                      {
                        state.Includes.AddTypeTraits();
                      }
                    }
                    if (Options.Cpp.SeparateTemplates)
                    {
                      splitDefinitions = false;
                    }
                  }
                  else if (Options.Cpp.SeparateTemplates)
                  {
                    if (ClassContext.Current.IsTemplate)
                    {
                      splitDefinitions = false;
                    }
                    else
                    {
                      splitDefinitions = writeDefinitions;
                    }
                  }
                  // Unlike the class branch, the block is pushed after the template prefix has
                  // been written.
                  state.BlockStack.Push(new Block(BlockType.StructBlock, StringUtil.GetIndent(line)));
                  ClassContext.Current.BeginType(structName, structTypeParameters, structConstraints, TypeKind.DotNetStructType, false, false, structTypeParameterNames, true, structTemplate);
                  ClassContext.Current.SetTypeParameters(structTypeParameterNames);
                  // A read-only context makes ConvertMethodHeader append const to non-static,
                  // non-constructor methods.
                  if (isReadOnlyStruct)
                  {
                    ClassContext.Current.MarkReadOnly();
                  }
                  state.declaredTypeNames.Add(ClassContext.Current.QualifiedName);
                  if (structBaseList.Length > 0)
                  {
                    structBaseList = ConvertBaseList(structBaseList);
                    line = line + " : " + structBaseList;
                  }
                  if (NameMapper.TryMapType(structName, out string mappedStructName))
                  {
                    line = StringUtil.ReplaceWord(line, structName, mappedStructName, false, true);
                  }
                  break;
                }
              // An interface header. Its block is pushed and the type begun as abstract with no
              // template text, and its members are converted by the interface branch above until
              // it closes.
              case LineKind.InterfaceHeader:
                {
                  state.currentAccessModifier = "";
                  // Type parameters and constraints are read before the skip check, so they are
                  // available even though a skipped interface does not use them.
                  LineClassifier.GetTypeParameterConstraints(line, out List<string> interfaceTypeParameters, out Dictionary<string, List<string>> interfaceConstraints);
                  if (LineClassifier.ShouldSkip(line))
                  {
                    BlockScanner.CommentOutBlock(ref line, lines, index);
                    return LineResult.Finish;
                  }
                  string interfaceName = LineClassifier.GetInterfaceName(line);
                  CppHelper.SetCurrentTypeName(interfaceName);
                  bool isTopLevelInterface = ClassContext.Current.Depth == 0;
                  TypeHeaderConverter.ConvertInterface(ref line, interfaceName, isTopLevelInterface, out string interfaceTemplateParameters, out string interfaceBaseList);
                  if (interfaceTemplateParameters.Length > 0)
                  {
                    var interfaceTemplate = ConvertTypeParameters(interfaceTemplateParameters);
                    state.Output.Append("\r\n" + StringUtil.GetIndent(line) + interfaceTemplate);
                    if (StringUtil.IndexOfWord(interfaceTemplate, "where ", 0, true) > -1)
                    {
                      if (Options.Cpp.UseConcepts)
                      {
                        state.Includes.AddConcepts();
                      }
                      else
                      {
                        state.Includes.AddTypeTraits();
                      }
                    }
                  }
                  state.BlockStack.Push(new Block(BlockType.InterfaceBlock, StringUtil.GetIndent(line)));
                  ClassContext.Current.BeginType(interfaceName, interfaceTypeParameters, interfaceConstraints, TypeKind.InterfaceType, false, true, new List<string>(), false, "");
                  state.declaredTypeNames.Add(ClassContext.Current.QualifiedName);
                  if (interfaceBaseList.Length > 0)
                  {
                    interfaceBaseList = ConvertBaseList(interfaceBaseList);
                    line = line + " : " + interfaceBaseList;
                  }
                  if (NameMapper.TryMapType(interfaceName, out string mappedInterfaceName))
                  {
                    line = StringUtil.ReplaceWord(line, interfaceName, mappedInterfaceName, false, true);
                  }
                  break;
                }
              // Records are not converted: the header, and its body when it has one, are commented
              // out with a note.
              case LineKind.RecordHeader:
                {
                  Notes.Add(NoteKind.RecordsNotConverted);
                  if (hasBody)
                  {
                    BlockScanner.CommentOutBlock(ref line, lines, index);
                    return LineResult.Finish;
                  }
                  line = Comments.CommentOut(line);
                  return LineResult.Finish;
                }
              // An enum header sets inEnum, so the following lines go to ConvertEnumLine until the
              // closing brace clears it; its name is recorded as a declared type under the
              // enclosing type.
              case LineKind.EnumHeader:
                {
                  state.inEnum = true;
                  state.CurrentEnumName = LineClassifier.GetEnumName(line);
                  TypeHeaderConverter.ConvertEnum(ref line, state.CurrentEnumName);
                  state.BlockStack.Push(new Block(BlockType.EnumBlock, StringUtil.GetIndent(line)));
                  state.declaredTypeNames.Add((ClassContext.Current.QualifiedName.Length > 0 ? ClassContext.Current.QualifiedName + "." : "") + state.CurrentEnumName);
                  break;
                }
              // Field-like events may span several lines, so they are joined before the skip
              // check. ConvertEvent writes the final form, and the general steps below are
              // skipped.
              case LineKind.EventDeclaration:
                {
                  SyntaxFixer.JoinEventDeclaration(ref line, lines, index);
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  ConvertEvent(ref line);
                  return LineResult.Finish;
                }
              // Events with custom add and remove accessors are commented out whole with a note.
              case LineKind.CustomEventHeader:
                {
                  Notes.Add(NoteKind.EventCannotBeConvertedToCPlus);
                  BlockScanner.CommentOutBlock(ref line, lines, index);
                  return LineResult.Finish;
                }
              // A field declaration. It is marked as a declaration for the expression converters
              // further on, then stripped of modifiers, its name is noted for conflicts, and it is
              // converted by DeclarationConverter.
              case LineKind.FieldDeclaration:
                {
                  if (LineClassifier.ShouldSkip(line))
                  {
                    line = Comments.CommentOut(line);
                    return LineResult.Finish;
                  }
                  isDeclaration = true;
                  // A fixed-size buffer such as fixed int data[4]; only loses the fixed keyword
                  // and skips the rest of the field conversion.
                  if (StringUtil.IndexOfWord(line, "fixed", 0, true) > -1 && TextUtil.EndsWithChar(line.TrimEnd(';', ' '), ']'))
                  {
                    line = StringUtil.ReplaceWord(line, "fixed ", "", false, true);
                    return LineResult.Finish;
                  }
                  // Tuple-typed fields get a note and are written unconverted.
                  if (isTupleField)
                  {
                    Notes.Add(NoteKind.TupleField);
                    return LineResult.Finish;
                  }
                  SyntaxFixer.StripModifiers(ref line, out _);
                  if (StringUtil.IndexOfWord(line, Keywords.Static, 0, true) > -1)
                  {
                    // Static fields are passed to CppHelper, which may insert lines after
                    // insertIndex.
                    CppHelper.ConvertStaticField(ref line, ref insertIndex, lines);
                  }
                  // The field's name is the last identifier before any '=' with the ';' removed.
                  // Example: int count = 0; gives count.
                  MemberTables.Instance.NoteConflict(Identifiers.LastIdentifier(line.Split('=')[0].TrimEnd().TrimEnd(';'), -1));
                  DeclarationConverter.ConvertField(ref line, false);
                  break;
                }
              case LineKind.UsingDirective:
                {
                  // A using directive is converted into alias tables or a C++ using or typedef
                  // line. extraUsing holds any second line that the conversion produced.
                  TypeNameConverter.ConvertUsing(ref line, state.TypeAliases, state.NamespaceAliases, state.StaticUsings, out bool ignoreUsing, out _, out bool isNamespaceUsing, out string extraUsing);
                  // Ignored directives produce no output at all.
                  if (ignoreUsing)
                  {
                    line = "ignore";
                    return LineResult.Next;
                  }
                  // Directives that TemplateHelper ignores are dropped as well, including when
                  // only the extra line is ignored.
                  if (TemplateHelper.IsIgnoredUsing(line) || TemplateHelper.IsIgnoredUsing(extraUsing))
                  {
                    return LineResult.Next;
                  }
                  // Namespace usings are tracked for the header even when they are later skipped.
                  if (isNamespaceUsing)
                  {
                    HeaderWriter.Track(line, splitDefinitions, object.ReferenceEquals(state.Output, definitionOutput), state.declaredTypeNames, false);
                  }
                  bool skipUsing = false;
                  // When definitions are split, a namespace using or typedef whose name the symbol
                  // table reports as unused in this file is left out of the main output. It is
                  // still copied into the definition buffer below.
                  if (splitDefinitions && isNamespaceUsing && !StringUtil.StartsWithToken(line, 0, Comments.DocCommentPrefix, true, true))
                  {
                    if (StringUtil.StartsWithToken(line, 0, "typedef", true, true))
                    {
                      // The typedef's name is the first word after typedef, read with :: turned
                      // back into dots.
                      string typedefName = Identifiers.FirstWord(line.Replace("::", ".").TrimStart().Substring("typedef".Length), 0);
                      if (!SymbolTable.Current.IsNamespaceUsed(typedefName, fileName))
                      {
                        skipUsing = true;
                      }
                    }
                    else if (StringUtil.StartsWithToken(line, 0, "using", true, true))
                    {
                      // For a using line, the checked name is the last identifier with :: turned
                      // back into dots.
                      string usedNamespace = Identifiers.LastIdentifier(line.Replace("::", ".").TrimEnd(';', ' '), -1);
                      if (!SymbolTable.Current.IsNamespaceUsed(usedNamespace, fileName))
                      {
                        skipUsing = true;
                      }
                    }
                  }
                  // The directive and its extra line are copied into the definitions, wrapped in
                  // the preprocessor conditions that are currently open.
                  if (splitDefinitions && !StringUtil.StartsWithToken(line, 0, Comments.LineCommentPrefix, true, true))
                  {
                    TemplateHelper.BeginConditional(definitionOutput, directives);
                    definitionOutput.Append("\r\n" + line);
                    if (extraUsing.Length > 0)
                    {
                      definitionOutput.Append("\r\n" + extraUsing);
                    }
                    TemplateHelper.EndConditional(definitionOutput, directives);
                  }
                  // The extra line goes to the main output before the directive, and it is written
                  // even when the directive itself is skipped.
                  if (extraUsing.Length > 0)
                  {
                    state.Output.Append("\r\n" + extraUsing);
                  }
                  if (skipUsing)
                  {
                    return LineResult.Next;
                  }
                  NameMapper.Apply(ref line);
                  return LineResult.Finish;
                }
              // A namespace line. The name is the text after namespace, ClassContext and
              // NameMapper are updated and a NamespaceBlock is pushed; dots in the written line
              // become ::.
              case LineKind.NamespaceStatement:
                {
                  state.currentNamespace = line.Trim().Substring("namespace".Length).Trim();
                  ClassContext.Current.EnterNamespace(state.currentNamespace);
                  if (NameMapper.Mode != NameMappingMode.None)
                  {
                    NameMapper.SetNamespace(ClassContext.Current.NamespaceName);
                  }
                  state.BlockStack.Push(new Block(BlockType.NamespaceBlock, StringUtil.GetIndent(line)));
                  line = line.Replace(".", "::");
                  // When definitions are split, the namespace is opened in the definition buffer
                  // too, so the definitions sit in the same namespace. A nested namespace is
                  // separated by one line break and an outer one by two.
                  if (!splitDefinitions)
                  {
                    return LineResult.Finish;
                  }
                  var separator = (ClassContext.Current.NamespaceDepth > 1 ? "\r\n" : "\r\n\r\n");
                  definitionOutput.Append(separator + line + "\r\n" + StringUtil.GetIndent(line) + "{");
                  return LineResult.Finish;
                }
            }
          }
        }
        // Literal fixes apply to statements and field initializers but not to member headers.
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          SyntaxFixer.FixLiterals(ref line);
        }
        if (kind == LineKind.Other)
        {
          // Object and anonymous-type initializers are rewritten first, because they may replace
          // the line and insert assignment lines that later steps must see.
          ConvertObjectInitializer(ref line, lines, ref insertIndex, state, isNested);
          SyntaxFixer.FixExpressions(ref line);
          // with-expressions have no conversion; the line is commented out with a note.
          if (StringUtil.IndexOfWord(line, "with {", 0, true) > -1 || StringUtil.IndexOfWord(line, "with{", 0, true) > -1)
          {
            Notes.Add(NoteKind.WithExpressions);
            line = Comments.CommentOut(line);
            return LineResult.Finish;
          }
          bool isTupleDeclaration = false;
          bool isLocalDeclaration;
          // Only lines inside method bodies can be local declarations; isTupleDeclaration tells
          // when the declaration is a tuple.
          if (state.InMethodBody && ExprUtil.IsLocalDeclaration(line, out isTupleDeclaration))
          {
            isLocalDeclaration = true;
          }
          else
          {
            isLocalDeclaration = false;
          }
          // Called for every statement, declaration or not, before modifiers are stripped.
          SymbolTable.Current.ConvertDeclaration(ref line, isLocalDeclaration);
          SyntaxFixer.StripModifiers(ref line, out _);
          if (isLocalDeclaration)
          {
            isDeclaration = true;
            if (isTupleDeclaration)
            {
              Notes.Add(NoteKind.TupleVariable);
              return LineResult.Finish;
            }
            // Local declarations are converted by DeclarationConverter, and the control-statement
            // branches below are skipped for them.
            DeclarationConverter.ConvertLocal(ref line, state, lines, index);
          }
          else if (StatementParser.IsIf(line))
          {
            state.InMethodBody = true;
            BlockScanner.NormalizeBraces(lines, index);
            state.BlockStack.Push(new Block(BlockType.IfBlock, StringUtil.GetIndent(line)));
          }
          else if (StatementParser.IsElseIf(line))
          {
            state.InMethodBody = true;
            state.BlockStack.Push(new Block(BlockType.ElseIfBlock, StringUtil.GetIndent(line)));
          }
          else if (StatementParser.IsFor(line))
          {
            state.InMethodBody = true;
            BlockScanner.NormalizeBraces(lines, index);
            // Receives the stack count before the ForBlock is pushed; ConvertForInitializer
            // registers its variables at that count plus one, which is the loop block's own depth.
            ConvertForInitializer(ref line, state.BlockStack.Count);
            Block forBlock = new Block(BlockType.ForBlock, StringUtil.GetIndent(line));
            state.BlockStack.Push(forBlock);
          }
          else if (LineClassifier.IsForEach(line, out bool isAwaitForEach))
          {
            state.InMethodBody = true;
            // await foreach has no C++ equivalent. The await keyword is removed so that the loop
            // can be converted, a note is added, and then await is put back in front of the
            // converted line.
            if (isAwaitForEach)
            {
              line = StringUtil.ReplaceWord(line, "await ", "", false, true);
              Notes.Add(NoteKind.NoEquivalentToAwait);
            }
            BlockScanner.NormalizeBraces(lines, index);
            ConvertForEach(ref line, state.BlockStack.Count);
            Block forEachBlock = new Block(BlockType.ForEachBlock, StringUtil.GetIndent(line));
            state.BlockStack.Push(forEachBlock);
            if (isAwaitForEach)
            {
              line = StringUtil.GetIndent(line) + "await " + line.TrimStart();
            }
          }
          else if (StatementParser.IsWhile(line, out bool isWhileHeader, out bool isDoWhileEnd))
          {
            state.InMethodBody = true;
            if (isWhileHeader)
            {
              // A while header ending in ';' has an empty body. A line holding only ';' is
              // inserted below it as the body, and the header loses its ';' so that the braces are
              // normalized around that body.
              if (TextUtil.EndsWithChar(line, ';'))
              {
                lines.Insert(index + 1, StringUtil.GetIndent(line) + Preprocessor.IndentUnit + ";");
                line = line.TrimEnd(';');
              }
              BlockScanner.NormalizeBraces(lines, index);
              CppHelper.GetWhileCondition(line, out string whileCondition);
              // The condition is stored with the block.
              Block whileBlock = new Block(BlockType.WhileBlock, StringUtil.GetIndent(line), whileCondition);
              state.BlockStack.Push(whileBlock);
            }
            else if (isDoWhileEnd && state.BlockStack.Count > 0 && state.BlockStack.Peek().Type == BlockType.DoWhileBlock)
            {
              // The while that ends a do block is written as usual and then closes the
              // DoWhileBlock in the tail of the loop.
              closeDoWhile = true;
            }
          }
          else if (StringUtil.StartsWithToken(line, 0, Keywords.Return, true, true))
          {
            // With a known return type, the returned value is rewritten to fit it. Example: return
            // x; gives the value x; when ConvertReturnValue changes it, the line is rebuilt as
            // return plus the new value and ';'.
            if (state.returnTypeInfo != null)
            {
              var returnIndex = TextUtil.IndexOfText(line, Keywords.Return);
              if (returnIndex > -1)
              {
                string returnValue = line.Substring(returnIndex + Keywords.Return.Length).TrimStart().TrimEnd(';', ' ');
                if (state.returnTypeInfo.ConvertReturnValue(ref returnValue, false))
                {
                  line = StringUtil.GetIndent(line) + Keywords.Return + " " + returnValue + ";";
                }
              }
            }
          }
          else if (StringUtil.StartsWithToken(line, 0, Keywords.Catch, true, true))
          {
            // A catch with a parameter list; a bare catch is handled by HandleBlockKeyword.
            ConvertCatch(ref line, state, lines, index);
            state.BlockStack.Push(new Block(BlockType.CatchBlock, StringUtil.GetIndent(line)));
          }
          else if (StringUtil.StartsWithToken(line, 0, Keywords.Case, true, true))
          {
            state.InMethodBody = true;
            // Pattern features in a case label that cannot be converted each add their own note,
            // and conversion still continues.
            LineClassifier.CheckCasePattern(line, out bool isPatternVariable, out bool isPositionalPattern);
            if (isPatternVariable)
            {
              Notes.Add(NoteKind.CasePatternVariable);
            }
            else if (isPositionalPattern)
            {
              Notes.Add(NoteKind.CasePositionalPattern);
            }
            else if (StringUtil.IndexOfWord(line, "when", 0, true) > -1)
            {
              Notes.Add(NoteKind.CaseWhenKeyword);
            }
            // A relational pattern is detected when the first non-space character after case is
            // '<' or '>'.
            var afterCase = TextUtil.IndexOfText(line, Keywords.Case) + Keywords.Case.Length;
            if (StringUtil.StartsWithToken(line, afterCase, '<', true) || StringUtil.StartsWithToken(line, afterCase, '>', true))
            {
              Notes.Add(NoteKind.CaseStatementRelationalPattern);
            }
            // CppHelper may insert lines after insertIndex.
            CppHelper.ConvertCase(line, lines, index, ref insertIndex);
            if (state.BlockStack.Count > 0)
            {
              // The enclosing block (normally the switch) may rewrite the case line and ask for an
              // opening brace, which the tail of the loop writes on the next line.
              state.BlockStack.Peek().HandleCase(ref line, state, lines, index, ref openCaseBrace);
            }
          }
          else if (StringUtil.StartsWithToken(line, 0, Keywords.Switch, true, true))
          {
            state.InMethodBody = true;
            var switchParen = line.IndexOf('(');
            var switchExpression = Brackets.Inner(line, switchParen);
            // A switch on a tuple, where the expression has more than one top-level
            // comma-separated part, cannot be converted. The statement as first recorded and the
            // lines that follow are commented out.
            if (StringUtil.SplitTopLevel(switchExpression, ',', false).Length > 1)
            {
              Notes.Add(NoteKind.SwitchOnTuplePattern);
              line = Comments.CommentOut(ConversionState.CurrentStatement);
              BlockScanner.CommentOutFollowing(lines, index);
              return LineResult.Finish;
            }
            // The block converts the switch header itself.
            Block switchBlock = new Block(BlockType.SwitchBlock, StringUtil.GetIndent(line));
            state.BlockStack.Push(switchBlock);
            switchBlock.ConvertSwitch(ref line, switchExpression, lines, index);
            // AdjustSwitch uses state.switchInsertIndex across the switches of the current method.
            SyntaxFixer.AdjustSwitch(lines, index, ref state.switchInsertIndex);
            // When the switch block writes nothing for its header, the header line is finished
            // without further conversion.
            if (switchBlock.SuppressOutput)
            {
              return LineResult.Finish;
            }
          }
          else if (TextUtil.RemoveWhitespace(line) == Keywords.Default + ":")
          {
            state.InMethodBody = true;
            if (state.BlockStack.Count > 0)
            {
              // The enclosing block may take over the default: label entirely, in which case no
              // further steps run.
              state.BlockStack.Peek().HandleDefault(ref line, state, ref openCaseBrace, out bool defaultHandled);
              if (defaultHandled)
              {
                return LineResult.Finish;
              }
            }
          }
          else if (StringUtil.StartsWithToken(line, 0, "lock", true, true))
          {
            // A lock statement. Its LockBlock is pushed; with UseMutexLocks and a '{' on the next
            // code line, a std::scoped_lock line is inserted after that brace and the lock header
            // itself is not written, so the brace opens a plain scope. Without the option, a note
            // is added and the header goes on through the pipeline.
            state.InMethodBody = true;
            BlockScanner.NormalizeBraces(lines, index);
            Block lockBlock = new Block(BlockType.LockBlock, StringUtil.GetIndent(line));
            state.BlockStack.Push(lockBlock);
            if (Options.Cpp.UseMutexLocks)
            {
              var braceLine = ExprUtil.NextNonBlankLine(lines, index + 1, true);
              if (braceLine > -1 && StringUtil.StartsWithToken(lines[braceLine], 0, '{', true))
              {
                var lockParen = line.IndexOf('(');
                var lockParenEnd = Brackets.FindClose(line, lockParen);
                if (lockParenEnd > -1)
                {
                  string lockTarget = Brackets.Inner(line, lockParen, lockParenEnd);
                  // lock(this) locks the class's lock field, or lock_object, the name of the mutex
                  // field that the class header inserts.
                  if (lockTarget == Keywords.This)
                  {
                    var lockField = CppHelper.LockFieldName;
                    if (lockField.Length > 0)
                    {
                      lockTarget = lockField;
                    }
                    else
                    {
                      lockTarget = "lock_object";
                    }
                  }
                  string lockIndent;
                  // When definitions are split, the inserted line gets one extra indent step,
                  // because body lines are re-indented when they move to the definition buffer.
                  if (splitDefinitions)
                  {
                    lockIndent = StringUtil.GetIndent(line) + Preprocessor.IndentUnit + Preprocessor.IndentUnit;
                  }
                  else
                  {
                    lockIndent = StringUtil.GetIndent(line) + Preprocessor.IndentUnit;
                  }
                  if (Options.Cpp.UseMutexLocks)
                  {
                    lines.Insert(braceLine + 1, lockIndent + "std::scoped_lock<std::mutex> lock(" + lockTarget + ");");
                  }
                  // Returning Next drops the lock header line; the braces and the inserted lock
                  // line are written when the loop reaches them.
                  return LineResult.Next;
                }
              }
            }
            else
            {
              Notes.Add(NoteKind.MultithreadLocking);
            }
          }
          else if (StringUtil.StartsWithToken(line, 0, Keywords.Using, true, true))
          {
            // A using statement. It is normalized, and then its header line is replaced by the
            // prologue that ConvertUsingBlock builds; the original brace line is marked "ignore"
            // and the UsingBlock is marked opened, as the prologue already contains its '{'.
            state.InMethodBody = true;
            SyntaxFixer.NormalizeUsingStatement(ref line, lines, index);
            BlockScanner.NormalizeBraces(lines, index);
            bool usingHasBody = BlockScanner.HasBody(line, lines, index, out int usingBraceLine);
            // When the resource is null (already spelled nullptr here), the statement is dropped:
            // its braces are marked "ignore" and the body is written as plain lines.
            if (TextUtil.RemoveWhitespace(line) == "using(nullptr)")
            {
              if (usingHasBody)
              {
                var openLine = ExprUtil.NextNonBlankLine(lines, index + 1, true);
                var closeLine = BlockScanner.FindBlockEnd(lines, openLine);
                if (closeLine > -1)
                {
                  lines[openLine] = "ignore";
                  lines[closeLine] = "ignore";
                }
              }
              return LineResult.Next;
            }
            ConvertUsingBlock(line, usingBraceLine, lines, out string usingPrologue, out string usingCleanup);
            Block usingBlock = new Block(BlockType.UsingBlock, StringUtil.GetIndent(line), usingCleanup);
            state.BlockStack.Push(usingBlock);
            // Marked opened at once, because the prologue writes the '{' and the source '{' line
            // has been set to "ignore".
            usingBlock.MarkOpened();
            Notes.Flush(state.Output);
            if (usingPrologue.Length > 0)
            {
              state.Output.Append(usingPrologue);
            }
            // Next drops the original header line; the prologue written above stands in for it.
            return LineResult.Next;
          }
          else if (!TextUtil.EndsWithText(line, "=>") && BlockScanner.HasBody(line, lines, index) && LineClassifier.IsMethodHeader(line, ""))
          {
            // A method-looking header with a body inside a statement block is a local function. It
            // is commented out whole, and isLocalFunction makes the tail of the loop write its
            // attribute commented out.
            Notes.Add(NoteKind.LocalFunction);
            BlockScanner.CommentOutBlock(ref line, lines, index);
            isLocalFunction = true;
            return LineResult.Finish;
          }
        }
        switch (kind)
        {
          case LineKind.Other:
          case LineKind.FieldDeclaration:
          case LineKind.AbstractMethodHeader:
          case LineKind.MethodHeader:
          case LineKind.DelegateDeclaration:
            // Parameter lists are converted for statements, fields and every method-like header;
            // isDeclaration tells the converter whether the line declares something.
            ParameterConverter.Convert(ref line, isDeclaration);
            break;
        }
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          // The C# unsigned right shift is rewritten in statements and field initializers only.
          ConvertUnsignedShift(ref line);
        }
        if (kind == LineKind.Other)
        {
          // A deconstruction that can be converted replaces the line with a structured binding and
          // gets a note. When TryConvertDeconstruction only added a note, it returns empty text
          // and the line finishes unconverted.
          if (TryConvertDeconstruction(line, out string deconstruction))
          {
            if (deconstruction.Length <= 0)
            {
              return LineResult.Finish;
            }
            line = deconstruction;
            Notes.Add(NoteKind.DecompositionDeclarationRequiresCPlus17);
          }
          // Inside a local type, type names on the line are qualified with the local type's
          // prefix.
          string localTypePrefix = ClassContext.Current.LocalTypePrefix;
          if (localTypePrefix.Length > 0)
          {
            LocalTypeQualifier.Apply(ref line, localTypePrefix);
          }
          // These rewriters may add to the includes, and the math rewriter may set needsHelpers.
          Rewriter.RewriteStringFormatting(ref line, isDeclaration, state.Output);
          Rewriter.RewriteMathCalls(ref line, state.Includes, ref needsHelpers);
          Rewriter.RewriteConsoleCalls(ref line, state.Includes);
          Rewriter.RewriteNullable(ref line);
          Rewriter.RewriteCharLiterals(ref line);
          Rewriter.RewriteDefaultValues(ref line);
          Rewriter.RewriteSizeOf(ref line);
          // Inside an operator whose parameter stands for the object, each use of that parameter
          // name becomes this.
          if (state.inOperator && state.operatorParameterName.Length > 0)
          {
            line = StringUtil.ReplaceWord(line, state.operatorParameterName, Keywords.This, true, true);
          }
          // Members of a static class are rewritten by CppHelper.
          if (ClassContext.Current.IsStaticClass)
          {
            CppHelper.ConvertStaticMembers(ref line);
          }
          // Statements that CppHelper fully converts skip everything that follows.
          if (CppHelper.TryConvertSpecialStatement(ref line))
          {
            return LineResult.Finish;
          }
          // Assigning to an event field becomes a subscription. Example: Changed = handler;
          // becomes Changed += handler;. Only a simple name before the first '=' is considered.
          var equalsIndex = line.IndexOf('=');
          if (equalsIndex > -1)
          {
            var assignmentTarget = line.Substring(0, equalsIndex).Trim();
            if (Identifiers.IsSimpleName(assignmentTarget) && SymbolTable.Current.IsEventField(assignmentTarget))
            {
              line = line.Insert(equalsIndex, "+");
            }
          }
          // The symbol table may reduce the line to "ignore", in which case nothing more is done
          // and that text goes to the output steps.
          SymbolTable.Current.ConvertAssignment(ref line, state);
          if (line == "ignore")
          {
            return LineResult.Finish;
          }
          // Handler add and remove statements, which are checked with the designer-method flag,
          // get an EventWireups note and skip the remaining conversions.
          if (LineClassifier.IsStatementOfKind(line, SpecialStatement.AddHandlerStatement, state.inDesignerMethod) || LineClassifier.IsStatementOfKind(line, SpecialStatement.RemoveHandlerStatement, state.inDesignerMethod))
          {
            Notes.Add(NoteKind.EventWireups);
            return LineResult.Finish;
          }
          // Member access on newly created objects is converted, and then any await gets a note.
          ConvertChainedCreation(ref line, state);
          CheckAwait(ref line, kind);
        }
        CppHelper.ConvertPointers(ref line);
        if (!isNested)
        {
          // Top-level runs register every converted line with HeaderWriter, flagging method
          // headers and whether output is currently going to the definition buffer.
          HeaderWriter.Track(line, splitDefinitions, object.ReferenceEquals(state.Output, definitionOutput), state.declaredTypeNames, kind == LineKind.MethodHeader);
        }
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          // Expression conversions for statements and field initializers. Casts are converted
          // before ParenthesizeCasts wraps them, and lambdas before LINQ and delegates.
          Rewriter.RewriteOperators(ref line);
          TypeNameConverter.ConvertDottedNames(ref line);
          ConvertIsOperator(ref line, lines, index, state);
          ConvertTypeOf(ref line);
          if (StringUtil.IndexOfWord(line, "stackalloc", 0, true) > -1)
          {
            Notes.Add(NoteKind.StackAllocKeyword);
          }
          ConvertCasts(ref line);
          ParenthesizeCasts(ref line, state);
          ExpressionConverter.Current.ConvertLambdas(ref line, isDeclaration, lines, index, ref insertIndex, state);
          // An expanded coalesce has been replaced by inserted if/else lines, so the current line
          // is dropped.
          ConvertCoalesce(ref line, lines, index, state, out bool coalesceExpanded);
          if (coalesceExpanded)
          {
            return LineResult.Next;
          }
          // LINQ and delegate conversion run only when CheckLambda finds no lambda on the line.
          SyntaxFixer.CheckLambda(ref line, out bool hasLambda);
          if (!hasLambda)
          {
            ExpressionConverter.Current.ConvertLinq(ref line, lines, index, state);
            ExpressionConverter.Current.ConvertDelegates(ref line, isDeclaration, state, lines, index);
          }
          string classNameForCalls = ClassContext.Current.GetClassName();
          // The symbol-table conversions can reduce the line to nothing once they have handled it
          // (for example by inserting replacement lines); an empty line is then not written.
          SymbolTable.Current.ConvertMemberCalls(ref line, classNameForCalls, isDeclaration, lines, index, ref insertIndex, state);
          if (line.Length == 0)
          {
            return LineResult.Next;
          }
          SymbolTable.Current.ConvertIndexers(ref line, classNameForCalls, isDeclaration, lines, index, ref insertIndex, state);
          if (line.Length == 0)
          {
            return LineResult.Next;
          }
          SymbolTable.Current.ConvertEnumAccess(ref line, classNameForCalls, isDeclaration, lines, index, ref insertIndex, state);
          if (line.Length == 0)
          {
            return LineResult.Next;
          }
        }
        if (kind == LineKind.Other)
        {
          // Statements get one more symbol-table pass; method headers only get enum access
          // converted, so enum default values in parameters are rewritten.
          SymbolTable.Current.ConvertStatement(ref line, isDeclaration, lines, index, ref insertIndex, state);
          if (line.Length == 0)
          {
            return LineResult.Next;
          }
        }
        else if (kind == LineKind.MethodHeader)
        {
          SymbolTable.Current.ConvertEnumAccess(ref line, ClassContext.Current.GetClassName(), isDeclaration, lines, index, ref insertIndex, state);
        }
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          // The remaining member rewrites run after the member-call and indexer passes, so they
          // see the converted call syntax.
          LineClassifier.CheckUnsupported(line);
          Rewriter.RewriteMemberAccess(ref line);
          PropertyConverter.ConvertFieldInitializers(ref line, lines, index, ref insertIndex, isDeclaration);
          string classNameForMembers = ClassContext.Current.GetClassName();
          SymbolTable.Current.ConvertStringMembers(ref line, classNameForMembers, isDeclaration, lines, index, ref insertIndex, state);
          SymbolTable.Current.ConvertCollectionMembers(ref line, classNameForMembers, isDeclaration, lines, index, ref insertIndex, state);
          SymbolTable.Current.ConvertPropertyAccess(ref line, classNameForMembers, isDeclaration, lines, index, ref insertIndex, state);
          SymbolTable.Current.ConvertNullChecks(ref line, classNameForMembers, isDeclaration, lines, index, ref insertIndex, state);
          // Runs after the member conversions, so new[] initializers get an element type from the
          // converted values.
          AddArrayElementType(ref line);
          Rewriter.RewriteStringMethods(ref line);
        }
        CppHelper.ConvertMemberAccess(ref line);
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration || kind == LineKind.MethodHeader || kind == LineKind.AbstractMethodHeader || kind == LineKind.APIDeclaration || kind == LineKind.DelegateDeclaration || kind == LineKind.EventDeclaration || kind == LineKind.PartialMethodDefinition)
        {
          // Type names are converted for every kind that can contain types, but not for class,
          // struct, interface, enum or namespace headers, whose converters handle their own names.
          TypeNameConverter.ConvertTypes(ref line);
        }
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          SyntaxFixer.FixObjectCreation(ref line);
          // Runs after type conversion, so the names it sees are C++ type names.
          ConvertNewExpressions(ref line, state);
          Rewriter.RewriteStringLiterals(ref line);
          int defaultIndex = -1;
          // Each default(Type) with a single type argument is replaced by CppHelper's default
          // value for that type. Example: x = default(int); has its default(int) replaced by
          // GetDefaultValue("int"). The search restarts just after the replaced position.
          while ((defaultIndex = StringUtil.IndexOfWord(line, Keywords.Default + "(", defaultIndex + 1, true)) > -1)
          {
            if (App.Canceled)
            {
              return LineResult.Abort;
            }
            var defaultParen = line.IndexOf('(', defaultIndex);
            var defaultParenEnd = Brackets.FindClose(line, defaultParen);
            var defaultType = Brackets.Inner(line, defaultParen);
            if (defaultType.Length > 0 && StringUtil.SplitTopLevel(defaultType, ',', false).Length == 1)
            {
              var defaultValue = CppHelper.GetDefaultValue(defaultType, "", false);
              line = TextUtil.ReplaceAt(line, defaultIndex, 1 + defaultParenEnd - defaultIndex, defaultValue);
            }
          }
        }
        // Aliases expanded at the start are turned back into the alias names now that conversion
        // no longer needs the full names.
        SyntaxFixer.RestoreAliases(ref line, state.NamespaceAliases);
        SyntaxFixer.RestoreAliases(ref line, state.TypeAliases);
        NameMapper.Apply(ref line);
        if (kind == LineKind.Other || kind == LineKind.FieldDeclaration)
        {
          CppHelper.ConvertStrings(ref line);
          if (!isNested)
          {
            // The constructor-call rewrite runs only at top level and is told whether the line
            // sits in a constructor.
            CppHelper.ConvertConstructorCall(ref line, state.isConstructor);
          }
          Rewriter.RewriteCasts(ref line);
          Rewriter.RewriteBooleans(ref line);
          Rewriter.RewriteThisAccess(ref line);
        }
        if (kind == LineKind.Other)
        {
          // out arguments are last, because they insert declarations into the output before this
          // line and those declarations are converted as snippets.
          ConvertOutArguments(ref line, state.Output, lines, index, state);
        }
        CppHelper.FinishLine(ref line);
        return LineResult.Finish;
      }

      // Exceptions from any step are reported into the output and the loop goes on with the next
      // line.
      try
      {
        // Lines marked "ignore" by earlier steps are skipped completely: nothing is written and no
        // notes are flushed for them.
        if (line == "ignore")
        {
          continue;
        }
        if (!isNested)
        {
          // Top-level runs record the raw line for other components.
          ConversionState.CurrentLine = line;
        }
        if (profiling)
        {
          Profiler.Trace(line, "MainPass.Execute", fileName, isNested);
        }
        if (!isNested || trackLines)
        {
          StringUtil.CurrentIndent = StringUtil.GetIndent(line);
        }
        if (line.Length > 0)
        {
          // Body lines written to the definition buffer are re-indented against the method
          // header's indent.
          if (splitDefinitions && object.ReferenceEquals(state.Output, definitionOutput))
          {
            CppHelper.ReindentForDefinition(ref line, state.MethodIndent);
          }
        }
        if (StringUtil.StartsWithToken(line, 0, Comments.LineCommentPrefix, true, true))
        {
          // Comment lines inside a property with written accessors, but outside both accessors,
          // are outdented by four spaces when they are indented by more than four. Example: a
          // comment at 12 spaces moves to 8.
          if (state.inProperty && state.currentProperty != null && !state.currentProperty.IsAutoImplemented && !state.InGetter && !state.inSetter)
          {
            string trimmed = line.Trim();
            var indentLength = line.Length - trimmed.Length;
            if (indentLength > 4)
            {
              var newIndent = indentLength - 4;
              line = new string(' ', newIndent) + trimmed;
            }
          }
        }
        else if (StringUtil.StartsWithToken(line, 0, '#', true))
        {
          // Preprocessor lines are recorded and processed; Preprocessor.Process may replace state,
          // so later lines may see a different state object.
          directives.Add(line);
          Preprocessor.Process(line.TrimStart(), lines, index, stateStack, ref state, contextStack);
        }
        else if (line.Trim().Length != 0)
        {
          // Only code lines go through ConvertCodeLine; comment and directive lines go straight to
          // the output steps below.
          var result = ConvertCodeLine();
          if (result == LineResult.Abort)
          {
            return;
          }
          if (result == LineResult.Next)
          {
            continue;
          }
        }
        // Shared output steps for converted lines longer than one character that are not comments.
        // Return statements get smart-pointer handling or scope cleanup, includes are scanned and
        // the declaration is finished.
        if (line.Trim().Length > 1 && !StringUtil.StartsWithToken(line, 0, Comments.LineCommentPrefix, true, true))
        {
          if (Options.Cpp.UseSmartPointers)
          {
            CppHelper.ConvertReturnWithSmartPointers(ref line, state.Includes);
          }
          else
          {
            HandleScopeExit(line, state);
          }
          // Include scanning looks at the final text of the line; constraint text in a method's
          // template also adds the concepts or type-traits header.
          state.Includes.Scan(line);
          if (StringUtil.IndexOfWord(templateText, "where ", 0, true) > -1)
          {
            if (Options.Cpp.UseConcepts)
            {
              state.Includes.AddConcepts();
            }
            else
            {
              state.Includes.AddTypeTraits();
            }
          }
          var isTypeHeader = kind == LineKind.ClassHeader || kind == LineKind.StructureHeader;
          // FinishDeclaration may write an access modifier into the output before the line and
          // updates currentAccessModifier.
          CppHelper.FinishDeclaration(ref line, LineClassifier.IsTypeDeclaration(kind), isTypeHeader, kind == LineKind.DelegateDeclaration, isSetter || isGetter, false, state.Output, ref state.currentAccessModifier);
        }
        if (!isNested)
        {
          // Notes are written before the line they refer to, and only at top level.
          Notes.Flush(state.Output);
        }
        if (hasAttribute)
        {
          // A commented-out local function keeps its attribute as a commented-out line; in every
          // other case only a note is added.
          if (isLocalFunction)
          {
            state.Output.Append("\r\n" + Comments.CommentOut(StringUtil.GetIndent(ConversionState.CurrentStatement) + attributeText));
          }
          else
          {
            Notes.AddTo(state.Output, NoteKind.NoEquivalentToAttributes);
          }
        }
        // LineMerger may join this line to the previous output; otherwise the line is appended
        // with a leading line break, except when it is the first text in the buffer.
        if (!LineMerger.TryAppend(ref line, state, splitDefinitions))
        {
          if (state.Output.Length == 0)
          {
            state.Output.Append(line);
          }
          else
          {
            state.Output.Append("\r\n" + line);
          }
        }
        // When definitions are split, the method header written to the main buffer becomes a
        // declaration by gaining ';'; WriteMethodDefinition writes its definition copy below.
        if (splitDefinitions && isMethodDefinition && !isNested)
        {
          state.Output.Append(';');
        }
        if (trailingComment.Length > 0)
        {
          // The trailing comment taken off at the start is put back after the written line.
          state.Output.Append(" " + Comments.LineCommentPrefix + trailingComment);
        }
        // The brace requested by a case label is written on its own line at the enclosing block's
        // indent.
        if (openCaseBrace && state.BlockStack.Count > 0)
        {
          state.Output.Append("\r\n" + state.BlockStack.Peek().Indent + "{");
        }
        // The closing while of a do-while is written first, and then the do block is popped
        // without requiring it to be open, with the scope closed at the popped block's depth.
        if (closeDoWhile && state.BlockStack.Count > 0)
        {
          PopBlock(state, lines, index, false, out _, out _, out _, out _, out _, out _, out _, out _, out closedMethod, out _);
          SymbolTable.Current.CloseScope(state.BlockStack.Count + 1, state.Output);
        }
      }
      catch (Exception ex)
      {
        Notes.ReportException(state.Output, isNested, ex);
      }
      // After a method header has been written, top-level split runs copy it to the definition
      // buffer and switch Output there. After a method closes, they switch Output back to the main
      // buffer and flush pending directives. Lines that end with Next never reach this point.
      if (splitDefinitions && !isNested)
      {
        if (isMethodDefinition)
        {
          // Member initializers may name types that need headers, so they are scanned too.
          state.Includes.Scan(memberInitializers);
          WriteMethodDefinition(ref line, state, definitionOutput, memberInitializers, isOverride, templateText, ref pendingDirectives, directives);
        }
        else if (closedMethod)
        {
          state.Output = mainOutput;
          TemplateHelper.FlushConditional(ref pendingDirectives, mainOutput, directives);
        }
      }
    }
    if (!isNested)
    {
      // Attributes collected during the run are written after the last line.
      TemplateHelper.AppendCollected(state.collectedAttributes, state.Output);
    }
    string includeText = "";
    string definitionInclude = "";
    string usingText = "";
    if (!isNested)
    {
      // Only top-level runs get the include and using header.
      includeText = HeaderWriter.GetIncludes(headerFileName, state.Includes, needsHelpers, splitDefinitions);
      usingText = HeaderWriter.GetUsingNamespace(splitDefinitions);
      if (splitDefinitions)
      {
        // Snippet runs get the definition include only when they produced definitions.
        if (!ConversionState.IsSnippet || definitionOutput.Length != 0)
        {
          definitionInclude = HeaderWriter.GetDefinitionInclude(headerFileName);
        }
      }
    }
    // Every appended line starts with a line break, so the leading breaks are trimmed where a
    // header is put in front.
    if (definitionInclude.Length > 0)
    {
      definitionText = definitionInclude + definitionOutput.ToString().TrimStart('\r', '\n');
    }
    else
    {
      definitionText = definitionOutput.ToString();
    }
    if (includeText.Length > 0 || usingText.Length > 0)
    {
      mainText = includeText + usingText + mainOutput.ToString().TrimStart('\r', '\n');
    }
    else
    {
      mainText = mainOutput.ToString();
    }
    if (profiling)
    {
      // Elapsed milliseconds for this file are recorded under the tag passed here.
      Profiler.Record(fileName, Environment.TickCount - startTicks, "MP");
    }
  }

  /// <summary>
  /// Clears the per-member flags when a method, operator or property block closes, points
  /// IndentTracker back at the class level (stack count plus one) and ends the member in
  /// ClassContext.
  /// </summary>
  private static void ResetMethodState(MainPass state)
  {
    state.InMethodBody = false;
    state.CurrentMethodName = "";
    state.isStaticMember = false;
    state.returnTypeInfo = null;
    state.inProperty = false;
    state.InGetter = false;
    state.inSetter = false;
    state.inOperator = false;
    state.operatorParameterName = "";
    state.isConstructor = false;
    state.currentProperty = null;
    state.inDesignerMethod = false;
    IndentTracker.SetOutput(state.Output, state.BlockStack.Count + 1);
    ClassContext.Current.EndMember();
  }

  /// <summary>
  /// Converts a method, constructor, operator or property header and sets up the state for its
  /// body. It handles partial and extern keywords, Dispose cleanup, access modifiers, Main, static
  /// constructors, renames, the return type, constructor initializers, const, noexcept and inline,
  /// then pushes the member's block. skipped means the member was commented out;
  /// handledStaticConstructor means CppHelper took over the header.
  /// </summary>
  private static void ConvertMethodHeader(ref string line, MainPass state, List<string> lines, int index, bool isInline, out string templateText, out bool isOverride, ref bool splitDefinitions, bool writeDefinitions, ref bool isMethodDefinition, ref string memberInitializers, out bool skipped, out bool handledStaticConstructor)
  {
    skipped = false;
    templateText = "";
    isOverride = false;
    handledStaticConstructor = false;
    // partial is removed only when it comes before any '(' on the line, so a parameter or type
    // named partial inside the list is left alone.
    var partialIndex = StringUtil.IndexOfWord(line, "partial ", 0, true);
    if (partialIndex > -1 && line.LastIndexOf('(', partialIndex) == -1)
    {
      Notes.Add(NoteKind.PartialMethods);
      line = line.Remove(partialIndex, "partial ".Length);
    }
    if (LineClassifier.ShouldSkip(line))
    {
      BlockScanner.CommentOutBlock(ref line, lines, index);
      skipped = true;
      return;
    }
    // The start of the parameter list is found now and handed to NameMangler at the end.
    LineClassifier.GetParameterRange(line, LineClassifier.GetParameterStart(line), out int parameterStart, out _);
    line = StringUtil.ReplaceWord(line, Keywords.Extern + " ", "", false, true);
    // Per-method counters are reset here, so temporary names and switch positions restart in every
    // method.
    state.InMethodBody = true;
    state.isStaticMember = StringUtil.IndexOfWord(line, Keywords.Static, 0, true) > -1;
    state.tempCounter = 0;
    state.switchInsertIndex = 0;
    bool isDispose = false;
    // A Dispose() header in a class with disposable fields that generates a destructor gets delete
    // statements inserted after its '{'. Each statement from SymbolTable.DisposableFields is added
    // unless the body already calls that field's Dispose(). Example: delete stream; is skipped
    // when the body has stream.Dispose();.
    if (TextUtil.EndsWithText(line, "void Dispose()"))
    {
      isDispose = true;
      if (CppHelper.HasDisposableFields && CppHelper.GeneratesDestructor)
      {
        var braceLine = ExprUtil.NextNonBlankLine(lines, index + 1, true);
        if (braceLine > -1 && StringUtil.StartsWithToken(lines[braceLine], 0, '{', true))
        {
          var bodyIndent = StringUtil.GetIndent(line) + Preprocessor.IndentUnit;
          var insertAt = braceLine;
          IReadOnlyList<string> disposableFields = SymbolTable.Current.DisposableFields;
          if (disposableFields != null)
          {
            var disposeCalls = new List<string>();
            // Lines containing .Dispose() after the brace are collected, then trimmed and stripped
            // of ';' so that they can be compared with field.Dispose().
            BlockScanner.FindLines(lines, ".Dispose()", braceLine + 1, false, false, disposeCalls);
            for (int i = 0; i < disposeCalls.Count; i++)
            {
              disposeCalls[i] = disposeCalls[i].Trim().TrimEnd(';');
            }
            foreach (var deleteStatement in disposableFields)
            {
              var deleteIndex = StringUtil.IndexOfWord(deleteStatement, "delete", 0, true);
              // The field name is the text after delete, without ';'.
              var fieldName = deleteStatement.Substring(deleteIndex + "delete".Length).Trim().TrimEnd(';');
              if (!disposeCalls.Contains(fieldName + ".Dispose()"))
              {
                // insertAt moves down one line per statement, so the deletes keep the order of
                // DisposableFields.
                insertAt++;
                lines.Insert(insertAt, bodyIndent + deleteStatement);
              }
            }
          }
        }
      }
    }
    // The first member header of a class writes its access modifier when needed; after that the
    // class is marked as written whether or not a modifier was produced, so later headers and the
    // class close do not try again.
    if (!ClassContext.Current.AccessWritten && CppHelper.WriteAccessModifier(state.Output, ref state.currentAccessModifier, StringUtil.GetIndent(line)))
    {
      ClassContext.Current.MarkAccessWritten();
    }
    if (!ClassContext.Current.AccessWritten)
    {
      ClassContext.Current.MarkAccessWritten();
    }
    ClassContext.Current.BeginMember(line);
    MemberTables.Instance.NoteConflict(ClassContext.Current.MemberName);
    // A constructor that chains to this(...) does not have field assignments moved into its
    // initializer list below.
    bool callsThis = StringUtil.IndexOfWord(line, Keywords.This + "(", 0, true) > -1 || StringUtil.IndexOfWord(line, Keywords.This + " (", 0, true) > -1;
    // Besides the converted header, this returns the block type, the base or this initializer,
    // return type, const flag, property details and operator parameter; the lines below use each
    // of these.
    MemberHeaderConverter.Convert(ref line, lines, index, state, out BlockType blockType, ClassContext.Current.GetClassName(), false, false, false, true, out templateText, false, out isOverride, state.isStaticMember, isDispose, out string initializer, out ReturnTypeInfo returnType, out bool isConstMethod, out PropertyDetails property, out string operatorParameter);
    state.operatorParameterName = operatorParameter;
    state.currentProperty = property;
    // With SplitDefinitions on, a member template or any member of a template (under
    // SeparateTemplates) keeps its body inline; other members split as the caller asked.
    if (Options.Cpp.SplitDefinitions)
    {
      if (templateText.Length > 0)
      {
        splitDefinitions = false;
      }
      else if (Options.Cpp.SeparateTemplates && ClassContext.Current.IsTemplate)
      {
        splitDefinitions = false;
      }
      else
      {
        splitDefinitions = writeDefinitions;
      }
    }
    state.CurrentMethodName = LineClassifier.GetMethodName(line);
    // A constructor is a MethodBlock whose name equals the current class name.
    state.isConstructor = blockType == BlockType.MethodBlock && state.CurrentMethodName.Length > 0 && state.CurrentMethodName == ClassContext.Current.GetClassName();
    bool isMain = false;
    // A static Main with exactly public static void Main( or public static int Main( spacing and
    // either no parameters or one parameter starting with array<std::wstring> is the entry point.
    // With ConvertMainArguments, that parameter is rewritten. Example: array<std::wstring> args
    // becomes std::vector<std::wstring> &args.
    if (!state.isConstructor && ClassContext.Current.CurrentKind != TypeKind.InterfaceType && state.isStaticMember && state.CurrentMethodName == "Main")
    {
      if (line.Contains("public static void Main(") || line.Contains("public static int Main("))
      {
        int openParen = line.IndexOf('(');
        int closeParen = Brackets.FindClose(line, openParen);
        if (closeParen > -1)
        {
          bool hasArgs = false;
          string parameters = Brackets.Inner(line, openParen);
          if (parameters.Length == 0)
          {
            isMain = true;
          }
          else if (parameters.Length > 0 && StringUtil.SplitTopLevel(parameters, ',', false).Length == 1 && TextUtil.StartsWithCode(parameters, "array<std::wstring>"))
          {
            isMain = true;
            hasArgs = true;
          }
          if (isMain && Options.Cpp.ConvertMainArguments)
          {
            if (hasArgs)
            {
              var argsName = Identifiers.LastIdentifier(parameters, -1);
              var argsParameter = "std::vector<std::wstring> &" + argsName;
              line = TextUtil.ReplaceAt(line, openParen + 1, closeParen - openParen - 1, argsParameter);
            }
            MainConverter.SetArgumentsMode(hasArgs);
          }
        }
      }
    }
    // A constructor takes its class's mapped name when the class name is mapped.
    if (state.isConstructor && NameMapper.TryMapType(state.CurrentMethodName, out string mappedConstructorName))
    {
      line = StringUtil.ReplaceWord(line, state.CurrentMethodName, mappedConstructorName, false, true);
    }
    if (isOverride)
    {
      line = line + " " + Keywords.Override;
    }
    // A static constructor is handed to CppHelper whole, and the state is reset as if no member
    // were open; the caller then skips writing the header.
    if (state.isConstructor && state.isStaticMember)
    {
      CppHelper.ConvertStaticConstructor(line, lines, index);
      handledStaticConstructor = true;
      state.InMethodBody = false;
      state.isStaticMember = false;
      state.isConstructor = false;
      return;
    }
    // The symbol table may rename a method (for example because of overloading); Main,
    // constructors, properties and operators keep their names. A rename kind other than None is
    // recorded for later calls.
    if (!isMain && !state.isConstructor && blockType != BlockType.PropertyBlock && blockType != BlockType.OperatorBlock && SymbolTable.Current.TryGetRenamedMethod(out string renamedMethod, out RenameKind renameKind))
    {
      if (renameKind != RenameKind.None)
      {
        SymbolTable.Current.RegisterRename(state.CurrentMethodName, renameKind);
      }
      line = StringUtil.ReplaceWord(line, state.CurrentMethodName, renamedMethod, false, true);
      state.CurrentMethodName = renamedMethod;
    }
    if (returnType != null)
    {
      string rank = returnType.Rank;
      string typeName = returnType.TypeName;
      string typeArguments = returnType.TypeArguments;
      // With vectors for arrays, the array rank and type of the return are adjusted before they
      // are stored.
      if (Options.Cpp.UseVectorsForArrays && rank.Length > 0)
      {
        CppHelper.AdjustArrayType(ref rank, ref typeName, ref typeArguments);
      }
      state.returnTypeInfo = new ReturnTypeInfo(typeName, typeArguments, rank);
    }
    else
    {
      state.returnTypeInfo = null;
    }
    // A base(...) or this(...) initializer becomes a C++ member initializer. The arguments are
    // converted as a snippet using the current state and put after the base class name (dots as
    // ::) or the class name. Example: base(name, 5) with base Shape gives " : Shape(name, 5)". An
    // unknown base or class adds a note and keeps the initializer text as it is.
    if (initializer.Length > 0)
    {
      bool isBaseCall = false;
      bool isThisCall = false;
      if (TextUtil.StartsWithCode(initializer, Keywords.Base))
      {
        if (ClassContext.Current.DeclaredBaseClass.Length == 0)
        {
          Notes.Add(NoteKind.NoBaseClassDetermined);
        }
        else
        {
          isBaseCall = true;
        }
      }
      else if (ClassContext.Current.GetClassName().Length == 0)
      {
        Notes.Add(NoteKind.NoCurrentClassDetermined);
      }
      else
      {
        isThisCall = true;
      }
      if ((isBaseCall || isThisCall) && initializer.IndexOf('(') > -1)
      {
        // The last ')' in the converted text and its matching '(' delimit the converted arguments.
        string convertedInitializer = ConvertSnippet(initializer, true, state, false);
        int closeParen = convertedInitializer.LastIndexOf(')');
        int openParen = Brackets.FindOpen(convertedInitializer, closeParen);
        if (openParen > -1)
        {
          string arguments = Brackets.Inner(convertedInitializer, openParen);
          if (isBaseCall)
          {
            initializer = ClassContext.Current.BaseClass.Replace(".", "::") + "(" + arguments + ")";
          }
          else if (isThisCall)
          {
            initializer = ClassContext.Current.GetClassName() + "(" + arguments + ")";
          }
        }
      }
      memberInitializers = " : " + initializer;
    }
    // Member templates cannot be virtual in C++, so virtual is removed.
    if (templateText.Length > 0)
    {
      line = StringUtil.ReplaceWord(line, Keywords.Virtual + " ", "", false, true);
    }
    // A nested class's instance constructor without this(...) chaining has the field assignments
    // from its body moved into the initializer list, appended after any base initializer. Example:
    // " : Base(x)" plus count(0) gives " : Base(x), count(0)".
    if (state.isConstructor && ClassContext.Current.Depth > 0 && !state.isStaticMember)
    {
      var blockEnd = BlockScanner.FindBlockEnd(lines, index);
      if (blockEnd > -1 && !callsThis)
      {
        CppHelper.ExtractMemberInitializers(ref line, lines, index + 1, blockEnd, out string fieldInitializers);
        if (fieldInitializers.Length > 0)
        {
          if (memberInitializers.Length > 0)
          {
            memberInitializers = memberInitializers + ", " + fieldInitializers;
          }
          else
          {
            memberInitializers = " : " + fieldInitializers;
          }
        }
      }
    }
    // Inside an operator, the parameter that stands for the object is replaced by this; such an
    // operator also loses static.
    if (blockType == BlockType.OperatorBlock)
    {
      state.inOperator = true;
      if (state.operatorParameterName.Length > 0)
      {
        line = StringUtil.ReplaceWord(line, Keywords.Static + " ", "", false, true);
      }
    }
    // Every member except a property is a method definition; properties leave that to their
    // accessors.
    if (blockType != BlockType.PropertyBlock)
    {
      isMethodDefinition = true;
      state.MethodIndent = StringUtil.GetIndent(line);
    }
    if (blockType == BlockType.PropertyBlock)
    {
      state.inProperty = true;
    }
    // With no split, the initializer list goes on the header line itself; when definitions are
    // split, WriteMethodDefinition adds it to the definition instead.
    if (memberInitializers.Length > 0 && !splitDefinitions)
    {
      line = line + memberInitializers;
    }
    // The block is pushed with the final indent; HandleBlockKeyword opens it at the body's '{'.
    state.BlockStack.Push(new Block(blockType, StringUtil.GetIndent(line)));
    // Constructors keep their names; other methods may be renamed by NameMangler, and the method
    // name is updated to match.
    if (!state.isConstructor)
    {
      var methodName = state.CurrentMethodName;
      NameMangler.ApplyToMethod(ref line, ref methodName, parameterStart);
      state.CurrentMethodName = methodName;
    }
    // Methods of read-only structs, and methods reported as const, get a trailing const unless
    // they are static, constructors or properties, or already end in const. Example: int Get()
    // becomes int Get() const.
    if ((ClassContext.Current.IsReadOnly || isConstMethod) && !state.isStaticMember && !state.isConstructor && blockType != BlockType.PropertyBlock && !TextUtil.EndsWithText(line, " const"))
    {
      line = line + " const";
    }
    if (Options.General.AddNoexcept)
    {
      Rewriter.AddNoexcept(ref line, lines, index);
    }
    if (isInline)
    {
      line = StringUtil.GetIndent(line) + "inline " + line.TrimStart();
    }
    // Dispose becomes dispose unless the options keep method casing.
    if (isDispose && !Options.General.KeepMethodCasing)
    {
      line = StringUtil.ReplaceWord(line, "void Dispose()", "void dispose()", false, true);
    }
    // A void method whose header ends in InitializeComponent() is marked as a designer method for
    // the handler checks in its body.
    if (StringUtil.EndsWithToken(line, line.Length - 1, "InitializeComponent()", true, true) && StringUtil.IndexOfWord(line.Trim(), Keywords.Void, 0, true) > -1)
    {
      state.inDesignerMethod = true;
    }
  }

  /// <summary>
  /// Expands an automatic property into a full property written on new lines after the current one.
  /// The new lines have a header, a getter returning the backing field and/or a setter assigning
  /// value to it, each with any private or protected accessor modifier. The caller drops the
  /// original line when expanded is true. Example: int Count { get; private set; } gives a get
  /// block with return plus the field name and a private set block with field name = value;.
  /// </summary>
  private static void ExpandAutoProperty(ref string line, List<string> lines, ref int insertIndex, out bool expanded)
  {
    var braceIndex = line.IndexOf('{');
    var braceEnd = Brackets.FindClose(line, braceIndex);
    // The accessor list is the text from the first '{' through its matching '}'.
    LineClassifier.GetAccessors(line.Substring(braceIndex, 1 + braceEnd - braceIndex), out bool hasGetter, out bool hasSetter);
    var header = line.Substring(0, braceIndex).TrimEnd();
    line = StringUtil.ReplaceWord(line, "readonly ", "", false, true);
    string propertyName = Identifiers.LastIdentifier(header, -1);
    string backingField;
    // An explicit interface implementation such as IFoo.Count is shortened to its last segment and
    // made public, as the expanded property becomes a plain member.
    if (propertyName.IndexOf('.') > -1)
    {
      string shortName = Identifiers.LastSegment(propertyName, -1);
      line = StringUtil.ReplaceWord(line, propertyName, shortName, false, true);
      header = StringUtil.ReplaceWord(header, propertyName, shortName, false, true);
      propertyName = shortName;
      if (LineClassifier.HasAccessModifier(line))
      {
        line = StringUtil.ReplaceWord(line, Keywords.Private, Keywords.Public, false, true);
        header = StringUtil.ReplaceWord(header, Keywords.Private, Keywords.Public, false, true);
      }
      else
      {
        line = StringUtil.GetIndent(line) + Keywords.Public + " " + line.TrimStart();
        header = StringUtil.GetIndent(header) + Keywords.Public + " " + header.TrimStart();
      }
    }
    // The backing field name comes from NameMapper when it maps the property; otherwise it is the
    // prefix plus the name. A verbatim name (starting with @) loses the @ and is escaped when it
    // is a reserved C++ word.
    if (NameMapper.TryMapBackingField(propertyName, true, out string mappedField))
    {
      backingField = mappedField;
    }
    else if (TextUtil.StartsWithChar(propertyName, '@'))
    {
      if (CppKeywords.IsReserved(propertyName.TrimStart('@')))
      {
        backingField = TempPrivatePrefix + Options.Naming.Escape(propertyName.TrimStart('@'));
      }
      else
      {
        backingField = TempPrivatePrefix + propertyName.TrimStart('@');
      }
    }
    else
    {
      backingField = TempPrivatePrefix + propertyName;
    }
    string indent = StringUtil.GetIndent(line);
    // At file level, outside any type, a backing field declaration from the symbol table is
    // inserted first; the flag passed marks a getter-only property.
    if (ClassContext.Current.QualifiedName.Length == 0)
    {
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, SymbolTable.Current.GetBackingField(line, hasGetter && !hasSetter));
    }
    insertIndex = insertIndex + 1;
    lines.Insert(insertIndex, header);
    insertIndex = insertIndex + 1;
    lines.Insert(insertIndex, indent + "{");
    if (hasGetter)
    {
      // private get wins over protected get; other accessor modifiers produce a plain get line,
      // and set is handled the same way below.
      bool isPrivateGet = StringUtil.IndexOfCode(line, "private get;", 0, true) > -1;
      bool isProtectedGet = !isPrivateGet && StringUtil.IndexOfCode(line, "protected get;", 0, true) > -1;
      insertIndex = insertIndex + 1;
      if (isPrivateGet)
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "private get");
      }
      else if (isProtectedGet)
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "protected get");
      }
      else
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "get");
      }
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "{");
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + Preprocessor.IndentUnit + "return " + backingField + ";");
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "}");
    }
    if (hasSetter)
    {
      bool isPrivateSet = StringUtil.IndexOfCode(line, "private set;", 0, true) > -1;
      bool isProtectedSet = !isPrivateSet && StringUtil.IndexOfCode(line, "protected set;", 0, true) > -1;
      insertIndex = insertIndex + 1;
      if (isPrivateSet)
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "private set");
      }
      else if (isProtectedSet)
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "protected set");
      }
      else
      {
        lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "set");
      }
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "{");
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + Preprocessor.IndentUnit + backingField + " = value;");
      insertIndex = insertIndex + 1;
      lines.Insert(insertIndex, indent + Preprocessor.IndentUnit + "}");
    }
    insertIndex = insertIndex + 1;
    lines.Insert(insertIndex, indent + "}");
    expanded = true;
  }

  /// <summary>
  /// Writes the definition copy of a method header that has just been written as a declaration in
  /// the class, and switches Output to the definition buffer so that the body follows it there. The
  /// access modifier is removed and the class scope is put in front of the name, any pending
  /// preprocessor conditions and template headers are written, and then the line is appended.
  /// </summary>
  private static void WriteMethodDefinition(ref string line, MainPass state, StringBuilder definitionOutput, string memberInitializers, bool isOverride, string templateText, ref string pendingDirectives, DirectiveTracker directives)
  {
    state.Output = definitionOutput;
    line = line.TrimStart();
    bool isStatic = StringUtil.StartsWithToken(line, 0, "static ", true, true);
    CppHelper.StripAccessModifier(ref line);
    string scope = ClassContext.Current.ScopePrefix;
    NameMapper.Apply(ref scope);
    // A destructor gets the scope in front of the whole line, and an operator in front of the
    // operator keyword.
    if (TextUtil.StartsWithChar(line, '~'))
    {
      line = scope + line;
    }
    else if (state.BlockStack.Count > 0 && state.BlockStack.Peek().Type == BlockType.OperatorBlock)
    {
      line = StringUtil.ReplaceWord(line, Keywords.Operator, scope + Keywords.Operator, false, true);
    }
    else
    {
      // Default parameter values are stripped by CppHelper except for constructors;
      // TemplateHelper.StripDefaultArguments runs for every line that has a parameter list.
      if (!StringUtil.StartsWithToken(line, 0, ClassContext.Current.GetClassName() + "(", true, true))
      {
        CppHelper.StripDefaultValues(ref line);
      }
      // Accessor definitions are nested under the property's own scope, or under Indexer:: for
      // indexers, so they are written as Class::Name::get(...).
      if (state.inProperty && state.currentProperty != null)
      {
        if (state.currentProperty.IndexerParameters.Length > 0)
        {
          scope += "Indexer::";
        }
        else
        {
          scope = scope + state.currentProperty.Name + "::";
        }
        // Accessors of a static property get static in front when the line lacks it.
        if (!isStatic && state.isStaticMember)
        {
          line = "static " + line;
        }
      }
      var parenIndex = line.IndexOf('(');
      if (parenIndex > -1)
      {
        TemplateHelper.StripDefaultArguments(ref line, parenIndex);
        // The method name is the last identifier before the first '(', and the scope is put in
        // front of every occurrence of name( on the line.
        var methodName = Identifiers.LastIdentifier(line, parenIndex - 1);
        line = StringUtil.ReplaceWord(line, methodName + "(", scope + methodName + "(", false, true);
        if (memberInitializers.Length > 0)
        {
          CppHelper.ConvertMemberAccess(ref memberInitializers);
          line = line + memberInitializers;
        }
        // For an override, everything from the last '=' onward is cut off the definition line.
        if (isOverride)
        {
          var equalsIndex = line.LastIndexOf('=');
          if (equalsIndex > -1)
          {
            line = line.Substring(0, equalsIndex).TrimEnd();
          }
        }
      }
    }
    definitionOutput.Append("\r\n");
    TemplateHelper.WriteConditional(ref pendingDirectives, definitionOutput, directives);
    if (ClassContext.Current.TemplateHeader.Length > 0)
    {
      definitionOutput.Append("\r\n" + ClassContext.Current.TemplateHeader);
    }
    if (templateText.Length > 0)
    {
      definitionOutput.Append("\r\n" + templateText);
    }
    Notes.Flush(definitionOutput);
    // Inside a namespace, each definition line is prefixed with TemplateHelper.TemplatePrefix.
    if (ClassContext.Current.NamespaceDepth > 0)
    {
      definitionOutput.Append("\r\n" + TemplateHelper.TemplatePrefix + line);
    }
    else
    {
      definitionOutput.Append("\r\n" + line);
    }
  }

  /// <summary>
  /// Recognizes lines that are only structure: accessor keywords, braces, try, catch, finally,
  /// else, do, checked, unchecked, unsafe and break-out statements. It updates the block stack to
  /// match. isBlockKeyword tells the caller the line needs no further conversion; skipLine tells it
  /// the line must not be written at all. For any other line it returns with both false and changes
  /// nothing.
  /// </summary>
  private static void HandleBlockKeyword(ref string line, MainPass state, out bool isBlockKeyword, out bool skipLine, bool isNested, StringBuilder mainOutput, StringBuilder definitionOutput, List<string> lines, int index, ref int insertIndex, ref string trailingComment, ref bool splitDefinitions, bool writeDefinitions, ref bool isGetter, ref bool isSetter, ref bool isMethodDefinition, ref bool closedMethod, ref string pendingDirectives, DirectiveTracker directives)
  {
    isBlockKeyword = false;
    skipLine = false;
    bool isAdd = false;
    bool isRemove = false;
    bool isTry = false;
    bool isCatch = false;
    bool isFinally = false;
    bool isElse = false;
    bool isDo = false;
    bool isChecked = false;
    bool isUnchecked = false;
    bool isUnsafe = false;
    bool isOpenBrace = false;
    bool isCloseBrace = false;
    bool isBreakOut = false;
    bool isOther = false;
    // Trimmed of ';' and spaces, so get; and get both match.
    string trimmed = line.TrimEnd(';', ' ').Trim();
    if (!state.inEnum && trimmed == Keywords.Get)
    {
      isGetter = true;
      isBlockKeyword = true;
    }
    else if (!state.inEnum && StringUtil.IndexOfWord(trimmed, Keywords.Get, 0, true) > -1)
    {
      bool isAccessorGet = false;
      if (trimmed == Keywords.Private + " " + Keywords.Get)
      {
        isAccessorGet = true;
      }
      else if (trimmed == Keywords.Public + " " + Keywords.Get)
      {
        isAccessorGet = true;
      }
      else if (trimmed == Keywords.Internal + " " + Keywords.Get)
      {
        isAccessorGet = true;
      }
      else if (trimmed == Keywords.Protected + " " + Keywords.Get)
      {
        isAccessorGet = true;
      }
      else if (trimmed == Keywords.Protected + " " + Keywords.Internal + " " + Keywords.Get)
      {
        isAccessorGet = true;
      }
      if (isAccessorGet)
      {
        isGetter = true;
        isBlockKeyword = true;
      }
    }
    else if (!state.inEnum && trimmed == Keywords.Set)
    {
      isSetter = true;
      isBlockKeyword = true;
    }
    else if (!state.inEnum && StringUtil.IndexOfWord(trimmed, Keywords.Set, 0, true) > -1)
    {
      bool isAccessorSet = false;
      if (trimmed == Keywords.Private + " " + Keywords.Set)
      {
        isAccessorSet = true;
      }
      else if (trimmed == Keywords.Public + " " + Keywords.Set)
      {
        isAccessorSet = true;
      }
      else if (trimmed == Keywords.Internal + " " + Keywords.Set)
      {
        isAccessorSet = true;
      }
      else if (trimmed == Keywords.Protected + " " + Keywords.Set)
      {
        isAccessorSet = true;
      }
      else if (trimmed == Keywords.Protected + " " + Keywords.Internal + " " + Keywords.Set)
      {
        isAccessorSet = true;
      }
      if (isAccessorSet)
      {
        isSetter = true;
        isBlockKeyword = true;
      }
    }
    else if (!state.inEnum && trimmed == "add")
    {
      isAdd = true;
      isBlockKeyword = true;
    }
    else if (!state.inEnum && trimmed == "remove")
    {
      isRemove = true;
      isBlockKeyword = true;
    }
    else
    {
      // Every other line is classified by LineClassifier, which receives the enum flag.
      LineClassifier.ClassifyBlockKeyword(line, state.inEnum, out isBlockKeyword, out isTry, out isCatch, out isFinally, out isElse, out isDo, out isChecked, out isUnchecked, out isUnsafe, out isOpenBrace, out isCloseBrace, out isBreakOut, out isOther);
    }
    if (!isBlockKeyword)
    {
      return;
    }
    line = line.TrimEnd();
    if (isGetter || isSetter)
    {
      AccessorConverter.Convert(ref line, false);
    }
    // Accessor and add or remove bodies count as method definitions, so they move to the
    // definition buffer when splitting.
    if (isGetter || isSetter || isAdd || isRemove)
    {
      isMethodDefinition = true;
      state.MethodIndent = StringUtil.GetIndent(line);
    }
    // An opening brace either opens the block waiting on top of the stack or pushes an
    // UnknownBlock already waiting for its closing brace, so every '}' has a block to pop.
    if (isOpenBrace)
    {
      Block top;
      if (state.BlockStack.Count > 0)
      {
        top = state.BlockStack.Peek();
      }
      else
      {
        top = new Block(BlockType.UnknownBlock, "");
      }
      if (state.BlockStack.Count > 0 && top.State != BlockState.WaitingForClosingBrace)
      {
        // Fixed, checked and unchecked blocks swallow their '{', because their headers were
        // commented out and the matching '}' is not written either.
        if (top.Type == BlockType.FixedBlock || top.Type == BlockType.CheckedBlock || top.Type == BlockType.UncheckedBlock)
        {
          top.MarkOpened();
          skipLine = true;
          return;
        }
      }
      // A using block that still waits for its brace also swallows it.
      if (state.BlockStack.Count > 0 && top.State != BlockState.WaitingForClosingBrace && top.Type == BlockType.UsingBlock)
      {
        top.MarkOpened();
        skipLine = true;
        return;
      }
      // A brace with no block waiting for it is tracked as an UnknownBlock, and the brace is
      // written.
      if (state.BlockStack.Count == 0 || top.State != BlockState.WaitingForOpeningBrace)
      {
        state.BlockStack.Push(new Block(BlockType.UnknownBlock, BlockState.WaitingForClosingBrace, StringUtil.GetIndent(line)));
        return;
      }
      top.MarkOpened();
      if (top.Type == BlockType.ClassBlock || top.Type == BlockType.StructBlock)
      {
        // Members queued in the symbol table are inserted right after a class's or struct's '{',
        // followed by a blank line, and the queue is cleared.
        var pendingMembers = SymbolTable.Current.PendingMembers;
        if (pendingMembers != null && pendingMembers.Count > 0)
        {
          foreach (var member in pendingMembers)
          {
            insertIndex = insertIndex + 1;
            lines.Insert(insertIndex, member);
          }
          insertIndex = insertIndex + 1;
          lines.Insert(insertIndex, "");
          SymbolTable.Current.ClearPendingMembers();
        }
      }
      return;
    }
    if (isCloseBrace)
    {
      if (state.BlockStack.Count > 0)
      {
        // A block that never got its opening brace is still popped but comes back as null, so
        // Close is skipped for it.
        Block closed = PopBlock(state, lines, index, true, out bool closedClass, out bool closedStruct, out bool closedMember, out bool closedGetter, out bool closedSetter, out bool closedEnum, out bool closedInterface, out bool closedNamespace, out closedMethod, out bool emitClose);
        // A class or struct that has not had an access modifier written gets one at its close, one
        // indent deeper than the brace.
        if ((closedClass || closedStruct) && !ClassContext.Current.AccessWritten && CppHelper.WriteAccessModifier(state.Output, ref state.currentAccessModifier, StringUtil.GetIndent(line) + Preprocessor.IndentUnit))
        {
          ClassContext.Current.MarkAccessWritten();
        }
        // A struct that needs a default constructor and lacks one gets a generated one. Each field
        // is initialized to CppHelper's default value, except nullptr defaults when smart pointers
        // are used. If no field qualifies, Name() = default; is written instead.
        if (closedStruct && SymbolTable.Current.NeedsDefaultConstructor && !SymbolTable.Current.HasDefaultConstructor)
        {
          var fields = SymbolTable.Current.Fields;
          string initializers = "";
          foreach (var field in fields)
          {
            string defaultValue = CppHelper.GetDefaultValue(field.TypeInfo.TypeName, field.TypeInfo.TypeArguments, false);
            if (defaultValue != Keywords.Nullptr || !Options.Cpp.UseSmartPointers)
            {
              if (initializers.Length > 0)
              {
                initializers += ", ";
              }
              initializers = initializers + field.Name + "(" + defaultValue + ")";
            }
          }
          if (initializers.Length > 0)
          {
            state.Output.Append("\r\n\r\n" + StringUtil.GetIndent(line) + Preprocessor.IndentUnit + ClassContext.Current.GetClassName() + "() : " + initializers + "\r\n" + StringUtil.GetIndent(line) + "{\r\n" + StringUtil.GetIndent(line) + "}");
          }
          else
          {
            state.Output.Append("\r\n\r\n" + StringUtil.GetIndent(line) + Preprocessor.IndentUnit + ClassContext.Current.GetClassName() + "() = default;");
          }
        }
        // The end of a method, operator or property clears the member state and recomputes the
        // split decision for the next member.
        if (closedMember)
        {
          ResetMethodState(state);
          if (Options.Cpp.SplitDefinitions)
          {
            if (Options.Cpp.SeparateTemplates && ClassContext.Current.IsTemplate)
            {
              splitDefinitions = false;
            }
            else
            {
              splitDefinitions = writeDefinitions;
            }
          }
        }
        else if (closedGetter)
        {
          state.InGetter = false;
        }
        else if (closedSetter)
        {
          state.inSetter = false;
        }
        else if (closedClass || closedStruct || closedEnum || closedInterface)
        {
          // C++ requires ';' after the closing brace of a class, struct, enum or interface.
          line = line + ";";
          if (closedEnum)
          {
            state.inEnum = false;
            state.CurrentEnumName = "";
          }
        }
        // With smart pointers, a class with a base that is not a reference type gets the
        // shared-from-this helper written at its close, under the same snippet rule as the class
        // header.
        if (closedClass && Options.Cpp.UseSmartPointers && ClassContext.Current.BaseClass.Length > 0 && !ClassContext.Current.IsReferenceType)
        {
          if (!ConversionState.IsSnippet || state.needsSharedFromThis)
          {
            state.Includes.AddMemory();
            string baseClass = ClassContext.Current.BaseClass;
            TypeNameConverter.ConvertTypes(ref baseClass);
            CppHelper.WriteSharedFromThisHelper(StringUtil.GetIndent(line), state.Output, ClassContext.Current.GetClassName(), baseClass, lines, index);
          }
        }
        if (closedClass || closedStruct || closedInterface)
        {
          state.currentAccessModifier = "";
        }
        // Class and struct contexts end after Close below, and an interface's ends here.
        if (closedClass || closedStruct)
        {
          IndentTracker.ResetClass();
        }
        else if (closedInterface)
        {
          ClassContext.Current.EndType();
        }
        else if (closedNamespace && ClassContext.Current.NamespaceDepth > 0)
        {
          // A namespace's closing brace is copied into the definition buffer too, matching the
          // opening written there.
          if (splitDefinitions)
          {
            definitionOutput.Append("\r\n" + line);
          }
          ClassContext.Current.ExitNamespace();
          if (ClassContext.Current.NamespaceDepth > 0)
          {
            state.currentNamespace = ClassContext.Current.GetNamespace();
          }
          else
          {
            state.currentNamespace = "";
          }
        }
        if (!isNested)
        {
          Notes.Flush(state.Output);
        }
        // Variables registered at the popped block's depth (stack count plus one) go out of scope;
        // cleanup may be written into the output.
        SymbolTable.Current.CloseScope(state.BlockStack.Count + 1, state.Output);
        if (closed != null)
        {
          // The block writes its own closing text, which is why the caller is told to skip the
          // line.
          closed.Close(line, emitClose, state.Output, ref trailingComment);
        }
        if (closedClass || closedStruct)
        {
          ClassContext.Current.EndType();
          if (Options.Cpp.SeparateTemplates)
          {
            if (ClassContext.Current.IsTemplate)
            {
              splitDefinitions = false;
            }
            else
            {
              splitDefinitions = writeDefinitions;
            }
          }
        }
        // After a method closes, output returns to the main buffer, pending directives are flushed
        // there and the open conditions in the definitions are closed.
        if (splitDefinitions && !isNested)
        {
          if (closedMethod)
          {
            state.Output = mainOutput;
            TemplateHelper.FlushConditional(ref pendingDirectives, mainOutput, directives);
            TemplateHelper.EndConditional(definitionOutput, directives);
          }
        }
        skipLine = true;
        return;
      }
      // A '}' with no open block only closes the symbol scope and is written as it is.
      SymbolTable.Current.CloseScope(state.BlockStack.Count + 1, state.Output);
      return;
    }
    if (state.BlockStack.Count > 0)
    {
      // A break-out statement is dropped when the nearest block that is not unknown (searched from
      // the top of the stack) writes no output.
      if (isBreakOut)
      {
        Block enclosing = null;
        Block[] blocks = state.BlockStack.ToArray();
        for (int i = 0; i < blocks.Length; i++)
        {
          if (blocks[i].Type != BlockType.UnknownBlock)
          {
            enclosing = blocks[i];
            break;
          }
        }
        if (enclosing != null && enclosing.SuppressOutput)
        {
          skipLine = true;
          return;
        }
      }
    }
    if (isElse)
    {
      state.BlockStack.Push(new Block(BlockType.ElseBlock, StringUtil.GetIndent(line)));
      return;
    }
    if (isTry)
    {
      state.InMethodBody = true;
      state.BlockStack.Push(new Block(BlockType.TryBlock, StringUtil.GetIndent(line)));
      return;
    }
    // A catch without a parameter list becomes the C++ catch-all catch(...).
    if (isCatch)
    {
      line = line + "(...)";
      state.BlockStack.Push(new Block(BlockType.CatchBlock, StringUtil.GetIndent(line)));
      return;
    }
    if (isFinally)
    {
      state.BlockStack.Push(new Block(BlockType.FinallyBlock, StringUtil.GetIndent(line)));
      return;
    }
    // A getter opens a GetBlock and, for a typed property, rewrites its line as the C++ get
    // function: access modifier (the accessor's own or the current one), virtual when
    // NeedsVirtual, the return type, get and the indexer parameters, then final or override from
    // the property.
    if (isGetter)
    {
      state.InMethodBody = true;
      state.InGetter = true;
      state.inSetter = false;
      state.BlockStack.Push(new Block(BlockType.GetBlock, StringUtil.GetIndent(line)));
      if (state.currentProperty != null && state.currentProperty.TypeName.Length > 0)
      {
        ExprUtil.SplitType(state.currentProperty.TypeName, out string typeName, out string typeArguments, out string arraySuffix);
        string accessModifier = CppHelper.GetAccessModifier(line);
        if (accessModifier.Length == 0)
        {
          accessModifier = state.currentAccessModifier;
        }
        // An array-typed property returns the array type built by CppHelper with a pointer mark.
        if (arraySuffix.Length > 0)
        {
          string arrayType = CppHelper.GetArrayType(typeName, arraySuffix, typeArguments, state.currentProperty.PointerSuffix);
          line = StringUtil.GetIndent(line) + (accessModifier.Length == 0 ? "" : accessModifier + " ") + (NeedsVirtual(state) ? Keywords.Virtual + " " : "") + arrayType + CppHelper.FormatPointer("*") + Keywords.Get + "(" + state.currentProperty.IndexerParameters + ")";
        }
        else
        {
          line = StringUtil.GetIndent(line) + (accessModifier.Length == 0 ? "" : accessModifier + " ") + (NeedsVirtual(state) ? Keywords.Virtual + " " : "") + state.currentProperty.TypeName.Replace(".", "::") + CppHelper.FormatPointer(state.currentProperty.PointerSuffix) + Keywords.Get + "(" + state.currentProperty.IndexerParameters + ")";
        }
        if (state.currentProperty.IsSealed)
        {
          line = line + " " + Keywords.Final;
        }
        if (state.currentProperty.IsOverride)
        {
          line = line + " " + Keywords.Override;
        }
      }
    }
    else if (isSetter)
    {
      state.InMethodBody = true;
      state.InGetter = false;
      state.inSetter = true;
      state.BlockStack.Push(new Block(BlockType.SetBlock, StringUtil.GetIndent(line)));
      if (state.currentProperty != null && state.currentProperty.TypeName.Length > 0)
      {
        ExprUtil.SplitType(state.currentProperty.TypeName, out string typeName, out string typeArguments, out string arraySuffix);
        ExprUtil.SplitType(state.currentProperty.OriginalTypeName, out string originalTypeName, out _, out _);
        string parameters;
        if (arraySuffix.Length > 0)
        {
          string arrayType = CppHelper.GetArrayType(typeName, arraySuffix, typeArguments, state.currentProperty.PointerSuffix);
          parameters = (state.currentProperty.IndexerParameters.Length == 0 ? "" : state.currentProperty.IndexerParameters + ", ") + arrayType + CppHelper.FormatPointer("*") + Keywords.Value;
        }
        else
        {
          // std::wstring is the converted string type, so a string property is identified by that
          // name here.
          bool isString = state.currentProperty.TypeName == "std::wstring";
          bool isValueType = !isString && CppHelper.IsValueType(typeName, (typeArguments.Length > 0));
          CppHelper.GetParameterPassing(typeName, isString, isValueType, false, false, true, false, out bool passConst, out bool passByReference);
          parameters = (state.currentProperty.IndexerParameters.Length == 0 ? "" : state.currentProperty.IndexerParameters + ", ") + (passConst ? "const " : "") + state.currentProperty.TypeName.Replace(".", "::") + CppHelper.FormatPointer(passByReference ? "&" : state.currentProperty.PointerSuffix) + Keywords.Value;
        }
        string accessModifier = CppHelper.GetAccessModifier(line);
        if (accessModifier.Length == 0)
        {
          accessModifier = state.currentAccessModifier;
        }
        line = StringUtil.GetIndent(line) + (accessModifier.Length == 0 ? "" : accessModifier + " ") + (NeedsVirtual(state) ? Keywords.Virtual + " " : "") + Keywords.Void + " " + Keywords.Set + "(" + parameters + ")";
        if (state.currentProperty.IsSealed)
        {
          line = line + " " + Keywords.Final;
        }
        if (state.currentProperty.IsOverride)
        {
          line = line + " " + Keywords.Override;
        }
        SymbolTable.Current.Register(Keywords.Value, typeName, false, state.BlockStack.Count, false, typeArguments, arraySuffix, false, false, false, false, false, originalTypeName, false, false);
      }
    }
    else if (isDo)
    {
      // A do starts a DoWhileBlock that the matching while closes.
      state.InMethodBody = true;
      BlockScanner.NormalizeBraces(lines, index);
      state.BlockStack.Push(new Block(BlockType.DoWhileBlock, StringUtil.GetIndent(line)));
    }
    else if (isChecked)
    {
      // Checked and unchecked headers are commented out; their braces are swallowed and their end
      // adds a note.
      state.InMethodBody = true;
      state.BlockStack.Push(new Block(BlockType.CheckedBlock, StringUtil.GetIndent(line)));
      line = Comments.CommentOut(line);
    }
    else if (isUnchecked)
    {
      state.InMethodBody = true;
      state.BlockStack.Push(new Block(BlockType.UncheckedBlock, StringUtil.GetIndent(line)));
      line = Comments.CommentOut(line);
    }
    else if (isUnsafe)
    {
      // Unsafe blocks are commented out whole with a note, and no block is pushed for them.
      state.InMethodBody = true;
      Notes.Add(NoteKind.CSharpUnsafeCode);
      BlockScanner.CommentOutBlock(ref line, lines, index);
    }
  }

  /// <summary>
  /// Property accessors are declared virtual only for non-static virtual or override properties.
  /// </summary>
  private static bool NeedsVirtual(MainPass state)
  {
    if (state.isStaticMember || state.currentProperty == null)
    {
      return false;
    }
    return state.currentProperty.IsVirtual || state.currentProperty.IsOverride;
  }

  /// <summary>
  /// Turns a C# type parameter list into a C++ template header, keeping the text after the closing
  /// '&gt;' (constraints). Variance markers are removed with a note. Example: &lt;TKey, in
  /// TValue&gt; gives template&lt;typename TKey, typename TValue&gt;. Without a closing angle the
  /// input comes back unchanged.
  /// </summary>
  private static string ConvertTypeParameters(string typeParameters)
  {
    var closeAngle = Brackets.FindCloseAngle(typeParameters, 0);
    if (closeAngle == -1)
    {
      return typeParameters;
    }
    string rest;
    if (typeParameters.Length > closeAngle + 1)
    {
      rest = typeParameters.Substring(closeAngle + 1);
    }
    else
    {
      rest = "";
    }
    string result = "";
    // The parameters are the text between the first character (the '<') and the matching '>'.
    var parts = StringUtil.SplitTopLevel(typeParameters.Substring(1, closeAngle - 1), ',', false);
    for (int i = 0; i < parts.Length; i++)
    {
      parts[i] = parts[i].Trim();
      if (TextUtil.StartsWithCode(parts[i], "out ") || TextUtil.StartsWithCode(parts[i], "in "))
      {
        Notes.Add(NoteKind.GenericCovarianceContravariance);
        var spaceIndex = parts[i].IndexOf(' ');
        parts[i] = parts[i].Substring(spaceIndex + 1);
      }
      if (i > 0)
      {
        result += ", ";
      }
      result = result + "typename " + parts[i].Trim();
    }
    return "template<" + result + ">" + rest;
  }

  /// <summary>
  /// Without smart pointers, scope cleanup is written before return and throw statements, with the
  /// returned or thrown expression passed along, and loop cleanup before break and continue.
  /// Example: return x; passes x.
  /// </summary>
  private static void HandleScopeExit(string line, MainPass state)
  {
    var statement = line.TrimStart().TrimEnd(';', ' ');
    if (statement == "return")
    {
      SymbolTable.Current.EmitScopeCleanup(state.BlockStack.Count, state.Output, !state.isSnippet, "", false);
    }
    else if (StringUtil.StartsWithToken(statement, 0, "return", false, true))
    {
      var returnValue = statement.Substring("return".Length).TrimStart();
      SymbolTable.Current.EmitScopeCleanup(state.BlockStack.Count, state.Output, !state.isSnippet, returnValue, false);
    }
    else if (statement == Keywords.Throw)
    {
      SymbolTable.Current.EmitScopeCleanup(state.BlockStack.Count, state.Output, !state.isSnippet, "", false);
    }
    else if (StringUtil.StartsWithToken(statement, 0, Keywords.Throw, false, true))
    {
      var thrown = statement.Substring(Keywords.Throw.Length).TrimStart();
      SymbolTable.Current.EmitScopeCleanup(state.BlockStack.Count, state.Output, !state.isSnippet, thrown, false);
    }
    else if (statement == Keywords.Break || statement == Keywords.Continue)
    {
      EmitLoopCleanup(state);
    }
  }

  /// <summary>
  /// Converts a catch parameter list. An unnamed type gets a numbered variable; a named one becomes
  /// a const reference declaration registered in the symbol table. A when or if line that follows
  /// is joined to the catch as a filter (with a note), and all dots become ::.
  /// </summary>
  private static void ConvertCatch(ref string line, MainPass state, List<string> lines, int index)
  {
    var openParen = line.IndexOf('(');
    if (openParen > -1)
    {
      var caught = Brackets.Inner(line, openParen);
      int spaceIndex = caught.LastIndexOf(' ');
      if (spaceIndex == -1)
      {
        // Example: the first unnamed catch in a method, catch (IOException), gets const, the
        // mapped type, a reference mark and e1.
        state.tempCounter++;
        ExprUtil.SplitType(caught, out string typeName, out string typeArguments, out string arraySuffix);
        var cppType = TypeMapper.ToCpp(typeName);
        var declaration = Keywords.Const + " " + cppType + typeArguments + arraySuffix + CppHelper.FormatPointer("&") + "e" + state.tempCounter;
        line = TextUtil.ReplaceAt(line, openParen + 1, caught.Length, declaration);
        ExceptionMapper.Register(ref line, cppType, state.Includes, "");
      }
      else
      {
        var typeText = caught.Substring(0, spaceIndex).TrimEnd();
        ExprUtil.SplitType(typeText, out string typeName, out string typeArguments, out string arraySuffix);
        var cppType = TypeMapper.ToCpp(typeName);
        var declaration = Keywords.Const + " " + cppType + typeArguments + arraySuffix + CppHelper.FormatPointer("&");
        var variableName = caught.Substring(spaceIndex + 1);
        line = StringUtil.ReplaceText(line, typeText + " " + variableName, declaration + variableName, false, true);
        ExceptionMapper.Register(ref line, cppType, state.Includes, "");
        SymbolTable.Current.Register(variableName, cppType, false, state.BlockStack.Count + 1, false, typeArguments, arraySuffix, false, false, false, false, false, typeName, false, false);
        // A when or if filter on the next line is pulled onto this line and that line set to
        // "ignore", so it is not converted again.
        int nextLine = ExprUtil.NextNonBlankLine(lines, index + 1, true);
        if (nextLine > -1)
        {
          var nextText = lines[nextLine].Trim();
          if (StringUtil.StartsWithToken(nextText, 0, "when (", true, true) || StringUtil.StartsWithToken(nextText, 0, "when(", true, true))
          {
            line = line + " " + nextText;
            lines[nextLine] = "ignore";
            Notes.Add(NoteKind.CatchFilter);
          }
          else if (StatementParser.IsIf(nextText))
          {
            line = line + " " + nextText;
            lines[nextLine] = "ignore";
            Notes.Add(NoteKind.CatchFilter);
          }
        }
      }
    }
    line = line.Replace(".", "::");
  }

  /// <summary>
  /// Rewrites each unsigned shift a &gt;&gt;&gt; b as a cast of the shifted unsigned operand back
  /// to the signed type. short and the long alias map to their own unsigned types, and every other
  /// type uses the int form. Example: x &gt;&gt;&gt; 3 with int x becomes
  /// static_cast&lt;int&gt;(static_cast&lt;U&gt;(x) &gt;&gt; 3), where U is the unsigned int type
  /// named below.
  /// </summary>
  private static void ConvertUnsignedShift(ref string line)
  {
    int shiftIndex = -1;
    while ((shiftIndex = StringUtil.IndexOfCode(line, ">>>", shiftIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      // A >>> that closes nested angle brackets is left alone.
      if (Brackets.FindOpenAngle(line, shiftIndex + 2) <= -1)
      {
        var left = ExprUtil.OperandBefore(line, shiftIndex, OperandOptions.None).Trim();
        var leftType = TypeResolver.GetTypeName(left, false);
        var leftIndex = TextUtil.LastIndexOfBefore(line, left, shiftIndex);
        string unsignedOperand;
        string resultCast;
        switch (leftType)
        {
          case "short":
            resultCast = "static_cast<short>";
            unsignedOperand = "static_cast<DorbevoCoreTempUnsignedShort>(" + left + ")";
            break;
          case "DorbevoCoreTempLong":
            resultCast = "static_cast<DorbevoCoreTempLong>";
            unsignedOperand = "static_cast<DorbevoCoreTempUnsignedLong>(" + left + ")";
            break;
          default:
            resultCast = "static_cast<int>";
            unsignedOperand = "static_cast<DorbevoCoreTempUnsignedInt>(" + left + ")";
            break;
        }
        string right = ExprUtil.OperandAfter(line, shiftIndex + 2, OperandOptions.None);
        if (right.Length > 0)
        {
          // Edits are made from right to left: the closing ')' after the right operand, then one
          // '>' removed, then the left operand replaced. That way each earlier position is still
          // valid when it is used.
          var rightEnd = TextUtil.IndexOfText(line, right, shiftIndex + 2) + right.Length;
          line = line.Insert(rightEnd, ")");
          line = line.Remove(shiftIndex, 1);
          line = TextUtil.ReplaceAt(line, leftIndex, left.Length, resultCast + "(" + unsignedOperand);
        }
      }
    }
  }

  /// <summary>
  /// Adds one note when a statement contains an await that LineClassifier confirms, and leaves the
  /// line unchanged.
  /// </summary>
  private static void CheckAwait(ref string line, LineKind kind)
  {
    if (kind != LineKind.Other)
    {
      return;
    }
    int awaitIndex = -1;
    while ((awaitIndex = StringUtil.IndexOfWord(line, "await", awaitIndex + 1, true)) > -1)
    {
      if (LineClassifier.IsAwaitAt(line, awaitIndex))
      {
        Notes.Add(NoteKind.NoEquivalentToAwait);
        return;
      }
    }
  }

  /// <summary>
  /// Gives a new[] { ... } creation an element type, taken from the first element's type. Otherwise
  /// it comes from the generic argument of a list or array call the creation is passed to, and
  /// otherwise it is Object. Example: List&lt;int&gt;(new[] { a, b }) with unknown a gives new
  /// int[] { a, b }.
  /// </summary>
  private static void AddArrayElementType(ref string line)
  {
    line = StringUtil.ReplaceWord(line, CppKeywords.NewOperator + " [", CppKeywords.NewOperator + "[", true, true);
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, CppKeywords.NewOperator + "[", newIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      int squareEnd = Brackets.FindCloseSquare(line, newIndex + Keywords.New.Length);
      if (squareEnd != -1 && StringUtil.CharAfter(line, squareEnd + 1) == '{')
      {
        int braceIndex;
        // For nested initializers the innermost consecutive '{' is used, so the first element is a
        // value and not a sub-list.
        for (int i = (braceIndex = StringUtil.IndexOfCode(line, '{', squareEnd)) + 1; i < line.Length; i++)
        {
          if (!char.IsWhiteSpace(line[i]))
          {
            if (line[i] != '{')
            {
              break;
            }
            braceIndex = i;
          }
        }
        string elements = Brackets.Inner(line, braceIndex);
        if (elements.Length > 0)
        {
          if (!TypeResolver.TryGetType(StringUtil.SplitTopLevel(elements, ',', false)[0].Trim(), out string elementType, out string typeArguments, out string arraySuffix, false, false))
          {
            if (TextUtil.EndsWithText(TextUtil.RemoveWhitespace(line.Substring(0, newIndex)), ">("))
            {
              var angleEnd = line.LastIndexOf('>', newIndex);
              var angleStart = Brackets.FindOpen(line, angleEnd);
              if (angleStart > -1)
              {
                string calledName = Identifiers.LastIdentifier(line, angleStart - 1);
                if (ExprUtil.IsListType(calledName) || ExprUtil.IsArrayType(calledName))
                {
                  elementType = Brackets.Inner(line, angleStart, angleEnd);
                }
              }
            }
            if (elementType.Length == 0)
            {
              elementType = "Object";
            }
          }
          if (elementType.Length > 0)
          {
            line = line.Insert(newIndex + Keywords.New.Length, " " + elementType + typeArguments + arraySuffix);
          }
        }
      }
    }
  }

  /// <summary>
  /// Moves out arguments that declare a variable out of the call. Each out Type name becomes name,
  /// and a converted Type name; declaration is inserted before the statement and registered.
  /// Example: int.TryParse(s, out auto n) declares n as int, using the owner type.
  /// </summary>
  private static void ConvertOutArguments(ref string line, StringBuilder output, List<string> lines, int index, MainPass state)
  {
    int openParen = -1;
    while ((openParen = StringUtil.IndexOfCode(line, '(', openParen + 1)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen == -1)
      {
        return;
      }
      // Parentheses followed by => belong to a lambda; scanning stops there.
      if (closeParen + 1 < line.Length && StringUtil.StartsWithToken(line, closeParen + 1, "=>", true, true))
      {
        return;
      }
      string arguments = Brackets.Inner(line, openParen, closeParen);
      if (arguments.Length > 0)
      {
        bool changed = false;
        string newArguments = "";
        string[] parts = StringUtil.SplitTopLevel(arguments, ',', false);
        for (int i = 0; i < parts.Length; i++)
        {
          if (i > 0)
          {
            newArguments += ", ";
          }
          string argument = parts[i].Trim();
          if (TextUtil.StartsWithCode(argument, Keywords.Out + " "))
          {
            string[] words = StringUtil.SplitTopLevel(argument, ' ', false);
            // Only the three-word form out Type name declares a variable; other out arguments are
            // kept.
            if (words.Length == 3)
            {
              changed = true;
              string typeName = words[1].Trim();
              string variableName = words[2].Trim();
              string callee = Identifiers.LastIdentifier(line, openParen - 1).Replace("::", ".");
              // The framework TryParse methods give the owner type.
              if (typeName == "auto" && callee.EndsWith(".TryParse"))
              {
                typeName = Identifiers.LastSegment(callee.Substring(0, callee.Length - 9), -1);
              }
              newArguments += variableName;
              int depth;
              // In a declaration statement the variable is registered one level up.
              if (LineClassifier.IsDeclaration(line))
              {
                depth = state.BlockStack.Count - 1;
              }
              else
              {
                depth = state.BlockStack.Count;
              }
              string declaration = typeName + " " + variableName + ";";
              declaration = ConvertSnippet(declaration, true, null, false);
              SymbolTable.Current.Register(variableName, typeName, false, depth, false, "", "", false, false, false, false, false, typeName, false, false);
              StatementContext context = ExprUtil.GetStatementContext(line);
              ExprUtil.InsertBefore(ref line, context, output, declaration, lines, index, out _, state, "", "");
              // The inserted declaration may shift the line, so the current parentheses are found
              // again before the argument list is replaced.
              openParen = line.LastIndexOf('(', openParen);
              closeParen = Brackets.FindClose(line, openParen);
            }
            else
            {
              newArguments += argument;
            }
          }
          else
          {
            newArguments += argument;
          }
        }
        if (changed)
        {
          line = TextUtil.ReplaceAt(line, openParen + 1, closeParen - openParen - 1, newArguments);
        }
      }
    }
  }

  /// <summary>
  /// Writes the members on an enum line, one per output line, with commas between them. Mapped
  /// names, converted values and notes for attributes are applied, and the trailing comment follows
  /// the last member. Example: Red = 1, Green, gives Red = 1, and Green,. Blank and brace lines are
  /// not handled and go back to the normal steps.
  /// </summary>
  private static void ConvertEnumLine(string line, MainPass state, ref string trailingComment, ref bool hasAttribute, ref string attributeText, out bool handled)
  {
    handled = false;
    if (line.Trim().Length > 0 && line.Trim() != "{" && line.Trim() != "}")
    {
      string indent = StringUtil.GetIndent(line);
      if (hasAttribute)
      {
        Notes.AddTo(state.Output, NoteKind.NoEquivalentToAttributes);
        hasAttribute = false;
        attributeText = "";
      }
      SyntaxFixer.StripModifiers(ref line, out _);
      string[] members = StringUtil.SplitTopLevel(line, ',', false);
      for (int i = 0; i < members.Length; i++)
      {
        string member = members[i].Trim();
        // Empty parts, such as the one after a trailing comma, are skipped, but they still count
        // when deciding which member gets a comma.
        if (member.Length != 0)
        {
          string memberAttribute;
          if (TextUtil.StartsWithChar(member, '['))
          {
            AttributeParser.Extract(ref member, out memberAttribute);
          }
          else
          {
            memberAttribute = "";
          }
          string memberName = Identifiers.FirstIdentifier(member, 0);
          if (NameMapper.TryMapEnumMember(memberName, out string mappedName))
          {
            member = StringUtil.ReplaceWord(member, memberName, mappedName, false, true);
          }
          if (member.IndexOf('=') > -1)
          {
            ConvertCasts(ref member);
            CppHelper.ConvertMemberAccess(ref member);
            TypeNameConverter.ConvertTypes(ref member);
          }
          // Only when enum names are mapped are member references and values converted through the
          // symbol table.
          if (NameMapper.EnumMode != NameMappingMode.None)
          {
            int unusedIndex = -1;
            SymbolTable.Current.ConvertEnumAccess(ref member, "", false, null, -1, ref unusedIndex, state);
            SymbolTable.Current.ConvertEnumValue(ref member, state);
          }
          if (memberAttribute.Length > 0)
          {
            Notes.AddTo(state.Output, NoteKind.NoEquivalentToAttributes);
          }
          if (i < members.Length - 1)
          {
            state.Output.Append("\r\n" + indent + member + ",");
          }
          else
          {
            state.Output.Append("\r\n" + indent + member);
          }
        }
      }
      if (trailingComment.Length > 0)
      {
        state.Output.Append(" " + Comments.LineCommentPrefix + trailingComment);
        trailingComment = "";
      }
      handled = true;
    }
  }

  /// <summary>
  /// Builds the prologue that replaces a using header: '{' followed by the converted declaration of
  /// each resource, each one indent deeper. It also marks the source brace line "ignore". Each
  /// resource variable is registered as a disposable local.
  /// </summary>
  private static void ConvertUsingBlock(string line, int braceLine, List<string> lines, out string prologue, out string cleanup)
  {
    prologue = "";
    cleanup = "";
    int openParen = line.IndexOf('(');
    if (openParen == -1)
    {
      return;
    }
    string indent = StringUtil.GetIndent(line);
    Notes.Add(NoteKind.UsingBlockReplaced);
    prologue = "\r\n" + indent + "{";
    lines[braceLine] = "ignore";
    string resources = Brackets.Inner(line, openParen);
    if (resources.Length == 0)
    {
      return;
    }
    string[] parts = StringUtil.SplitTopLevel(resources, ',', false);
    string previousType = "";
    for (int i = 0; i < parts.Length; i++)
    {
      string part = parts[i].Trim();
      string variableName;
      string firstWord = Identifiers.FirstWord(part, 0);
      // A bare name is an existing variable and needs no declaration.
      if (part == firstWord)
      {
        variableName = firstWord;
      }
      else if (TextUtil.StartsWithCode(TextUtil.RemoveWhitespace(part), firstWord + "="))
      {
        variableName = firstWord;
        CppHelper.RegisterDisposableLocal(variableName);
        string converted;
        if (previousType.Length > 0)
        {
          converted = ConvertSnippet(indent + previousType + " " + part + ";", true, null, false);
        }
        else
        {
          converted = ConvertSnippet(indent + part + ";", true, null, false);
        }
        foreach (string convertedLine in StringUtil.SplitLines(converted))
        {
          prologue = prologue + "\r\n" + Preprocessor.IndentUnit + convertedLine;
        }
      }
      else
      {
        string declaration;
        // A new expression gets a temporary variable of the created type.
        if (StringUtil.StartsWithToken(part, 0, Keywords.New, false, true))
        {
          firstWord = Identifiers.FirstWord(part.Substring(Keywords.New.Length), 0);
          variableName = Preprocessor.NewTempName;
          declaration = indent + firstWord + " " + variableName + " = " + part + ";";
        }
        else
        {
          declaration = indent + part + ";";
          // A generic declared type is remembered with its type arguments, so that later name =
          // expr resources reuse the whole type.
          if (TextUtil.StartsWithCode(part, firstWord + "<"))
          {
            int angleStart = part.IndexOf('<');
            int angleEnd = Brackets.FindCloseAngle(part, angleStart);
            if (angleEnd > -1)
            {
              variableName = Identifiers.FirstIdentifier(part.Substring(angleEnd + 1), 0);
              previousType = firstWord + part.Substring(angleStart, 1 + angleEnd - angleStart);
            }
            else
            {
              variableName = "";
              previousType = firstWord;
            }
          }
          else
          {
            variableName = Identifiers.FirstIdentifier(part.Substring(firstWord.Length), 0);
            previousType = firstWord;
          }
        }
        CppHelper.RegisterDisposableLocal(variableName);
        foreach (string convertedLine in StringUtil.SplitLines(ConvertSnippet(declaration, true, null, false)))
        {
          prologue = prologue + "\r\n" + Preprocessor.IndentUnit + convertedLine;
        }
      }
    }
  }

  /// <summary>
  /// Rewrites each a ?? b as (a != null) ? a : b, or a ? a : b for non-string collection types. A
  /// call on the left is evaluated once through a temporary. x = a ?? throw e; in a plain statement
  /// becomes inserted if/else lines, and expanded tells the caller to drop the original line. An
  /// operator without two operands adds a note and stops.
  /// </summary>
  private static void ConvertCoalesce(ref string line, List<string> lines, int index, MainPass state, out bool expanded)
  {
    expanded = false;
    // Starts at -2 so the first search begins at position 0.
    int operatorIndex = -2;
    while ((operatorIndex = StringUtil.IndexOfOperator(line, "??", operatorIndex + 2, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      string left = ExprUtil.OperandBefore(line, operatorIndex, OperandOptions.None).Trim();
      if (left.Length > 0)
      {
        string right = ExprUtil.OperandAfter(line, operatorIndex + 1, OperandOptions.None).Trim();
        if (right.Length > 0)
        {
          // Spaces are added around ??, so the text "left ?? right" replaced below matches.
          if (line[operatorIndex + 2] != ' ')
          {
            line = line.Insert(operatorIndex + 2, " ");
          }
          if (line[operatorIndex - 1] != ' ')
          {
            line = line.Insert(operatorIndex, " ");
          }
          string condition;
          if (ExprUtil.NeedsParentheses(left))
          {
            condition = "(" + left + ")";
          }
          else
          {
            condition = left;
          }
          int leftIndex = TextUtil.LastIndexOfBefore(line, left, operatorIndex);
          StatementContext context = ExprUtil.GetStatementContext(line);
          // The throw form is used only for a plain assignment statement in a method body, where
          // the '=' is not part of a compound operator. Example: name = input ?? throw new E();
          // becomes if (input != null), name = input;, else, throw new E();.
          if (state.InMethodBody && context == StatementContext.Plain && TextUtil.StartsWithCode(right, "throw ") && leftIndex > 0 && StringUtil.CharBefore(line, leftIndex - 1) == '=')
          {
            var equalsIndex = line.LastIndexOf('=', leftIndex - 1);
            if (!ExprUtil.IsOperatorChar(StringUtil.CharBefore(line, equalsIndex - 1)))
            {
              var target = line.Substring(0, equalsIndex).Trim();
              var indent = StringUtil.GetIndent(line);
              if (TextUtil.EndsWithChar(left, ')'))
              {
                string tempName = Preprocessor.NewTempName;
                lines.Insert(index + 1, indent + "var " + tempName + " = " + left + ";");
                lines.Insert(index + 2, indent + "if (" + tempName + " != null)");
                lines.Insert(index + 3, indent + Preprocessor.IndentUnit + target + " = " + tempName + ";");
                lines.Insert(index + 4, indent + "else");
                lines.Insert(index + 5, indent + Preprocessor.IndentUnit + right + ";");
              }
              else
              {
                lines.Insert(index + 1, indent + "if (" + left + " != null)");
                lines.Insert(index + 2, indent + Preprocessor.IndentUnit + target + " = " + left + ";");
                lines.Insert(index + 3, indent + "else");
                lines.Insert(index + 4, indent + Preprocessor.IndentUnit + right + ";");
              }
              expanded = true;
              return;
            }
          }
          string tempVariable = "";
          // Temporaries cannot be inserted before switch, do-while or other block statements.
          bool canInsertTemp = context != StatementContext.SwitchBlock && context != StatementContext.DoWhileBlock && context != StatementContext.OtherBlock;
          if (TextUtil.EndsWithChar(left, ')') && Brackets.FindOpen(left, left.Length - 1) != 0 && state.Output != null && canInsertTemp)
          {
            bool isGetterCall = false;
            // Calls to getters (whose names start with NameMapper's getter prefix) are not moved
            // into a temporary.
            if (TextUtil.EndsWithText(left, "()"))
            {
              int dotIndex = left.LastIndexOf('.');
              if (dotIndex > -1)
              {
                if (TextUtil.StartsWithCode(left.Substring(dotIndex + 1), NameMapper.GetterPrefix))
                {
                  isGetterCall = true;
                }
              }
              else if (TextUtil.StartsWithCode(left, NameMapper.GetterPrefix))
              {
                isGetterCall = true;
              }
            }
            if (!isGetterCall)
            {
              tempVariable = Preprocessor.NewTempName;
              string assignment = tempVariable + " = " + left + ";";
              string leftType = LineClassifier.GetTypeOfExpression(left);
              string declaration;
              if (leftType.Length > 0)
              {
                declaration = leftType + " " + tempVariable + " = " + left + ";";
              }
              else
              {
                declaration = "var " + tempVariable + " = " + left + ";";
              }
              string convertedDeclaration = ConvertSnippet(declaration, true, null, false);
              ExprUtil.InsertBefore(ref line, context, state.Output, convertedDeclaration, lines, index, out _, state, assignment, "");
            }
          }
          // After a ':' the result is wrapped in parentheses, so it cannot merge with an enclosing
          // conditional.
          bool afterColon = leftIndex > 0 && StringUtil.CharBefore(line, leftIndex - 1) == ':';
          string replacement;
          if (TypeResolver.TryGetType(left, out string leftTypeName, out string leftTypeArguments, out _, false, false) && leftTypeArguments.Length > 0 && TypeMapper.IsCollection(leftTypeName) && TypeResolver.GetBuiltInKind(leftTypeName) != BuiltInType.String)
          {
            if (tempVariable.Length > 0)
            {
              replacement = tempVariable + " ? " + tempVariable + " : " + right;
            }
            else
            {
              replacement = condition + " ? " + left + " : " + right;
            }
          }
          else
          {
            if (tempVariable.Length > 0)
            {
              replacement = "(" + tempVariable + " != " + CppKeywords.NullLiteral + ") ? " + tempVariable + " : " + right;
            }
            else
            {
              replacement = "(" + condition + " != " + CppKeywords.NullLiteral + ") ? " + left + " : " + right;
            }
          }
          if (afterColon)
          {
            replacement = "(" + replacement + ")";
          }
          line = StringUtil.ReplaceText(line, left + " ?? " + right, replacement, false, true);
          // The search resumes after the rewritten position for further ?? operators.
          continue;
        }
      }
      Notes.Add(NoteKind.CoalesceOperator);
      return;
    }
  }

  /// <summary>
  /// When events are simulated, a field-like event becomes a field holding an instance of the event
  /// helper class templated on the delegate type, created with std::make_shared or new. Events
  /// whose delegate type is not a known delegate are commented out with a note.
  /// </summary>
  private static void ConvertEvent(ref string line)
  {
    if (!Options.Events.Simulate)
    {
      return;
    }
    LineClassifier.ParseEvent(line, out string eventName, out string delegateType);
    ExprUtil.SplitBaseType(delegateType, out string delegateName, out string delegateArguments);
    int argumentCount = delegateArguments.Length > 0 ? GenericArgs.Count(delegateArguments) : 0;
    if (!TypeMapper.IsDelegateType(delegateName, argumentCount))
    {
      line = Comments.CommentOut(line);
      Notes.Add(NoteKind.EventCannotBeConvertedToCPlus);
      return;
    }
    bool isStatic = StringUtil.IndexOfWord(line, Keywords.Static, 0, true) > -1;
    AccessorConverter.Convert(ref line, true);
    string accessModifier = LineClassifier.GetAccessModifier(line);
    if (Options.Cpp.UseSmartPointers)
    {
      line = StringUtil.GetIndent(line) + accessModifier + " " + (isStatic ? Keywords.Static + " " : "") + "std::shared_ptr<" + HelperClasses.EventSimulationClassName + "<" + delegateType + ">> " + eventName + " = std::make_shared<" + HelperClasses.EventSimulationClassName + "<" + delegateType + ">>();";
    }
    else
    {
      line = StringUtil.GetIndent(line) + accessModifier + " " + (isStatic ? Keywords.Static + " " : "") + HelperClasses.EventSimulationClassName + "<" + delegateType + "> *" + eventName + " = new " + HelperClasses.EventSimulationClassName + "<" + delegateType + ">();";
    }
    HelperRegistry.Require(HelperKind.EventSimulation);
  }

  /// <summary>
  /// Rewrites is expressions from right to left, so edits never move positions still to visit.
  /// Constant and null patterns become == or !=; type patterns are left with any not restored. Type
  /// tests become cast checks against nullptr, or typeid checks when object maps to std::any, and
  /// pattern variables are declared before the statement.
  /// </summary>
  private static void ConvertIsOperator(ref string line, List<string> lines, int index, MainPass state)
  {
    int isIndex = line.Length;
    while (isIndex > 0 && (isIndex = StringUtil.LastIndexOfWord(line, "is", isIndex - 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      int afterIs = isIndex + "is".Length;
      bool negated;
      // A negated pattern is written as is @not at this point; the marker is removed and
      // remembered.
      if (StringUtil.StartsWithToken(line, afterIs, " @not", false, true))
      {
        negated = true;
        line = line.Remove(afterIs, " @not".Length);
      }
      else
      {
        negated = false;
      }
      if (line[afterIs] != ' ')
      {
        line = line.Insert(afterIs, " ");
      }
      string pattern = ExprUtil.OperandAfter(line, afterIs, OperandOptions.None);
      if (pattern.Length == 0)
      {
        if (negated)
        {
          line = line.Insert(afterIs, " @not");
        }
        continue;
      }
      else if (SymbolTable.Current.IsConstantPattern(pattern))
      {
        if (negated)
        {
          line = TextUtil.ReplaceAt(line, isIndex, "is".Length, "!=");
        }
        else
        {
          line = TextUtil.ReplaceAt(line, isIndex, "is".Length, "==");
        }
        continue;
      }
      else if (LineClassifier.IsTypePattern(pattern))
      {
        if (negated)
        {
          line = line.Insert(afterIs, " not");
        }
        continue;
      }
      else if (pattern == Keywords.Nullptr)
      {
        if (negated)
        {
          line = TextUtil.ReplaceAt(line, isIndex, "is".Length, "!=");
        }
        else
        {
          line = TextUtil.ReplaceAt(line, isIndex, "is".Length, "==");
        }
        continue;
      }
      string typeName = pattern;
      if (ConversionState.IsSnippet)
      {
        TypeUsage.Register(typeName.Trim());
      }
      int typeIndex = TextUtil.IndexOfText(line, typeName, afterIs);
      string operand = ExprUtil.OperandBefore(line, isIndex, OperandOptions.None);
      string operandType = SymbolTable.Current.GetVariableType(operand.Trim());
      string castType = CppHelper.GetCastType(typeName.Trim());
      string castKind = "";
      string typeCheck = "";
      // The cast kind depends on the operand's type: static_cast for type parameters and for
      // object without std::any, a typeid comparison for object with std::any, and dynamic_cast
      // otherwise or when the type is unknown.
      if (operandType.Length > 0)
      {
        if (ClassContext.Current.IsTypeParameter(operandType))
        {
          castKind = "static_cast";
        }
        else if (!Options.Cpp.UseStdAny && TypeResolver.GetBuiltInKind(operandType) == BuiltInType.Object)
        {
          castKind = "static_cast";
        }
        else if (Options.Cpp.UseStdAny && TypeResolver.GetBuiltInKind(operandType) == BuiltInType.Object)
        {
          if (Options.Cpp.UseSmartPointers)
          {
            if (negated)
            {
              typeCheck = operand.Trim() + ".type() != typeid(std::shared_ptr<" + typeName.Trim() + ">)";
            }
            else
            {
              typeCheck = operand.Trim() + ".type() == typeid(std::shared_ptr<" + typeName.Trim() + ">)";
            }
          }
          else
          {
            if (negated)
            {
              typeCheck = operand.Trim() + ".type() != typeid(" + typeName.Trim() + ")";
            }
            else
            {
              typeCheck = operand.Trim() + ".type() == typeid(" + typeName.Trim() + ")";
            }
          }
        }
        else
        {
          castKind = "dynamic_cast";
        }
      }
      else
      {
        castKind = "dynamic_cast";
      }
      int afterType = typeIndex + typeName.Length;
      if (afterType < line.Length)
      {
        var patternVariable = Identifiers.FirstWord(line, afterType);
        if (patternVariable.Length > 0 && !CppKeywords.IsReserved(patternVariable))
        {
          bool declared = false;
          if (state != null && lines != null && index > -1)
          {
            string operandText = ExprUtil.OperandBefore(line, isIndex, OperandOptions.None).Trim();
            // In a plain statement that is not a return and does not use the pattern variable
            // again, the variable is removed and a declaration with a C-style cast is inserted.
            // Otherwise a dynamic_cast declaration is inserted, and the test becomes variable !=
            // nullptr (== when negated).
            if (operandText.Length > 0 && !StringUtil.StartsWithToken(line, 0, Keywords.If, true, true))
            {
              StatementContext context = ExprUtil.GetStatementContext(line);
              int variableIndex = TextUtil.IndexOfText(line, patternVariable, afterType);
              int variableEnd = variableIndex + patternVariable.Length;
              if (context == StatementContext.Plain && StringUtil.IndexOfWord(line, patternVariable, variableEnd, true) == -1 && !StringUtil.StartsWithToken(line, 0, "return", true, true))
              {
                line = line.Remove(variableIndex, patternVariable.Length);
                string declaration = typeName + " " + patternVariable + " = (" + typeName + ")" + operandText + ";";
                bool inserted = false;
                ExprUtil.InsertDeclaration(ref line, context, lines, index, declaration, ref inserted, false);
                declared = true;
              }
              else
              {
                string declaration = ConvertSnippet(typeName + " " + patternVariable + " = dynamic_cast<" + castType + ">(" + operand.Trim() + ");", true, null, false);
                ExprUtil.InsertBefore(ref line, context, state.Output, declaration, lines, index, out _, state, "", "");
                int operandIndex = TextUtil.LastIndexOfBefore(line, operand.Trim(), isIndex);
                variableIndex = TextUtil.IndexOfText(line, patternVariable, afterType);
                variableEnd = variableIndex + patternVariable.Length;
                if (negated)
                {
                  line = TextUtil.ReplaceAt(line, operandIndex, variableEnd - operandIndex, patternVariable + " == nullptr");
                }
                else
                {
                  line = TextUtil.ReplaceAt(line, operandIndex, variableEnd - operandIndex, patternVariable + " != nullptr");
                }
                continue;
              }
            }
          }
          // A pattern variable that could not be declared gets a note.
          if (!declared)
          {
            Notes.Add(NoteKind.IsOperatorPatternVariable);
          }
        }
      }
      if (typeCheck.Length > 0)
      {
        line = StringUtil.ReplaceText(line, operand.Trim() + " is " + typeName.Trim(), typeCheck, false, true);
      }
      else if (negated)
      {
        line = StringUtil.ReplaceText(line, operand.Trim() + " is " + typeName.Trim(), castKind + "<" + castType + ">(" + operand.Trim() + ") == " + Keywords.Nullptr, false, true);
      }
      else
      {
        line = StringUtil.ReplaceText(line, operand.Trim() + " is " + typeName.Trim(), castKind + "<" + castType + ">(" + operand.Trim() + ") != " + Keywords.Nullptr, false, true);
      }
    }
  }

  /// <summary>
  /// Rewrites object initializers. new T(args) { A = x, B = y } becomes the creation plus one
  /// inserted assignment line per member. Example: var p = new Point { X = 1, Y = 2 }; becomes var
  /// p = new Point(); followed by p.X = 1; and p.Y = 2;. Anonymous new { ... } becomes a local
  /// class written to the output. Initializers that are not all assignments are left alone.
  /// </summary>
  private static void ConvertObjectInitializer(ref string line, List<string> lines, ref int insertIndex, MainPass state, bool isNested)
  {
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, Keywords.New, newIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      string prefix = line.Substring(0, newIndex).Trim();
      string targetName;
      bool isAssignment;
      // Only a simple assignment with no '(' before it gives a target name; any other use creates
      // a temporary instead.
      if (TextUtil.EndsWithChar(prefix, '=') && prefix.IndexOf('(') == -1)
      {
        targetName = Identifiers.LastIdentifier(prefix.TrimEnd('=', ' '), -1);
        isAssignment = targetName.Length > 0;
      }
      else
      {
        targetName = "";
        isAssignment = false;
      }
      string typeName = "";
      string typeArguments = "";
      string initializerText = "";
      string constructorArguments = "";
      int initializerStart = ExprUtil.FindArguments(line, newIndex);
      int initializerEnd = -1;
      if (initializerStart > -1)
      {
        int typeStart = newIndex + Keywords.New.Length;
        string creation = line.Substring(typeStart, initializerStart - typeStart).Trim();
        // Without an argument list the creation is given an empty one, as in Point().
        if (TextUtil.EndsWithChar(creation, ')'))
        {
          int argumentsStart = Brackets.FindOpen(creation, creation.Length - 1);
          constructorArguments = creation.Substring(argumentsStart);
        }
        else
        {
          creation = creation + "()";
          constructorArguments = "()";
        }
        int parenIndex = Brackets.FindOpen(creation, creation.Length - 1);
        if (StringUtil.EndsWithToken(creation, parenIndex - 1, '>', true))
        {
          int angleEnd = creation.LastIndexOf('>', parenIndex);
          int angleStart = Brackets.FindOpen(creation, angleEnd);
          if (angleStart > -1)
          {
            typeName = creation.Substring(0, angleStart).Trim();
            typeArguments = creation.Substring(angleStart, 1 + angleEnd - angleStart);
          }
        }
        else
        {
          typeName = creation.Substring(0, parenIndex).Trim();
        }
        initializerEnd = Brackets.FindClose(line, initializerStart);
        if (initializerEnd == -1)
        {
          return;
        }
        initializerText = Brackets.Inner(line, initializerStart, initializerEnd);
        if (initializerText.Length == 0)
        {
          continue;
        }
        // An anonymous type needs a top-level run with output, and every member value must have a
        // resolvable type. The class then gets one field per member and a constructor taking them,
        // and the creation becomes AnonymousName(values).
        if (typeName.Length == 0)
        {
          if (state == null || state.Output == null || isNested)
          {
            continue;
          }
          List<string> memberTypes = new List<string>();
          List<string> memberNames = new List<string>();
          List<string> memberValues = new List<string>();
          bool allResolved = true;
          foreach (string part in StringUtil.SplitTopLevel(initializerText, ',', false))
          {
            string member = part.Trim();
            string memberValue;
            string memberName;
            int equalsIndex = member.IndexOf('=');
            if (equalsIndex == -1)
            {
              if (Identifiers.IsSimpleName(member))
              {
                memberName = Identifiers.LastSegment(member, -1);
                memberValue = member;
              }
              else
              {
                allResolved = false;
                break;
              }
            }
            else
            {
              memberName = member.Substring(0, equalsIndex).Trim().TrimStart('.', ' ');
              memberValue = member.Substring(equalsIndex + 1).Trim();
            }
            if (TypeResolver.TryGetType(memberValue, out string valueType, out string valueTypeArguments, out string valueArraySuffix, false, false))
            {
              memberNames.Add(memberName);
              memberValues.Add(memberValue);
              string cppType = TypeMapper.ToCpp(valueType);
              SymbolTable.Current.Register(targetName + "." + memberName, cppType, false, state.BlockStack.Count, false, valueTypeArguments, valueArraySuffix, false, false, false, false, false, valueType, false, false);
              memberTypes.Add(cppType + valueTypeArguments + valueArraySuffix);
            }
            else
            {
              allResolved = false;
              break;
            }
          }
          if (!allResolved)
          {
            continue;
          }
          string anonymousName = AnonymousTypes.NextName;
          string indent = StringUtil.GetIndent(line);
          state.Output.Append("\r\n" + indent + "class " + anonymousName);
          state.Output.Append("\r\n" + indent + "{");
          state.Output.Append("\r\n" + indent + "public:");
          string parameters = "";
          string arguments = "";
          for (int i = 0; i < memberTypes.Count; i++)
          {
            if (i > 0)
            {
              parameters += ", ";
              arguments += ", ";
            }
            arguments += memberValues[i];
            parameters = parameters + memberTypes[i] + " " + memberNames[i];
            state.Output.Append("\r\n" + indent + Preprocessor.IndentUnit + memberTypes[i] + " " + memberNames[i] + ";");
          }
          state.Output.Append("\r\n\r\n" + indent + Preprocessor.IndentUnit + anonymousName + "(" + parameters + ") : ");
          for (int i = 0; i < memberTypes.Count; i++)
          {
            if (i > 0)
            {
              state.Output.Append(", ");
            }
            state.Output.Append(memberNames[i] + "(" + memberNames[i] + ")");
          }
          state.Output.Append(" {}");
          if (isAssignment && targetName.Length > 0)
          {
            AnonymousTypes.Register(targetName);
          }
          state.Output.Append("\r\n" + indent + "};");
          line = TextUtil.ReplaceAt(line, newIndex, 1 + initializerEnd - newIndex, anonymousName + "(" + arguments + ")");
          continue;
        }
      }
      if (initializerText.Length == 0)
      {
        return;
      }
      bool allAssignments = true;
      List<string> assignments = new List<string>();
      foreach (string part in StringUtil.SplitTopLevel(initializerText, ',', false))
      {
        string assignment = part.Trim();
        int equalsIndex = assignment.IndexOf('=');
        // Each part must be a top-level assignment that is not a lambda; collection initializers
        // such as { 1, 2 } therefore stay as they are.
        if (equalsIndex > -1 && !Brackets.IsInside(assignment, equalsIndex, BracketKind.Curly) && !assignment.Contains("=>"))
        {
          assignments.Add(assignment);
        }
        else
        {
          allAssignments = false;
          break;
        }
      }
      if (!allAssignments)
      {
        continue;
      }
      // With designated initializers, an assignment becomes target = {.A = x, .B = y};.
      if (isAssignment && Options.General.UseDesignatedInitializers)
      {
        string designated = "{";
        for (int i = 0; i < assignments.Count; i++)
        {
          if (i > 0)
          {
            designated += ", ";
          }
          designated = designated + "." + assignments[i];
        }
        designated += "}";
        line = StringUtil.GetIndent(line) + prefix + designated + ";";
        continue;
      }
      string tempName = "";
      string remainder = line;
      int remainderStart = newIndex;
      string trailing;
      if (initializerEnd + 1 < line.Length && StringUtil.CharAfter(line, initializerEnd + 1) == ',' && !Brackets.IsInside(line, initializerEnd + 1, BracketKind.Curly))
      {
        trailing = line.Substring(initializerEnd + 1).TrimEnd(';');
      }
      else
      {
        trailing = "";
      }
      // Without an assignment target, a temporary holds the object. Example: list.Add(new Point {
      // X = 1 }); becomes Point t = new Point();, t.X = 1; and then list.Add(t);.
      if (isAssignment)
      {
        line = StringUtil.GetIndent(line) + prefix + " new " + typeName + typeArguments + constructorArguments + trailing + ";";
      }
      else
      {
        tempName = Preprocessor.NewTempName;
        line = StringUtil.GetIndent(line) + typeName + typeArguments + " " + tempName + " = new " + typeName + typeArguments + constructorArguments + trailing + ";";
      }
      // The rewritten line is scanned again from its first new.
      newIndex = StringUtil.IndexOfWord(line, Keywords.New, 0, true);
      foreach (string assignment in assignments)
      {
        insertIndex = insertIndex + 1;
        if (isAssignment)
        {
          lines.Insert(insertIndex, StringUtil.CurrentIndent + targetName + "." + assignment + ";");
        }
        else
        {
          lines.Insert(insertIndex, StringUtil.CurrentIndent + tempName + "." + assignment + ";");
        }
      }
      if (!isAssignment)
      {
        remainder = TextUtil.ReplaceAt(remainder, remainderStart, 1 + initializerEnd - remainderStart, tempName);
        if (remainder.Trim().TrimEnd(';', ' ') == tempName)
        {
          remainder = "";
        }
        else
        {
          insertIndex = insertIndex + 1;
          lines.Insert(insertIndex, StringUtil.CurrentIndent + remainder.TrimStart());
        }
      }
    }
  }

  /// <summary>
  /// Converts member access chained on a new creation, such as new T(args).Member, through
  /// MemberChain with the created type. Creations not followed directly by their argument list are
  /// skipped.
  /// </summary>
  private static void ConvertChainedCreation(ref string line, MainPass state)
  {
    if (line.IndexOf('.') == -1)
    {
      return;
    }
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, CppKeywords.NewOperator, newIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      int afterNew = newIndex + CppKeywords.NewOperator.Length;
      if (afterNew != line.Length)
      {
        char next = StringUtil.CharAfter(line, afterNew);
        if (next == '(' || next == '=')
        {
          continue;
        }
        string typeName = Identifiers.FirstWord(line, afterNew + 1);
        if (typeName.Length != 0)
        {
          int parenIndex = line.IndexOf('(', newIndex);
          if (parenIndex != -1)
          {
            string typeArguments;
            int argumentsStart;
            int typeEnd = TextUtil.IndexOfText(line, typeName, afterNew + 1) + typeName.Length;
            char afterType = StringUtil.CharAfter(line, typeEnd);
            if (afterType == '<')
            {
              int angleStart = line.IndexOf('<', typeEnd);
              int angleEnd = Brackets.FindCloseAngle(line, angleStart);
              if (StringUtil.CharAfter(line, angleEnd + 1) != '(')
              {
                continue;
              }
              argumentsStart = line.IndexOf('(', angleEnd + 1);
              typeArguments = line.Substring(angleStart, 1 + angleEnd - angleStart);
            }
            else
            {
              if (afterType != '(')
              {
                continue;
              }
              argumentsStart = parenIndex;
              typeArguments = "";
            }
            if (ExprUtil.FindInitializer(ref line, ref newIndex, ref argumentsStart, out int chainStart, out int chainEnd))
            {
              string cppType = TypeMapper.ToCpp(typeName);
              MemberChain chain = new MemberChain(typeName, cppType, typeArguments, "", false, false, false, false, new MemberFlags(), false, false);
              int position = chainEnd + 1;
              int unusedIndex = -1;
              MemberChain.Convert(chain, ref line, ref chainStart, ref position, null, -1, ref unusedIndex, null, state);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Registers variables declared in the first clause of a for header and converts their types. var
  /// is resolved from the initializer's value for registration but written as auto. Example: for
  /// (var i = 0; i &lt; n; i++) becomes for (auto i = 0; ...), with i registered at the loop's
  /// depth.
  /// </summary>
  private static void ConvertForInitializer(ref string line, int depth)
  {
    int openParen = StringUtil.IndexOfCode(line, '(', 0);
    if (openParen == -1)
    {
      return;
    }
    string[] clauses = StringUtil.SplitTopLevel(Brackets.Inner(line, openParen), ';', false);
    if (clauses.Length != 3)
    {
      return;
    }
    string initializer = clauses[0].Trim();
    if (initializer.Length == 0)
    {
      return;
    }
    foreach (string part in StringUtil.SplitTopLevel(initializer, ',', false))
    {
      StatementParser.ParseDeclaration(part, out string variableName, out string declaredType);
      // Names already known to the symbol table are not declared again.
      if (declaredType.Length > 0 && !SymbolTable.Current.IsKnownVariable(variableName))
      {
        ExprUtil.SplitType(declaredType, out string typeName, out string typeArguments, out string arraySuffix);
        bool isVar;
        string cppType;
        if (typeName == "var")
        {
          isVar = true;
          int equalsIndex = initializer.IndexOf('=');
          if (equalsIndex > -1)
          {
            if (TypeResolver.TryGetType(initializer.Substring(equalsIndex + 1).Trim(), out string valueType, out string valueTypeArguments, out string valueArraySuffix, false, true))
            {
              typeName = valueType;
              cppType = TypeMapper.ToCpp(typeName);
              typeArguments = valueTypeArguments;
              arraySuffix = valueArraySuffix;
            }
            else
            {
              cppType = "auto";
            }
          }
          else
          {
            cppType = "auto";
          }
        }
        else
        {
          isVar = false;
          cppType = TypeMapper.ToCpp(typeName);
        }
        SymbolTable.Current.Register(variableName, cppType, false, depth + 1, false, typeArguments, arraySuffix, false, false, false, false, false, typeName, false, false);
        string replacement;
        if (isVar)
        {
          replacement = "auto ";
        }
        else
        {
          string pointerSuffix = CppHelper.GetPointerSuffix(cppType, false);
          // Types that the options keep in std::shared_ptr are written that way; others get their
          // pointer mark.
          if (Options.Cpp.UseSharedPtrFor(pointerSuffix))
          {
            replacement = "std::shared_ptr<" + cppType.Replace(".", "::") + typeArguments + "> ";
          }
          else
          {
            replacement = cppType + typeArguments + CppHelper.FormatPointer(pointerSuffix);
          }
        }
        line = StringUtil.ReplaceWord(line, declaredType + " ", replacement, false, true);
      }
    }
  }

  /// <summary>
  /// Converts new expressions. Arrays go to CppHelper's array creation or to a vector-style
  /// creation without new. Other creations lose new for exceptions, value types and collections, or
  /// become std::make_shared under smart pointers. Temporaries passed as arguments are handled by
  /// CppHelper.
  /// </summary>
  private static void ConvertNewExpressions(ref string line, MainPass state)
  {
    int newIndex = -1;
    while ((newIndex = StringUtil.IndexOfWord(line, Keywords.New + " ", newIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      int typeStart = newIndex + Keywords.New.Length + 1;
      string typeName = Identifiers.FirstWord(line.Substring(typeStart), 0);
      if (typeName.Length == 0)
      {
        continue;
      }
      int parenIndex = StringUtil.IndexOfCode(line, '(', newIndex);
      int squareIndex = StringUtil.IndexOfCode(line, '[', newIndex);
      // A '[' before any '(' means an array creation.
      if (squareIndex > -1 && (parenIndex == -1 || squareIndex < parenIndex))
      {
        string pointerSuffix = CppHelper.GetPointerSuffix(typeName, false);
        int squareEnd = Brackets.FindCloseSquare(line, squareIndex);
        // The rank takes every bracket group of a jagged array ("[3][]").
        while (squareEnd > -1 && StringUtil.CharAfter(line, squareEnd + 1) == '[')
        {
          squareEnd = Brackets.FindCloseSquare(line, squareEnd + 1);
        }
        int braceIndex;
        if (StringUtil.CharAfter(line, squareEnd + 1) == '{')
        {
          braceIndex = StringUtil.IndexOfCode(line, "{", squareEnd + 1, true);
        }
        else
        {
          braceIndex = -1;
        }
        string rank = line.Substring(squareIndex, 1 + squareEnd - squareIndex);
        string typeArguments;
        int angleIndex = StringUtil.IndexOfCode(line, '<', newIndex);
        if (angleIndex > -1 && angleIndex < squareIndex)
        {
          typeArguments = "<" + Brackets.Inner(line, angleIndex) + ">";
          typeArguments = TemplateHelper.NormalizeTypeArguments(typeArguments);
        }
        else
        {
          typeArguments = "";
        }
        string normalizedRank = rank;
        bool rankChanged = false;
        TemplateHelper.NormalizeArrayRank(ref normalizedRank);
        if (normalizedRank != rank)
        {
          rankChanged = true;
        }
        else if (rank == "[]" && braceIndex > -1 && !Options.Cpp.UseVectorsForArrays)
        {
          rank = CppHelper.InferArrayDimension(line, braceIndex);
        }
        // A rank changed by normalization, with no initializer, is replaced in the line before
        // conversion.
        if (rankChanged && braceIndex == -1)
        {
          line = TextUtil.ReplaceAt(line, squareIndex, rank.Length, normalizedRank);
          rank = normalizedRank;
          squareEnd = Brackets.FindCloseSquare(line, squareIndex);
          if (Options.Cpp.UseVectorsForArrays)
          {
            CppHelper.ConvertArrayCreationToVector(ref line, newIndex, rank, squareIndex, squareEnd, typeName, typeArguments);
          }
          else
          {
            CppHelper.ConvertArrayCreation(ref line, newIndex, rank, squareIndex, squareEnd, typeName, typeArguments);
          }
        }
        else if (!Options.Cpp.UseVectorsForArrays && TextUtil.IndexOfText(rank, "][") == -1)
        {
          CppHelper.ConvertArrayCreation(ref line, newIndex, rank, squareIndex, squareEnd, typeName, typeArguments);
        }
        else
        {
          // Vector form: the dimensions come from the first bracket group with its outer brackets
          // dropped. Example: new int[5] gives the array type followed by (5).
          string arrayType = CppHelper.GetArrayType(typeName, rank, typeArguments, pointerSuffix);
          if (Brackets.CountGroups(rank, BracketKind.Square) > 1)
          {
            int firstGroupEnd = Brackets.FindClose(rank, 0);
            rank = rank.Substring(0, firstGroupEnd + 1);
          }
          string dimensions = "";
          for (int i = 0; i < rank.Length; i++)
          {
            if (rank[i] == '[')
            {
              if (i == 0)
              {
                continue;
              }
              if (!Brackets.IsInside(rank, i, BracketKind.Square))
              {
                continue;
              }
            }
            else if (rank[i] == ']' && (i == rank.Length - 1 || !Brackets.IsInside(rank, i, BracketKind.Square)))
            {
              continue;
            }
            dimensions += rank[i].ToString();
          }
          dimensions = dimensions.Trim();
          bool hasElements;
          if (braceIndex > -1)
          {
            int braceEnd = Brackets.FindClose(line, braceIndex);
            if (braceEnd > -1)
            {
              // An initializer containing only braces and spaces counts as empty.
              hasElements = !StringUtil.ContainsOnly(Brackets.Inner(line, braceIndex, braceEnd), "{} ");
            }
            else
            {
              hasElements = false;
            }
          }
          else
          {
            hasElements = false;
          }
          // A std::vector is created by value, as the declarations hold it: no "new".
          string creation;
          // With an empty or element-only initializer, the creation is just the type, followed by
          // the brace list already in the line.
          if (braceIndex > -1 && dimensions.Length == 0 && !hasElements)
          {
            creation = arrayType;
          }
          else if (hasElements && (dimensions.Length == 0 || !StringUtil.ContainsOnly(dimensions, ",")))
          {
            creation = arrayType;
          }
          else
          {
            creation = arrayType + "(" + dimensions + ")";
          }
          line = TextUtil.ReplaceAt(line, newIndex, 1 + squareEnd - newIndex, creation);
          line = StringUtil.ReplaceText(line, "  {", " {", false, true);
        }
      }
      else
      {
        string cppType = TypeMapper.ToCpp(typeName);
        string typeArguments = "";
        // A generic creation followed by a brace initializer has that initializer converted for
        // one type argument (list) or two (dictionary).
        if (parenIndex > -1 && StringUtil.CharBefore(line, parenIndex - 1) == '>')
        {
          int angleEnd = line.LastIndexOf('>', parenIndex - 1);
          int angleStart = Brackets.FindOpenAngle(line, angleEnd);
          if (angleStart > -1)
          {
            typeArguments = line.Substring(angleStart, 1 + angleEnd - angleStart);
            typeArguments = TemplateHelper.NormalizeTypeArguments(typeArguments);
            if (angleEnd + 1 < line.Length && StringUtil.CharAfter(line, angleEnd + 1) == '(')
            {
              int argumentsEnd = Brackets.FindClose(line, parenIndex);
              if (argumentsEnd > -1 && argumentsEnd < line.Length && StringUtil.CharAfter(line, argumentsEnd + 1) == '{')
              {
                int braceStart = line.IndexOf('{', argumentsEnd + 1);
                int braceEnd = Brackets.FindClose(line, braceStart);
                if (braceEnd > -1)
                {
                  var arguments = GenericArgs.Split(typeArguments);
                  if (arguments.Count == 1)
                  {
                    SyntaxFixer.ConvertCollectionInitializer(ref line, arguments[0].TrimEnd('*', ' '), CollectionKind.ListType, braceStart, ref braceEnd);
                  }
                  else if (arguments.Count == 2)
                  {
                    SyntaxFixer.ConvertCollectionInitializer(ref line, arguments[1].TrimEnd('*', ' '), CollectionKind.DictionaryType, braceStart, ref braceEnd);
                  }
                }
              }
            }
          }
        }
        HeaderWriter.RegisterTypeUsage(cppType, GenericArgs.Count(typeArguments));
        ExceptionMapper.ConvertCreation(ref line, cppType, newIndex, ref parenIndex);
        // A thrown object is created by value, so new is removed. A standard exception built from
        // a non-literal string expression gets its message converted to a narrow string for the
        // configured string type.
        if (StringUtil.StartsWithToken(line, 0, Keywords.Throw, true, true))
        {
          int afterNew = newIndex + Keywords.New.Length;
          string thrownType = Identifiers.FirstWord(line, afterNew);
          if (thrownType.Length > 0 && parenIndex > -1)
          {
            int argumentsEnd = Brackets.FindClose(line, parenIndex);
            if (argumentsEnd > -1)
            {
              string arguments = Brackets.Inner(line, parenIndex, argumentsEnd);
              if (ExceptionMapper.IsStdException(thrownType))
              {
                if (!StringUtil.IsStringLiteral(arguments) && TypeResolver.IsStringExpression(arguments))
                {
                  parenIndex = line.IndexOf('(', afterNew);
                  argumentsEnd = Brackets.FindClose(line, parenIndex);
                  if (Options.Cpp.StringType == StringKind.StdWString)
                  {
                    line = TextUtil.ReplaceAt(line, parenIndex + 1, argumentsEnd - parenIndex - 1, "std::wstring_convert<std::codecvt_utf8<wchar_t>, wchar_t>().to_bytes(" + arguments + ")");
                  }
                  else if (Options.Cpp.StringType == StringKind.StdU16String)
                  {
                    line = TextUtil.ReplaceAt(line, parenIndex + 1, argumentsEnd - parenIndex - 1, "std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().to_bytes(" + arguments + ")");
                  }
                  else if (Options.Cpp.StringType == StringKind.StdU32String)
                  {
                    line = TextUtil.ReplaceAt(line, parenIndex + 1, argumentsEnd - parenIndex - 1, "std::wstring_convert<std::codecvt_utf8<char32_t>, char32_t>().to_bytes(" + arguments + ")");
                  }
                }
              }
              else
              {
                ExceptionMapper.Register(ref line, thrownType, state.Includes, arguments);
              }
            }
          }
          line = line.Remove(newIndex, Keywords.New.Length + 1);
          parenIndex -= Keywords.New.Length + 1;
        }
        else if (CppHelper.IsValueTypeCreation(line, newIndex))
        {
          line = line.Remove(newIndex, Keywords.New.Length + 1);
        }
        else if (TypeMapper.IsCollection(cppType) && !ContainerTypes.IsValueContainer(cppType))
        {
          line = line.Remove(newIndex, Keywords.New.Length + 1);
          parenIndex -= Keywords.New.Length + 1;
          // A std::map creation with a single integer argument loses that argument. Example:
          // std::map<K, V>(16) becomes std::map<K, V>().
          if (cppType == "std::map")
          {
            var mapEnd = TextUtil.IndexOfText(line, "std::map", newIndex) + "std::map".Length;
            if (mapEnd < line.Length && StringUtil.CharAfter(line, mapEnd) == '<')
            {
              var angleStart = line.IndexOf('<', mapEnd);
              var angleEnd = Brackets.FindCloseAngle(line, angleStart);
              if (angleEnd > -1 && angleEnd < line.Length - 1 && StringUtil.CharAfter(line, angleEnd + 1) == '(')
              {
                var argumentsStart = line.IndexOf('(', angleEnd + 1);
                var argumentsEnd = Brackets.FindClose(line, argumentsStart);
                if (argumentsEnd > -1)
                {
                  string arguments = Brackets.Inner(line, argumentsStart, argumentsEnd);
                  if (arguments.Length > 0 && StringUtil.SplitTopLevel(arguments, ',', false).Length == 1 && TypeResolver.IsIntegerExpression(arguments))
                  {
                    line = line.Remove(argumentsStart + 1, argumentsEnd - argumentsStart - 1);
                  }
                }
              }
            }
          }
        }
        else if (Options.Cpp.UseSmartPointers)
        {
          // Under smart pointers, new T<...> becomes std::make_shared<T<...>>, keeping the
          // argument list. Example: new Foo(1, 2) becomes std::make_shared<Foo>(1, 2).
          int typeIndex = TextUtil.IndexOfText(line, typeName, newIndex);
          int typeEnd = typeIndex + typeName.Length;
          int lastTypeChar;
          if (typeEnd < line.Length && StringUtil.CharAfter(line, typeEnd) == '<')
          {
            int angleStart = line.IndexOf('<', typeEnd);
            int angleEnd = Brackets.FindCloseAngle(line, angleStart);
            if (angleEnd > -1)
            {
              lastTypeChar = angleEnd;
            }
            else
            {
              return;
            }
          }
          else
          {
            lastTypeChar = typeEnd - 1;
          }
          string createdType = line.Substring(typeIndex, 1 + lastTypeChar - typeIndex);
          line = TextUtil.ReplaceAt(line, newIndex, 1 + lastTypeChar - newIndex, "std::make_shared<" + createdType + ">");
        }
        else if (state.InMethodBody && Brackets.IsInside(line, newIndex, BracketKind.Round) && parenIndex > -1)
        {
          int argumentsEnd = Brackets.FindClose(line, parenIndex);
          if (argumentsEnd > -1 && argumentsEnd + 1 < line.Length)
          {
            char following = StringUtil.CharAfter(line, argumentsEnd + 1);
            if (following == ',' || following == ')')
            {
              if (!LineClassifier.IsDeclaration(line) || StringUtil.StartsWithToken(line, 0, Keywords.While, true, true) || StringUtil.StartsWithToken(line, 0, Keywords.If, true, true))
              {
                CppHelper.ConvertTemporaryCreation(ref line, ref newIndex, cppType, typeArguments, parenIndex, argumentsEnd);
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// typeof(T) becomes typeid(T) for type parameters and known types; any other typeof gets a note
  /// and stays as it is.
  /// </summary>
  private static void ConvertTypeOf(ref string line)
  {
    if (line.IndexOf('(') > -1)
    {
      int typeOfIndex = -1;
      while ((typeOfIndex = StringUtil.IndexOfWord(line, "typeof(", typeOfIndex + 1, true)) > -1)
      {
        if (App.Canceled)
        {
          return;
        }
        int openParen = line.IndexOf('(', typeOfIndex);
        int closeParen = Brackets.FindClose(line, openParen);
        if (closeParen > -1)
        {
          string typeName = Brackets.Inner(line, openParen, closeParen);
          if (ClassContext.Current.IsTypeParameter(typeName) || ClassContext.Current.IsKnownType(typeName))
          {
            line = TextUtil.ReplaceAt(line, typeOfIndex, "typeof".Length, "typeid");
          }
          else
          {
            Notes.Add(NoteKind.NoEquivalentToTypeOf);
          }
        }
      }
    }
  }

  /// <summary>
  /// Turns foreach (Type x in coll) into a range-based for. For var, the element type is inferred
  /// from the collection, and the variable is registered with flags for dictionary keys or values.
  /// Example: foreach (var k in map.Keys) becomes for (auto k : map), with k registered as a key.
  /// </summary>
  private static void ConvertForEach(ref string line, int depth)
  {
    int openParen = line.IndexOf('(');
    string declaration = LineClassifier.GetForEachVariable(line, openParen, out int inIndex);
    string variableName;
    if (DeclarationConverter.ParseDeclaration(declaration, false, out string declarationText, out string typeName, out string cppType, out string arraySuffix, out List<string> names, out bool hasInitializer, out List<string> values, out bool isPointer, out string typeArguments, out string pointerSuffix, out bool isConst, out bool isVar))
    {
      variableName = names[0];
    }
    else
    {
      variableName = "";
    }
    int closeParen = Brackets.FindClose(line, openParen);
    // Without a closing parenthesis, only the keywords are replaced in the text.
    if (closeParen == -1)
    {
      line = StringUtil.ReplaceText(line, Keywords.Foreach, Keywords.For, false, true);
      line = StringUtil.ReplaceText(line, " in ", " : ", false, true);
      if (isVar)
      {
        line = StringUtil.ReplaceText(line, "var ", "auto ", false, true);
      }
      return;
    }
    // A deconstructing loop variable becomes a structured binding. Example: var (a, b) becomes
    // auto [a, b] in front of : pairs.
    if (TryConvertDeconstruction(declaration + "=foo;", out string deconstruction))
    {
      if (deconstruction.Length > 0)
      {
        int equalsIndex = deconstruction.IndexOf('=');
        if (equalsIndex > -1)
        {
          line = StringUtil.ReplaceWord(line, declaration, deconstruction.Substring(0, equalsIndex).Trim(), false, true);
        }
        Notes.Add(NoteKind.DecompositionDeclarationRequiresCPlus17);
        line = StringUtil.ReplaceText(line, Keywords.Foreach, Keywords.For, false, true);
        line = StringUtil.ReplaceText(line, " in ", " : ", false, true);
        if (isVar)
        {
          line = StringUtil.ReplaceText(line, "var ", "auto ", false, true);
        }
      }
      return;
    }
    string collection = line.Substring(inIndex + 2, closeParen - (inIndex + 2)).Trim();
    bool useAuto = false;
    if (isVar)
    {
      useAuto = true;
    }
    else if (arraySuffix.Length == 0 && TypeResolver.GetBuiltInKind(cppType) == BuiltInType.Object && !Options.Cpp.UseStdAny)
    {
      cppType = "var";
      useAuto = true;
    }
    string pointerMark = "";
    if (isPointer)
    {
      pointerMark = "*";
      line = StringUtil.ReplaceText(line, cppType + " " + pointerSuffix, cppType + pointerSuffix, false, true);
    }
    else if (!useAuto)
    {
      pointerMark = CppHelper.GetPointerSuffix(cppType, false);
    }
    string collectionType = "";
    bool isKeys = false;
    bool isValues = false;
    // Keys and Values iterate the dictionary itself; the key or value flag, together with the
    // element type taken from the dictionary's arguments, lets later uses pick the right part of
    // each pair.
    if (TextUtil.EndsWithText(collection, ".Keys"))
    {
      string dictionary = collection.Substring(0, collection.Length - ".Keys".Length);
      if (TypeResolver.TryGetType(dictionary, out string dictionaryType, out string dictionaryArguments, out _, false, true))
      {
        collectionType = dictionaryType;
        collection = dictionary;
        isKeys = true;
        if (isVar && dictionaryArguments.Length > 0)
        {
          typeName = GenericArgs.GetArgument(dictionaryArguments, 0);
          cppType = TypeMapper.ToCpp(typeName);
        }
      }
    }
    else if (TextUtil.EndsWithText(collection, ".Values"))
    {
      string dictionary = collection.Substring(0, collection.Length - ".Values".Length);
      if (TypeResolver.TryGetType(dictionary, out string dictionaryType, out string dictionaryArguments, out _, false, true))
      {
        collectionType = dictionaryType;
        collection = dictionary;
        isValues = true;
        if (isVar && dictionaryArguments.Length > 0)
        {
          typeName = GenericArgs.GetArgument(dictionaryArguments, 1);
          cppType = TypeMapper.ToCpp(typeName);
        }
      }
    }
    else if (typeArguments.Length > 0)
    {
      if (typeName == "KeyValuePair" || typeName == "System.Collections.Generic.KeyValuePair")
      {
        collectionType = "std::unordered_map";
        if (isVar)
        {
          typeName = "Dictionary";
          cppType = collectionType;
        }
      }
    }
    if (collectionType.Length == 0)
    {
      if (TypeResolver.TryGetType(collection, out string resolvedType, out string resolvedArguments, out string resolvedArraySuffix, false, true))
      {
        collectionType = resolvedType;
        if (isVar)
        {
          if (resolvedArraySuffix.Length > 0)
          {
            typeName = resolvedType;
            cppType = TypeMapper.ToCpp(typeName);
            typeArguments = resolvedArguments;
          }
          else if (resolvedArguments.Length == 0 && TypeResolver.GetBuiltInKind(collectionType) == BuiltInType.String)
          {
            typeName = "char";
            cppType = TypeMapper.ToCpp(typeName);
          }
          else if (resolvedArguments.Length > 0 && (collectionType == "IEnumerable" || collectionType == "System.Collections.Generic.IEnumerable"))
          {
            ExprUtil.SplitType(GenericArgs.GetSingleArgument(resolvedArguments), out string elementName, out string elementArguments, out string elementArraySuffix);
            typeName = elementName;
            cppType = TypeMapper.ToCpp(typeName);
            typeArguments = elementArguments;
            arraySuffix = elementArraySuffix;
          }
          else if (GenericArgs.Count(resolvedArguments) == 2 && (TypeMapper.ToCpp(collectionType) == "std::unordered_map" || TypeMapper.ToCpp(collectionType) == "std::map"))
          {
            // A dictionary is enumerated by its key-value pairs; indexing it ("[0]" below) would
            // give the value type.
            typeName = "KeyValuePair";
            cppType = TypeMapper.ToCpp(typeName);
            typeArguments = resolvedArguments;
          }
          else
          {
            if (TypeResolver.TryGetType(collection + "[0]", out string elementName, out string elementArguments, out string elementArraySuffix, false, true))
            {
              typeName = elementName;
              cppType = TypeMapper.ToCpp(typeName);
              typeArguments = elementArguments;
              arraySuffix = elementArraySuffix;
            }
          }
        }
      }
      else
      {
        collectionType = "unknown";
      }
    }
    string dereference = "";
    if (!Options.Cpp.UseSmartPointers)
    {
      // Without smart pointers, a collection held in a pointer variable is dereferenced in the
      // loop.
      var collectionName = Identifiers.FirstIdentifier(collection, 0);
      if (collectionName.Length > 0)
      {
        VariableRecord variable = SymbolTable.Current.FindVariable(collectionName);
        if (variable != null && variable.TypeInfo.IsPointer)
        {
          dereference = "*";
        }
      }
    }
    // Only an unknown collection gets an explicit element type (shared_ptr, auto or the declared
    // type); a known one always uses auto.
    if (collectionType == "unknown")
    {
      if (Options.Cpp.UseSharedPtrFor(pointerMark))
      {
        line = StringUtil.GetIndent(line) + Keywords.For + " (std::shared_ptr<" + cppType.Replace(".", "::") + pointerSuffix + "> " + variableName + " : " + collection + ")";
      }
      else if (useAuto)
      {
        line = StringUtil.GetIndent(line) + Keywords.For + " (auto " + variableName + " : " + dereference + collection + ")";
      }
      else
      {
        string elementType = cppType + pointerSuffix + arraySuffix + CppHelper.FormatPointer(pointerMark);
        line = StringUtil.GetIndent(line) + Keywords.For + " (" + elementType + variableName + " : " + dereference + collection + ")";
      }
    }
    else
    {
      line = StringUtil.GetIndent(line) + Keywords.For + " (auto " + variableName + " : " + dereference + collection + ")";
    }
    // Registered at the loop's depth, one below the stack count passed in.
    SymbolTable.Current.Register(variableName, cppType, false, depth + 1, false, typeArguments, arraySuffix, true, isKeys, isValues, false, false, typeName, false, false);
  }

  /// <summary>
  /// Wraps casts followed by member access in parentheses, then converts that member access with
  /// the cast type. Example: static_cast&lt;T*&gt;(p).m becomes (static_cast&lt;T*&gt;(p)).m, and
  /// the chain after it is converted. Lines without '(' or '&lt;' are returned unchanged.
  /// </summary>
  private static void ParenthesizeCasts(ref string line, MainPass state)
  {
    if (line.IndexOf('(') == -1)
    {
      return;
    }
    if (line.IndexOf('<') == -1)
    {
      return;
    }
    int castIndex = -1;
    int staticIndex = -1;
    int otherIndex = -1;
    int dynamicIndex = -1;
    while ((staticIndex = StringUtil.IndexOfCode(line, "static_cast<", castIndex + 1, true)) > -1 || (dynamicIndex = StringUtil.IndexOfCode(line, "dynamic_cast<", castIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      if (staticIndex > -1)
      {
        castIndex = staticIndex;
      }
      else if (otherIndex > -1)
      {
        castIndex = otherIndex;
      }
      else if (dynamicIndex > -1)
      {
        castIndex = dynamicIndex;
      }
      else
      {
        break;
      }
      if (castIndex == 0 || StringUtil.CharBefore(line, castIndex - 1) != '(')
      {
        int angleStart = line.IndexOf('<', castIndex);
        int angleEnd = Brackets.FindCloseAngle(line, angleStart);
        if (angleEnd > -1 && StringUtil.CharAfter(line, angleEnd + 1) == '(')
        {
          int argumentsStart = line.IndexOf('(', angleEnd + 1);
          int argumentsEnd = Brackets.FindClose(line, argumentsStart);
          if (argumentsEnd > -1)
          {
            int afterCast = argumentsEnd + 1;
            if (afterCast < line.Length)
            {
              if (StringUtil.CharAfter(line, afterCast) == '.' || StringUtil.StartsWithToken(line, afterCast, "->", false, true))
              {
                line = line.Insert(afterCast, ")");
                line = line.Insert(castIndex, "(");
                // The cast moved one position right, so the index is moved as well and the same
                // cast is not found again.
                castIndex++;
              }
            }
          }
        }
      }
    }
    castIndex = -1;
    while ((staticIndex = StringUtil.IndexOfCode(line, "(static_cast<", castIndex + 1, true)) > -1 || (dynamicIndex = StringUtil.IndexOfCode(line, "(dynamic_cast<", castIndex + 1, true)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      if (staticIndex > -1)
      {
        castIndex = staticIndex;
      }
      else if (otherIndex > -1)
      {
        castIndex = otherIndex;
      }
      else if (dynamicIndex > -1)
      {
        castIndex = dynamicIndex;
      }
      else
      {
        break;
      }
      int groupEnd = Brackets.FindClose(line, castIndex);
      if (groupEnd == -1)
      {
        break;
      }
      int afterGroup = groupEnd + 1;
      bool isMemberAccess = StringUtil.CharAfter(line, afterGroup) == '.';
      // -> after a parenthesized cast becomes '.', so MemberChain sees one form of member access.
      if (!isMemberAccess && StringUtil.StartsWithToken(line, afterGroup, "->", false, true))
      {
        line = TextUtil.ReplaceAt(line, afterGroup, "->".Length, '.');
        isMemberAccess = true;
      }
      if (isMemberAccess)
      {
        int angleStart = line.IndexOf('<', castIndex);
        string castType = Brackets.Inner(line, angleStart);
        castType = castType.TrimEnd('*', '&', ' ');
        if (castType.Length == 0)
        {
          break;
        }
        ExprUtil.SplitType(castType, out string typeName, out string typeArguments, out string arraySuffix);
        string cppType = TypeMapper.ToCpp(typeName);
        MemberChain chain = new MemberChain(typeName, cppType, typeArguments, arraySuffix, false, false, false, false, new MemberFlags(), false, false);
        int unusedIndex = -1;
        MemberChain.Convert(chain, ref line, ref castIndex, ref afterGroup, null, -1, ref unusedIndex, null, state);
      }
    }
  }

  /// <summary>
  /// Turns C-style casts into static_cast. Example: (int)x becomes static_cast&lt;int&gt;(x), with
  /// the type as CppHelper.GetCastType gives it. The scan resumes just inside the new call, so
  /// casts nested in the operand are converted too.
  /// </summary>
  private static void ConvertCasts(ref string line)
  {
    int parenIndex = -1;
    while ((parenIndex = StringUtil.IndexOfCode(line, '(', parenIndex + 1)) > -1)
    {
      if (App.Canceled)
      {
        return;
      }
      if (StatementParser.TryParseCast(ref line, parenIndex, out int operandStart, out string castType, out string operand))
      {
        int operandEnd = operandStart + operand.Length;
        operand = operand.Trim();
        operand = ExprUtil.StripParentheses(operand);
        string cppType = CppHelper.GetCastType(castType);
        string typeArgument = "<" + cppType + ">";
        string cast = "static_cast" + typeArgument + "(" + operand + ")";
        line = TextUtil.ReplaceAt(line, parenIndex, 1 + operandEnd - parenIndex, cast);
        parenIndex += "static_cast".Length + typeArgument.Length;
      }
    }
  }

  /// <summary>
  /// Converts each base type, drops the pointer marks that type conversion adds, and joins them
  /// with ", ".
  /// </summary>
  private static string ConvertBaseList(string baseList)
  {
    string[] parts = StringUtil.SplitTopLevel(baseList, ',', false);
    string first = parts[0].Trim();
    TypeNameConverter.ConvertTypes(ref first);
    string result = first.TrimEnd('*');
    for (int i = 1; i < parts.Length; i++)
    {
      string part = parts[i].Trim();
      TypeNameConverter.ConvertTypes(ref part);
      result = result + ", " + part.TrimEnd('*');
    }
    TypeNameConverter.ConvertDottedNames(ref result);
    return result;
  }

  /// <summary>
  /// Pops the top block and reports what kind of block it was through the flags. Checked, unchecked
  /// and fixed blocks add a note and set emitClose to false, so no closing brace is written. An
  /// empty stack, or a block still waiting for its brace when requireOpenBlock is set, gives null.
  /// </summary>
  private static Block PopBlock(MainPass state, List<string> lines, int index, bool requireOpenBlock, out bool closedClass, out bool closedStruct, out bool closedMember, out bool closedGetter, out bool closedSetter, out bool closedEnum, out bool closedInterface, out bool closedNamespace, out bool closedMethod, out bool emitClose)
  {
    closedClass = false;
    closedStruct = false;
    closedMember = false;
    closedGetter = false;
    closedSetter = false;
    closedEnum = false;
    closedInterface = false;
    closedNamespace = false;
    closedMethod = false;
    emitClose = true;
    if (state.BlockStack.Count == 0)
    {
      return null;
    }
    Block block = state.BlockStack.Pop();
    if (requireOpenBlock && block.State != BlockState.WaitingForClosingBrace)
    {
      return null;
    }
    switch (block.Type)
    {
      case BlockType.ClassBlock:
        closedClass = true;
        break;
      case BlockType.StructBlock:
        closedStruct = true;
        break;
      case BlockType.CheckedBlock:
        Notes.Add(NoteKind.EndOfCheckedBlock);
        emitClose = false;
        break;
      case BlockType.UncheckedBlock:
        Notes.Add(NoteKind.EndOfUnCheckedBlock);
        emitClose = false;
        break;
      case BlockType.MethodBlock:
      case BlockType.OperatorBlock:
        closedMember = true;
        closedMethod = true;
        break;
      case BlockType.PropertyBlock:
        closedMember = true;
        break;
      case BlockType.GetBlock:
        closedGetter = true;
        closedMethod = true;
        break;
      case BlockType.SetBlock:
        closedSetter = true;
        closedMethod = true;
        break;
      case BlockType.NamespaceBlock:
        closedNamespace = true;
        break;
      case BlockType.EnumBlock:
        closedEnum = true;
        break;
      case BlockType.InterfaceBlock:
        closedInterface = true;
        break;
      case BlockType.FixedBlock:
        Notes.Add(NoteKind.EndOfFixedBlock);
        emitClose = false;
        break;
      default:
        break;
    }
    return block;
  }

  /// <summary>
  /// Writes loop cleanup for break or continue at the depth of the innermost loop block. Example:
  /// with 5 blocks and the loop second from the top (i = 1), cleanup runs at depth 4.
  /// </summary>
  private static void EmitLoopCleanup(MainPass state)
  {
    Block[] blocks = state.BlockStack.ToArray();
    for (int i = 0; i < blocks.Length; i++)
    {
      if (blocks[i].Type == BlockType.DoWhileBlock || blocks[i].Type == BlockType.ForBlock || blocks[i].Type == BlockType.ForEachBlock || blocks[i].Type == BlockType.WhileBlock)
      {
        int depth = state.BlockStack.Count - i;
        SymbolTable.Current.EmitScopeCleanup(depth, state.Output, false, "", true);
        return;
      }
    }
  }

  /// <summary>
  /// Handles deconstructions. (var x, var y) = expr becomes auto [x, y] = expr, and var (x, y) =
  /// expr becomes the same. Mixed declarations and plain (a, b) = expr assignments only get a note
  /// and come back with empty text. Every case returns true; false means the line is not a
  /// deconstruction.
  /// </summary>
  private static bool TryConvertDeconstruction(string line, out string converted)
  {
    converted = "";
    if (StringUtil.StartsWithToken(line, 0, '(', true))
    {
      int openParen = line.IndexOf('(');
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen > -1 && closeParen + 1 < line.Length && StringUtil.CharAfter(line, closeParen + 1) == '=' && !StringUtil.StartsWithToken(line, closeParen + 1, "=>", true, true))
      {
        string inner = Brackets.Inner(line, openParen, closeParen);
        if (inner.Length > 0)
        {
          string[] parts = StringUtil.SplitTopLevel(inner, ',', false);
          // A space in the first part means declarations; without one, the parts are existing
          // variables being assigned.
          if (parts[0].Trim().Contains(" "))
          {
            string names = "";
            bool allVar = true;
            foreach (string part in parts)
            {
              if (StringUtil.StartsWithToken(part, 0, "var ", true, true))
              {
                if (names.Length > 0)
                {
                  names += ", ";
                }
                names += Identifiers.LastIdentifier(part.Trim(), -1);
              }
              else
              {
                allVar = false;
                break;
              }
            }
            if (allVar)
            {
              int equalsIndex = line.IndexOf('=', closeParen + 1);
              string assignment = line.Substring(equalsIndex);
              converted = StringUtil.GetIndent(line) + "auto [" + names + "] " + assignment;
            }
            else
            {
              Notes.Add(NoteKind.DeconstructionDeclarations);
            }
          }
          else
          {
            Notes.Add(NoteKind.DeconstructionAssignments);
          }
          return true;
        }
      }
    }
    else if (StringUtil.StartsWithToken(line, 0, "var", true, true) && StringUtil.CharAfter(line.TrimStart(), "var".Length) == '(')
    {
      int openParen = line.IndexOf('(');
      int closeParen = Brackets.FindClose(line, openParen);
      if (closeParen > -1 && closeParen + 1 < line.Length && StringUtil.CharAfter(line, closeParen + 1) == '=' && !StringUtil.StartsWithToken(line, closeParen + 1, "=>", true, true))
      {
        int equalsIndex = line.IndexOf('=', closeParen + 1);
        string assignment = line.Substring(equalsIndex);
        converted = StringUtil.GetIndent(line) + "auto [" + Brackets.Inner(line, openParen, closeParen) + "] " + assignment;
        return true;
      }
    }
    return false;
  }
}
