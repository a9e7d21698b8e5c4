using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The type of an expression on which members are accessed (a cast, a creation), and the
/// conversion of that access to C++.
/// </summary>
internal sealed class MemberChain
{
  public string TypeName { get; }
  public string CppType { get; }
  public string TypeArguments { get; }
  public string ArraySuffix { get; }
  public bool IsStatic { get; }
  public bool IsPointer { get; }
  public bool IsValueType { get; }
  public bool IsConst { get; }
  public MemberFlags Flags { get; }
  public bool IsNullable { get; }
  public bool IsTypeParameter { get; }

  public MemberChain(string typeName, string cppType, string typeArguments, string arraySuffix, bool isStatic, bool isPointer, bool isValueType, bool isConst, MemberFlags flags, bool isNullable, bool isTypeParameter)
  {
    TypeName = typeName ?? "";
    CppType = cppType ?? "";
    TypeArguments = typeArguments ?? "";
    ArraySuffix = arraySuffix ?? "";
    IsStatic = isStatic;
    IsPointer = isPointer;
    IsValueType = isValueType;
    IsConst = isConst;
    Flags = flags ?? new MemberFlags();
    IsNullable = isNullable;
    IsTypeParameter = isTypeParameter;
  }

  /// <summary>
  /// True when members of the value are reached through a pointer: a class type held by a
  /// (smart) pointer, as opposed to strings, collections, arrays, value types and std::any.
  /// </summary>
  private bool IsReachedByPointer
  {
    get
    {
      if (IsPointer)
      {
        return true;
      }
      if (IsValueType || IsStatic || IsNullable || ArraySuffix.Length > 0 || TypeMapper.IsCollection(CppType) || TypeResolver.GetBuiltInKind(CppType) != BuiltInType.None)
      {
        return false;
      }
      if (CppType.StartsWith("std::") || ClassContext.Current.IsTypeParameter(TypeName))
      {
        return false;
      }
      return CppHelper.GetPointerSuffix(CppType, false).Length > 0;
    }
  }

  /// <summary>
  /// Converts the member access at position (a '.' or "-&gt;" after the expression that starts at
  /// start): "::" for a static type, "-&gt;" through a pointer, '.' otherwise. Length and Count on
  /// strings, arrays and collections become size(). position ends after the converted member.
  /// </summary>
  public static void Convert(MemberChain chain, ref string line, ref int start, ref int position, List<string> lines, int index, ref int insertIndex, StringBuilder output, MainPass state)
  {
    if (chain == null || position < 0 || position >= line.Length)
    {
      return;
    }
    int operatorLength;
    if (line[position] == '.')
    {
      operatorLength = 1;
    }
    else if (StringUtil.StartsWithToken(line, position, "->", false, true))
    {
      operatorLength = 2;
    }
    else
    {
      return;
    }
    string accessOperator = chain.IsStatic ? "::" : chain.IsReachedByPointer ? "->" : ".";
    string member = Identifiers.FirstIdentifier(line, position + operatorLength);
    int memberEnd = line.IndexOf(member, position + operatorLength, StringComparison.Ordinal) + member.Length;
    string replacement = accessOperator + member;
    bool isSized = chain.ArraySuffix.Length > 0 || TypeMapper.IsCollection(chain.CppType);
    if (isSized && (member == "Length" || member == "Count" || member == "LongLength"))
    {
      if (StringUtil.StartsWithToken(line, memberEnd, "()", true, true))
      {
        memberEnd = line.IndexOf(')', memberEnd) + 1;
      }
      replacement = accessOperator + "size()";
    }
    line = line.Substring(0, position) + replacement + line.Substring(memberEnd);
    position += replacement.Length;
  }
}
