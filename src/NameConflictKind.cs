/// <summary>
/// A name clash NameConflictChecker reports instead of settling it by a rename.
/// </summary>
internal enum NameConflictKind
{
    None,
    MemberSameNameAsEnclosingType,
    MethodSameNameAsChangedMethodName,
    FieldSameNameAsClassMethod
}
