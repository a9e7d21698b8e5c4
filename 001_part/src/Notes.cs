using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Conversion notes: what has no C++ equivalent is written as a comment line before the converted
/// line. Every message written is also kept in Recorded, which the caller clears for each run.
/// </summary>
internal static class Notes
{
  public const string Prefix = "// C++ TODO: ";
  private static readonly List<NoteKind> pending = new List<NoteKind>();
  private static readonly HashSet<NoteKind> addedThisLine = new HashSet<NoteKind>();

  /// <summary>
  /// Every note message written since the caller last cleared the list.
  /// </summary>
  public static List<string> Recorded { get; } = new List<string>();

  /// <summary>
  /// Starts a new source line. A note added more than once for one line is written once.
  /// </summary>
  public static void BeginLine()
  {
    addedThisLine.Clear();
  }

  /// <summary>
  /// Records a note for the current line. It is written by the next Flush.
  /// </summary>
  public static void Add(NoteKind kind)
  {
    if (addedThisLine.Add(kind))
    {
      pending.Add(kind);
    }
  }

  /// <summary>
  /// Writes the notes recorded for the current line to output, each as a comment line at the
  /// indent of the current line.
  /// </summary>
  public static void Flush(StringBuilder output)
  {
    if (pending.Count == 0 || output == null)
    {
      return;
    }
    foreach (var kind in pending)
    {
      Write(output, Message(kind));
    }
    pending.Clear();
  }

  /// <summary>
  /// Writes one note to output at once, without waiting for the end of the line.
  /// </summary>
  public static void AddTo(StringBuilder output, NoteKind kind)
  {
    Write(output, Message(kind));
  }

  /// <summary>
  /// A line whose conversion threw is reported as a note comment, followed by the source line
  /// commented out. Inside a nested conversion only the note is written.
  /// </summary>
  public static void ReportException(StringBuilder output, bool isNested, Exception ex)
  {
    string message = "this line could not be converted (" + ex.GetType().Name + ": " + ex.Message.Replace("\r", " ").Replace("\n", " ") + ")";
    Write(output, message);
    string source = isNested ? null : ConversionState.CurrentLine;
    if (!string.IsNullOrEmpty(source) && output != null)
    {
      output.Append("\r\n" + Indent() + "//" + source.Trim());
    }
  }

  private static void Write(StringBuilder output, string message)
  {
    Recorded.Add(message);
    if (output == null)
    {
      return;
    }
    if (output.Length > 0)
    {
      output.Append("\r\n");
    }
    output.Append(Indent() + Prefix + message);
  }

  private static string Indent()
  {
    return StringUtil.CurrentIndent ?? "";
  }

  /// <summary>
  /// The readable message of each note kind.
  /// </summary>
  public static string Message(NoteKind kind)
  {
    switch (kind)
    {
      case NoteKind.CSharpUnsafeCode:
        return "C# 'unsafe' code is not converted";
      case NoteKind.CasePatternVariable:
        return "C++ has no equivalent to a C# 'case' with a pattern variable";
      case NoteKind.CasePositionalPattern:
        return "C++ has no equivalent to a C# 'case' with a positional pattern";
      case NoteKind.CaseStatementRelationalPattern:
        return "C++ 'case' labels cannot use C# relational patterns";
      case NoteKind.CaseWhenKeyword:
        return "C++ has no equivalent to a C# 'case ... when' guard";
      case NoteKind.CatchFilter:
        return "C++ has no equivalent to a C# exception filter";
      case NoteKind.CoalesceOperator:
        return "the C# '??' operator could not be converted";
      case NoteKind.DecompositionDeclarationRequiresCPlus17:
        return "structured bindings ('auto [a, b]') require C++17";
      case NoteKind.DeconstructionAssignments:
        return "C++ has no equivalent to C# deconstruction assignments";
      case NoteKind.DeconstructionDeclarations:
        return "C++ has no equivalent to this C# deconstruction declaration";
      case NoteKind.DllImportConversion:
        return "check the converted DllImport declaration below";
      case NoteKind.EndOfCheckedBlock:
        return "end of the original C# 'checked' block";
      case NoteKind.EndOfFixedBlock:
        return "end of the original C# 'fixed' block";
      case NoteKind.EndOfUnCheckedBlock:
        return "end of the original C# 'unchecked' block";
      case NoteKind.EventCannotBeConvertedToCPlus:
        return "this C# event cannot be converted to C++";
      case NoteKind.EventWireups:
        return "C++ has no equivalent to C# event wireups";
      case NoteKind.GenericCovarianceContravariance:
        return "C++ has no equivalent to C# generic covariance or contravariance ('in'/'out')";
      case NoteKind.IsOperatorPatternVariable:
        return "C++ has no equivalent to a C# 'is' pattern variable";
      case NoteKind.LocalFunction:
        return "C++ has no equivalent to a C# local function";
      case NoteKind.MultithreadLocking:
        return "there is no built-in C++ equivalent to a C# 'lock' block";
      case NoteKind.NoBaseClassDetermined:
        return "the base class could not be determined";
      case NoteKind.NoCurrentClassDetermined:
        return "the current class could not be determined";
      case NoteKind.NoEquivalentToAttributes:
        return "C++ has no equivalent to C# attributes";
      case NoteKind.NoEquivalentToAwait:
        return "C++ has no equivalent to C# 'await'";
      case NoteKind.NoEquivalentToTypeOf:
        return "C++ has no equivalent to this C# 'typeof'";
      case NoteKind.NoExternAlias:
        return "C++ has no equivalent to a C# 'extern alias'";
      case NoteKind.NoFixedBlockEquivalent:
        return "there is no C++ equivalent to a 'fixed' block";
      case NoteKind.PartialMethods:
        return "C++ has no equivalent to C# partial methods";
      case NoteKind.RecordsNotConverted:
        return "C# records are not converted";
      case NoteKind.StackAllocKeyword:
        return "C++ has no equivalent to the C# 'stackalloc' keyword";
      case NoteKind.SwitchOnTuplePattern:
        return "C++ has no equivalent to a C# switch on a tuple";
      case NoteKind.TupleField:
        return "C# tuple fields are not converted";
      case NoteKind.TupleReturningMethod:
        return "C# methods returning tuples are not converted";
      case NoteKind.TupleVariable:
        return "C# tuple variables are not converted";
      case NoteKind.UnsupportedSignature:
        return "this C# signature is not supported in C++";
      case NoteKind.UsingBlockReplaced:
        return "the C# 'using' block was replaced by a C++ scope";
      case NoteKind.WithExpressions:
        return "C++ has no equivalent to C# 'with' expressions";
      default:
        return kind.ToString();
    }
  }
}
