using System;
using System.Collections.Generic;
using System.Text;

internal static class Notes
{
  public const string Prefix = "// C++ TODO: ";
  private static readonly List<NoteKind> pending = new List<NoteKind>();
  private static readonly HashSet<NoteKind> addedThisLine = new HashSet<NoteKind>();

  public static List<string> Recorded { get; } = new List<string>();

  public static void BeginLine()
  {
    addedThisLine.Clear();
  }

  public static void Add(NoteKind kind)
  {
    if (addedThisLine.Add(kind))
    {
      pending.Add(kind);
    }
  }

  public static void Flush(StringBuilder output)
  {
    if (pending.Count == 0 || output == null)
    {
      return;
    }
    foreach (var kind in pending)
    {
      AddTo(output, kind);
    }
    pending.Clear();
  }

  public static void AddTo(StringBuilder output, NoteKind kind)
  {
    Write(output, Message(kind));
  }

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
      case NoteKind.FinallyClause:
        return "C++ has no 'finally': this block runs only when the try or catch block ends normally";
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
      case NoteKind.MemberSameNameAsEnclosingType:
        return "a member named like its enclosing type hides the type name in C++";
      case NoteKind.MethodSameNameAsChangedMethodName:
        return "this method hides an inherited virtual or interface method of the same name";
      case NoteKind.FieldSameNameAsClassMethod:
        return "this field hides an inherited virtual or interface method of the same name";
      case NoteKind.KeywordRenameBlocked:
        return "the C++ name given to this keyword is already taken";
      case NoteKind.LambdaExpressionCouldNotBeConverted:
        return "this lambda expression could not be converted";
      case NoteKind.NoLinqEquivalent:
        return "C++ has no direct equivalent to this LINQ query";
      case NoteKind.YieldKeyword:
        return "C++ has no equivalent to C# 'yield'";
      case NoteKind.DynamicType:
        return "C++ has no equivalent to C# 'dynamic'";
      case NoteKind.GotoCaseStatement:
        return "'goto case' became a jump to a label";
      case NoteKind.CheckedExpression:
        return "C++ has no equivalent to a C# 'checked' or 'unchecked' expression";
      case NoteKind.NestedTypeDerivesFromEnclosingType:
        return "C++ cannot derive a nested type from its still incomplete enclosing type";
      case NoteKind.GarbageCollectorCall:
        return "C++ has no garbage collector to call";
      case NoteKind.SharedFromThisInConstructor:
        return "'shared_from_this' cannot be used in a constructor";
      case NoteKind.TemporaryObjectNotDeleted:
        return "this temporary object is never deleted";
      default:
        return kind.ToString();
    }
  }
}
