using System;
using System.Collections.Generic;
using System.Text;

internal sealed class MemberChain
{
  public string TypeName { get; }
  public string CppType { get; }
  public string ArraySuffix { get; }

  // Every caller builds a value that is not static, a pointer, a value type or nullable, so only
  // the types are kept.
  public MemberChain(string typeName, string cppType, string typeArguments, string arraySuffix, bool isStatic, bool isPointer, bool isValueType, bool isConst, MemberFlags flags, bool isNullable, bool isTypeParameter)
  {
    TypeName = typeName ?? "";
    CppType = cppType ?? "";
    ArraySuffix = arraySuffix ?? "";
  }

  // Converts the member access at position: "->" for a class type held by a (smart) pointer, '.'
  // otherwise; Length and Count of arrays and collections become size().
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
    bool isSized = chain.ArraySuffix.Length > 0 || TypeMapper.IsCollection(chain.CppType);
    bool byPointer = !isSized && (chain.CppType == "std::shared_ptr" || chain.CppType == "std::unique_ptr" || TypeResolver.GetBuiltInKind(chain.CppType) == BuiltInType.None && !chain.CppType.StartsWith("std::") && !ClassContext.Current.IsTypeParameter(chain.TypeName) && CppHelper.GetPointerSuffix(chain.CppType, false).Length > 0);
    string accessOperator = byPointer ? "->" : ".";
    string member = Identifiers.FirstIdentifier(line, position + operatorLength);
    int memberEnd = line.IndexOf(member, position + operatorLength, StringComparison.Ordinal) + member.Length;
    string replacement = accessOperator + member;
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
