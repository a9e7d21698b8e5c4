/*
 * Holds the state used while rewriting references to one member in converted code: the member's
 * description, its namespace and class context, an optional generic parameter, method parameters
 * and a replacement name. FromType and FromMethod build instances from a KnownMethod, and
 * ForMember derives one for an extra enclosing type. SetNamespace, SetLibrary and
 * MarkApplied/MarkPending adjust an instance afterwards. The Process* methods look for the
 * member's name (or the this or base keyword) in the current code. They ask MemberUses whether a
 * hit names this member and pass matches to ProcessOccurrence, which edits the code string in
 * place through ref parameters.
 */
using System.Collections.Generic;

// Internal parameters needed within the conversion process.
internal sealed class ConverterParameters {
	public bool IsDefaultScope { get; }
	public bool IsNested { get; }
	public bool IsExternal { get; }
	public bool QualifyWithNamespace { get; }
	public bool QualifyWithType { get; }
	public bool IsSpecialMember { get; }
	public string NamespacePrefix { get; }
	public bool AtGlobalScope { get; }
	public bool AllowGlobalScope { get; }
	/// <summary>
	/// Starts empty; ForMember adds one entry per call to the list that Clone gives it.
	/// </summary>
	public List<string> EnclosingTypes { get; private set; } = new List<string>();
	public RewrittenMember Member { get; }
	public IReadOnlyList<MethodParameter> MethodParameters { get; private set; }
	/// <summary>
	/// These two flags change only through MarkApplied and MarkPending, and are passed to every
	/// NamesMember call below.
	/// </summary>
	public bool ChangesApplied { get; private set; }
	public bool ChangesPending { get; private set; }
	/// <summary>
	/// Null unless the constructor received a non-empty genericTypeKey; HasGenericParameter tests
	/// exactly this.
	/// </summary>
	public GenericParameterType GenericParameter { get; private set; }
	public string PreviousNamespaceName { get; private set; } = "";
	public string ClassName { get; private set; }
	public string NamespaceName { get; private set; }
	public int NamespaceId { get; private set; }
	public ReplacementReason Library { get; private set; }
	public string ReplacementName { get; private set; }

	/// <summary>
	/// The qualification flags are stored only when isType is true; for other members
	/// QualifyWithType and QualifyWithNamespace stay false. NamespaceId comes from
	/// ClassContext.Current at construction, not from namespaceName.
	/// </summary>
	public ConverterParameters(string memberName, string className, string namespaceName, bool atGlobalScope, bool allowGlobalScope, string genericTypeKey, string genericTypeArguments, string genericArraySuffix, bool hasParameters, bool isType, bool qualifyWithNamespace, bool qualifyWithType, bool memberFlag, bool isSpecialMember, bool memberOption, int parameterCount, int variadicIndex, IReadOnlyList<MethodParameter> methodParameters, bool parameterOption, bool genericFlag, string genericTypeName, ReplacementReason library, string replacementName, bool isDefaultScope, bool isNested, bool isExternal, bool noNamespacePrefix, bool memberSetting) {
		MethodParameters = methodParameters;
		Member = new RewrittenMember(memberName, hasParameters, memberOption, isType, parameterCount, variadicIndex, parameterOption, memberFlag, memberSetting);
		// FromType and FromMethod both pass noNamespacePrefix as true, so instances built by them
		// have an empty NamespacePrefix.
		NamespacePrefix = noNamespacePrefix ? "" : TargetNamespace.Name.Trim();
		AtGlobalScope = atGlobalScope;
		AllowGlobalScope = allowGlobalScope;
		NamespaceId = ClassContext.Current.NamespaceId;
		ClassName = className;
		NamespaceName = namespaceName;

		if (isType) {
			QualifyWithType = qualifyWithType;
			QualifyWithNamespace = qualifyWithNamespace;
		}

		IsSpecialMember = isSpecialMember;

		Library = library;
		ReplacementName = replacementName;
		IsDefaultScope = isDefaultScope;
		IsNested = isNested;
		IsExternal = isExternal;

		if (genericTypeKey.Length > 0) {
			GenericParameter = new GenericParameterType(genericTypeName, genericTypeKey, genericTypeArguments, genericArraySuffix, false, false, false, false, new TypeParameterIndex(genericTypeKey, genericTypeArguments), genericFlag, false);
		}
	}

	public ConverterParameters Clone {
		get {
			// MemberwiseClone is shallow, so only MethodParameters (each element via Copy) and
			// EnclosingTypes are rebuilt here. Every other property keeps the original's value,
			// including the GenericParameter and Member references.
			ConverterParameters newParams = (ConverterParameters) MemberwiseClone();
			newParams.MethodParameters = CloneHelper.Clone<MethodParameter>(MethodParameters, c => c.Copy);
			newParams.EnclosingTypes = CloneHelper.Clone<string>(EnclosingTypes, null);
			return newParams;
		}
	}

	public bool HasGenericParameter {
		get {
			return GenericParameter != null;
		}
	}

	public void MarkApplied() {
		ChangesApplied = true;
		ChangesPending = false;
	}

	public void MarkPending() {
		ChangesPending = true;
	}

	/// <summary>
	/// Example: a source with EnclosingTypes [Outer] and enclosingType Inner yields EnclosingTypes
	/// [Outer, Inner], with class name, namespace name and namespace id replaced by the arguments.
	/// </summary>
	public static ConverterParameters ForMember(ConverterParameters source, string className, int namespaceId, string namespaceName, string enclosingType) {
		ConverterParameters newParams = source.Clone;
		newParams.EnclosingTypes.Add(enclosingType);
		newParams.ClassName = className;
		newParams.NamespaceName = namespaceName;
		newParams.NamespaceId = namespaceId;
		return newParams;
	}

	/// <summary>
	/// Builds a type entry (isType true, no parameters) in the current class context's namespace. A
	/// static generic type clears genericFlag. The object initializer calls Add on the list created
	/// by the property initializer, seeding it with OwnerName.
	/// </summary>
	public static ConverterParameters FromType(KnownMethod source, string className, bool genericFlag) {
		source.GetGenericType(out string typeName, out string typeArguments, out string arraySuffix, out bool isStatic);
		if (isStatic) {
			genericFlag = false;
		}

		string genericTypeKey = TypeNames.ShortName(typeName);

		return new ConverterParameters(source.Name, className, ClassContext.Current.NamespaceName, false, source.AllowGlobalScope, genericTypeKey, typeArguments, arraySuffix, false, true, source.QualifyWithNamespace, source.QualifyWithType, source.IsStatic, false, false, 0, 0, null, false, genericFlag, typeName, ReplacementReason.None, "", true, false, false, true, false) { EnclosingTypes = { source.OwnerName } };
	}

	public static ConverterParameters FromMethod(KnownMethod source, string className, bool genericFlag) {
		string typeName;
		string typeArguments;
		string arraySuffix;

		// Only methods read generic type info; for any other member the type name, type arguments
		// and array suffix are all empty.
		if (source.Member.IsMethod) {
			source.GetGenericType(out typeName, out typeArguments, out arraySuffix, out bool isStatic);
			if (isStatic) {
				genericFlag = false;
			}
		}
		else {
			typeName = "";
			typeArguments = "";
			arraySuffix = "";
		}

		string genericTypeKey = TypeNames.ShortName(typeName);

		List<MethodParameter> newChangedMethodArgs;
		// A null list stays null, which makes ProcessOccurrence skip argument rewriting and
		// ResetMethodParameters return at once.
		if (source.Parameters == null) {
			newChangedMethodArgs = null;
		}
		else {
			newChangedMethodArgs = new List<MethodParameter>();
			foreach (var arg in source.Parameters) {
				// Reset is called on the object returned by Copy, not on the element of
				// source.Parameters.
				MethodParameter newArg = arg.Copy;
				newChangedMethodArgs.Add(newArg);
				newArg.Reset();
			}
		}

		return new ConverterParameters(source.Name, className, ClassContext.Current.NamespaceName, false, source.AllowGlobalScope, genericTypeKey, typeArguments, arraySuffix, source.Member.IsMethod, false, false, false, source.IsStatic, false, false, source.Member.ParameterCount, source.Member.VariadicIndex, newChangedMethodArgs, false, genericFlag, typeName, ReplacementReason.None, "", true, false, false, true, source.Member.IsVariadic) { EnclosingTypes = { source.OwnerName } };
	}

	public void ClearLibrary() {
		Library = ReplacementReason.None;
		ReplacementName = "";
	}

	public void SetLibrary(ReplacementReason library, bool option) {
		Library = library;
		// The name comes from the member's own name through CppName; once set, ProcessOccurrence
		// swaps each matched occurrence for it.
		ReplacementName = Options.MemberNames.CppName(Member.Name, option, RenameKind.None);
	}

	public void SetNamespace(string namespaceName, string qualifiedName, string namespaceKey) {
		// The old name is kept in PreviousNamespaceName. The id is looked up from namespaceKey,
		// not from namespaceName.
		PreviousNamespaceName = NamespaceName;
		NamespaceName = namespaceName;
		NamespaceId = CallTypes.NamespaceNumber(namespaceKey);
		Member.SetQualifiedName(namespaceName, qualifiedName);
	}

	public bool ProcessGlobalCall(ref string code, ref int namePos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Applies only to members without the ClassOnly flag and only inside a named class. The
		// "System." prefix decides whether the member is treated as system assembly code or user
		// code.
		if (!Member.ClassOnly && ClassName.Length > 0) { // do global scope
			CodeOrigin assemblyCode;
			if (TextUtil.StartsWithCode(NamespaceName, "System.")) {
				assemblyCode = CodeOrigin.SystemAssemblyCode;
			}
			else {
				assemblyCode = CodeOrigin.UserCode;
			}
			// Only the single occurrence at namePos is examined. The method returns true only if
			// NamesMember accepts it at global scope and ProcessOccurrence also succeeds.
			if (MemberUses.FindUse(code, Member.Name, namePos, Member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText)) {
				if (MemberUses.NamesMember(code, Member.Name, namePos, Scope.Global, Member.IsStatic, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, assemblyCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, Member.Name, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref namePos, ref rightParenPos)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public void ProcessGlobalScope(ref string code, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Every occurrence is scanned with Scope.ClassLevel, which in ProcessOccurrences also lets
		// QualifyVariable act on unqualified hits.
		if (!Member.ClassOnly && StringUtil.IndexOfWord(code, Member.Name, 0, true) > -1) {
			ProcessOccurrences(ref code, Member.Name, Scope.ClassLevel, context, option, lines, lineIndex, ref position, commands);
		}
	}

	/// <summary>
	/// Static-like members, meaning those with the IsStatic flag, are processed at class level. The
	/// others are processed at global scope only when global scope is current or allowed.
	/// </summary>
	public void ProcessScope(ref string code, string classContext, string globalContext, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		if (Member.ClassOnly) {
			return;
		}

		if (Member.IsStatic) {
			// The IndexOfWord check skips the occurrence loop entirely when the name does not
			// appear.
			if (StringUtil.IndexOfWord(code, Member.Name, 0, true) > -1) { // do class level
				ProcessOccurrences(ref code, Member.Name, Scope.ClassLevel, classContext, option, lines, lineIndex, ref position, commands);
			}
		}
		else if (AtGlobalScope || AllowGlobalScope) {
			if (StringUtil.IndexOfWord(code, Member.Name, 0, true) > -1) { // do global scope
				ProcessOccurrences(ref code, Member.Name, Scope.Global, globalContext, option, lines, lineIndex, ref position, commands);
			}
		}
	}

	public bool ProcessThisCall(ref string code, int namePos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Matches the this keyword at namePos against this member at class level, always treating
		// the code as user code.
		if (MemberUses.FindUse(code, Keywords.This /*this*/, namePos, Member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText)) {
			if (MemberUses.NamesMember(code, Keywords.This /*this*/, namePos, Scope.ClassLevel, Member.IsStatic, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, CodeOrigin.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
				if (ProcessOccurrence(ref code, Keywords.This /*this*/, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref namePos, ref rightParenPos)) {
					return true;
				}
			}
		}

		return false;
	}

	public bool ProcessBaseCall(ref string code, int namePos, string ownerNamespace, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Tried only when this member's namespace equals ownerNamespace; otherwise the call
		// returns false without searching.
		if (NamespaceName == ownerNamespace) {
			if (MemberUses.FindUse(code, Keywords.Base /*base*/, namePos, Member, out string leftOperand1, out int leftParenPos1, out int rightParenPos1, out string objectText1)) {
				if (MemberUses.NamesMember(code, Keywords.Base /*base*/, namePos, Scope.ClassLevel, Member.IsStatic, NamespaceName, NamespaceId, EnclosingTypes, leftOperand1, context, Member, option, CodeOrigin.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, Keywords.Base /*base*/, leftOperand1, objectText1, commands, lines, lineIndex, ref position, ref leftParenPos1, ref namePos, ref rightParenPos1)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public bool ProcessClassCall(ref string code, string name, int startPos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Unlike the other entry points, this runs only for ClassOnly members. The position found
		// from startPos is passed to FindUse and NamesMember as the name position. FindUse's
		// reported paren position goes to ProcessOccurrence as leftParenPos.
		if (Member.ClassOnly && ClassName.Length > 0) { // do class level
			int leftParenPos2 = StringUtil.IndexOfWord(code, name, startPos, true);
			if (MemberUses.FindUse(code, name, leftParenPos2, Member, out string leftOperand2, out int leftParenPos3, out int rightParenPos2, out string objectText2)) {
				if (MemberUses.NamesMember(code, name, leftParenPos2, Scope.ClassLevel, Member.IsStatic, NamespaceName, NamespaceId, EnclosingTypes, leftOperand2, context, Member, option, CodeOrigin.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, name, leftOperand2, objectText2, commands, lines, lineIndex, ref position, ref leftParenPos3, ref leftParenPos2, ref rightParenPos2)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public void ProcessOccurrences(ref string code, string name, Scope scope, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		CodeOrigin assemblyCode;
		if (TextUtil.StartsWithCode(NamespaceName, "System.")) {
			assemblyCode = CodeOrigin.SystemAssemblyCode;
		}
		else {
			assemblyCode = CodeOrigin.UserCode;
		}
		int leftOperandPos, leftParenPos;
		// Each search starts one character after leftOperandPos. ProcessOccurrence and
		// QualifyVariable can move leftOperandPos past text they insert, so the scan continues
		// after the edited spot.
		for (leftOperandPos = -1; (leftOperandPos = StringUtil.IndexOfWord(code, name, leftOperandPos + 1, true)) > -1;) {
			// Cancellation is checked before each match, leaving any rewrites already made in
			// code.
			if (App.Canceled) {
				return;
			}
			if (MemberUses.FindUse(code, name, leftOperandPos, Member, out string leftOperand, out leftParenPos, out int rightParenPos, out string objectText)) {
				if (MemberUses.NamesMember(code, name, leftOperandPos, scope, Member.IsStatic, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, assemblyCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					ProcessOccurrence(ref code, name, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref leftOperandPos, ref rightParenPos);
					// An unqualified class-level hit whose name still starts at leftOperandPos
					// after rewriting is passed to QualifyVariable as well.
					if (leftOperand.Length == 0 && scope == Scope.ClassLevel && leftOperandPos < code.Length && StringUtil.StartsWithToken(code, leftOperandPos, name, false, true)) {
						SymbolTable.Current.QualifyVariable(ref code, leftOperandPos, context, lines, lineIndex, ref position, option, commands);
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs up to four stages in order: generic type arguments, argument list rewriting, type
	/// qualification, and replacement name or caller prefix. Each stage rechecks that the name
	/// still starts at namePos, since earlier stages may have changed code. Returns false when no
	/// open paren is found or when RemoveNames reports an unhandled method call. It also returns
	/// false if the name is lost after a reparse, or for an unqualified type name equal to the
	/// current method name in its body.
	/// </summary>
	public bool ProcessOccurrence(ref string code, string name, string leftOperand, string objectText, MainPass commands, List<string> lines, int lineIndex, ref int position, ref int leftParenPos, ref int namePos, ref int rightParenPos) {
		if (GenericParameter != null) {
			if (!Member.IsType || QualifyWithNamespace) {
				// For a method call with no object text and at least one parameter, objectText is
				// taken from the call between namePos and rightParenPos.
				if (Member.IsMethod && objectText.Length == 0 && Member.ParameterCount > 0) {
					objectText = CallTypes.ExplicitTypeArguments(code, namePos, rightParenPos, MethodParameters);
				}

				string typeName = GenericParameter.TypeName;
				string typeArguments = GenericParameter.TypeArguments;
				string arraySuffix = GenericParameter.ArraySuffix;
				GenericParameterType gtextype;
				// If a concrete argument for the type parameter is found, a fresh non-generic type
				// is written; otherwise the stored GenericParameter is written as it is.
				if (CallTypes.ArgumentForTypeParameter(objectText, GenericParameter.TypeParameter, leftOperand, ref typeName, ref typeArguments, ref arraySuffix, true)) {
					string newTypeNameKey = TypeNames.ShortName(typeName);
					gtextype = new GenericParameterType(typeName, newTypeNameKey, typeArguments, arraySuffix, false, false, false, false, new TypeParameterIndex(), false, false);
				}
				else {
					gtextype = GenericParameter;
				}

				int oldLeftParenPos = leftParenPos;
				GenericParameterType.WriteTypeArguments(gtextype, ref code, ref leftParenPos, ref rightParenPos, lines, lineIndex, ref position, commands.Output, commands);
				// namePos is shifted by the same amount WriteTypeArguments moved leftParenPos. For
				// example, if leftParenPos goes from 20 to 25, namePos goes from 14 to 19.
				namePos += leftParenPos - oldLeftParenPos;
			}
		}

		if (MethodParameters != null && namePos < code.Length) {
			if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
				int openParenPos = CallSyntax.OpenParen(code, namePos, name, out objectText);
				if (openParenPos == -1) {
					return false;
				}

				// Get the parenthetical expression
				string argList = Brackets.Inner(code, openParenPos);

				if (argList.Length > 0) {
					bool doReplace = false;

					List<int> argLocations;
					// A true result from RemoveNames forces the rewrite below. A false result that
					// reports a method call rather than a declaration rejects the whole
					// occurrence.
					if (NamedArguments.RemoveNames(ref argList, Member.ParameterCount, MethodParameters, out argLocations, out bool methodCallAndNotDeclaration)) {
						doReplace = true;
					}
					else if (methodCallAndNotDeclaration) {
						return false;
					}

					string[] args = StringUtil.SplitTopLevel(argList, ',', false);
					string newArgs = "";

					for (int i = 0; i < args.Length; i++) {
						if (i > 0) {
							newArgs += ", ";
						}

						string newArg = args[i].Trim();

						// An out argument of three tokens (out, type, name) is handled only when
						// there is an output target. Its variable is registered in the symbol
						// table, and a converted declaration is inserted before the current
						// statement. The argument keeps just the name. Example: out int n becomes
						// out n, or out plus the registered new name, with a converted int n;
						// inserted before.
						if (commands.Output != null && TextUtil.StartsWithCode(newArg, Keywords.Out + " ")) {
							string[] tokens = StringUtil.SplitTopLevel(newArg, ' ', false);
							if (tokens.Length == 3) {
								doReplace = true;

								string type = tokens[1].Trim();
								string tempTypeName, tempTypeArguments, tempArraySuffix;
								// For "var", the declared type is rebuilt from the parameter's
								// type name, type arguments and array suffix at the same index. This assumes
								// there are at least i + 1 parameters.
								if (type == "var") {
									type = MethodParameters[i].TypeName + MethodParameters[i].TypeArguments + MethodParameters[i].ArraySuffix;
									tempTypeName = MethodParameters[i].TypeName;
									tempTypeArguments = MethodParameters[i].TypeArguments;
									tempArraySuffix = MethodParameters[i].ArraySuffix;
								}
								else {
									ExprUtil.SplitType(type, out tempTypeName, out tempTypeArguments, out tempArraySuffix);
								}

								string oldName = tokens[2].Trim();
								int commandIndex;
								// On a declaration line the variable is registered at index
								// BlockStack.Count - 1 instead of BlockStack.Count.
								if (LineClassifier.IsDeclaration(code)) {
									commandIndex = commands.BlockStack.Count - 1;
								}
								else {
									commandIndex = commands.BlockStack.Count;
								}
								VariableRecord renamed = SymbolTable.Current.Register(oldName, tempTypeName, false, commandIndex, false, tempTypeArguments, tempArraySuffix, false, false, false, false, false, tempTypeName, false, false);
								string newName = renamed.NewName.Length > 0 ? renamed.NewName : oldName;
								newArg = Keywords.Out + " " + newName;
								args[i] = newArg;
								StatementContext origObjects = ExprUtil.GetStatementContext(code);
								string fixedUp = type + " " + newName + ";";
								fixedUp = MainPass.ConvertSnippet(fixedUp, true, null, false);
								bool reparsed;
								CallSyntax.InsertBeforeStatement(ref code, origObjects, commands.Output, fixedUp, lines, lineIndex, out reparsed, commands, "", "");
								if (reparsed) { // a change was made that invalidated the original parse, so we need to find the new locations
									// The search for the name restarts just past its old end, and
									// the paren positions are recomputed from the new match.
									// rightParenPos is set one past the close paren here.
									namePos = StringUtil.IndexOfCode(code, name, namePos + name.Length, true);
									if (namePos == -1) {
										return false;
									}
									openParenPos = CallSyntax.OpenParen(code, namePos, name);
									rightParenPos = Brackets.FindClose(code, openParenPos) + 1;
								}
							}
						}

						// The last declared parameter of a variadic member takes all remaining
						// arguments. They are packed into one array or vector literal if there are
						// more arguments than parameters. They are also packed when the single
						// final argument has no array suffix and is not array or std::vector, or
						// when its type can't be found. Example: ParameterCount 2 and args a, b, c
						// give a, std::vector<T> { b, c }.
						if (Member.VariadicIsLast && i == Member.ParameterCount - 1) {
							bool goToTemporaryArray = false;
							if (args.Length > Member.ParameterCount) {
								goToTemporaryArray = true;
							}
							else if (args.Length == Member.ParameterCount) {
								if (ArgumentTypes.TryGetType(newArg, out string typeNameQualifier, out string unusedName, out string suffix, false, false)) {
									if (suffix.Length == 0 && typeNameQualifier != "array" && typeNameQualifier != "std::vector") {
										goToTemporaryArray = true;
									}
								}
								else {
									goToTemporaryArray = true;
								}
							}

							if (goToTemporaryArray) {
								if (Options.Cpp.UseVectorsForArrays) {
									newArgs += "std::vector<" + MethodParameters[i].TypeName + "> { ";
								}
								else {
									newArgs += Keywords.New + " " + MethodParameters[i].TypeName + "[] {";
								}
								doReplace = true;
							}

							// Each packed argument is fitted to the element type at VariadicIndex,
							// with no array suffix.
							var newArgsAsArrayElements = new ParameterType(MethodParameters[Member.VariadicIndex].TypeName, MethodParameters[Member.VariadicIndex].TypeArguments, "");
							for (int j = i; j < args.Length; j++) {
								if (j > i) {
									newArgs += ", ";
								}
								string argNoSpaces = args[j].Trim();
								newArgsAsArrayElements.Fit(ref argNoSpaces, false);
								newArgs += argNoSpaces;
							}
							// An argument already recognised as an array is passed on alone,
							// without a wrapper or closing brace.
							if (!goToTemporaryArray) {
								break;
							}
							newArgs += " }";
							break;
						}

						// A leading in modifier is dropped from the argument.
						if (TextUtil.StartsWithCode(newArg, "in " /*as in C#*/)) {
							newArg = newArg.Substring("in " /*as in C#*/.Length);
							doReplace = true;
						}

						string typeName = MethodParameters[i].TypeName;
						string typeArguments = MethodParameters[i].TypeArguments;
						string arraySuffix = MethodParameters[i].ArraySuffix;
						ParameterType argtype;
						// The parameter's declared type is replaced by the concrete argument for
						// its type parameter when one is found. With vectors enabled, a non-empty
						// array suffix is passed through AdjustArrayType.
						if (CallTypes.ArgumentForTypeParameter(objectText, MethodParameters[i].TypeParameter, leftOperand, ref typeName, ref typeArguments, ref arraySuffix, false)) {
							if (Options.Cpp.UseVectorsForArrays && arraySuffix.Length > 0) {
								CppHelper.AdjustArrayType(ref arraySuffix, ref typeName, ref typeArguments);
							}

							argtype = new ParameterType(typeName, typeArguments, arraySuffix);
						}
						else {
							argtype = MethodParameters[i].ParameterType;
						}

						// Fit may rewrite newArg through ref; a true result marks the argument
						// list for replacement.
						if (argtype != null && argtype.Fit(ref newArg, false)) {
							doReplace = true;
						}

						newArgs += newArg;
					}

					// The text between the parentheses is replaced only if some step changed it,
					// with the close paren located again from openParenPos.
					if (doReplace) {
						int closeParenPos = Brackets.FindClose(code, openParenPos);
						if (closeParenPos > -1) {
							code = TextUtil.ReplaceAt(code, openParenPos + 1, closeParenPos - openParenPos - 1, newArgs);
						}
					}
				}
			}
		}

		if (Member.IsType && !Options.Qualification.NoTypeQualification && namePos < code.Length) {
			if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
				// Inside a method body, an unqualified type name equal to the current method name
				// is left alone and the call returns false.
				if (commands.InMethodBody && leftOperand.Length == 0 && name == commands.CurrentMethodName) {
					return false;
				}

				if (QualifyWithType) {
					NestedTypeAccess.UseScopeOperator(ref code, name, ref leftParenPos, ref namePos, ref rightParenPos, leftOperand, lines, ref position, commands.Output, Member.IsStatic, commands);
				}

				// GenericParameter is dereferenced here without a null check, so this branch
				// depends on members with the IsType flag having one.
				if (!GenericParameter.IsGeneric || Options.Qualification.QualifyGenericTypes) {
					// The enclosing types and/or namespace looked up for the name are added. This
					// is skipped when the type needs type arguments and none follow the name at
					// namePos.
					if (GenericParameter.NeedsTypeArguments == false || TypeArgumentUse.HasTypeArguments(code, name, namePos)) {
						string namespaceName;
						if (QualifyWithNamespace) {
							namespaceName = TypeLocations.NamespaceOf(name);
						}
						else {
							namespaceName = "";
						}
						string typeName;
						if (QualifyWithType) {
							typeName = TypeLocations.EnclosingTypesOf(name);
						}
						else {
							typeName = "";
						}
						TypeQualifier.Qualify(ref code, name, typeName, namespaceName, namePos);
					}
				}
			}
		}

		if (!Member.ClassOnly) {
			if (!Member.IsType && namePos < code.Length) {
				if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
					string callerPrefix = "";
					// With a replacement name set, the name is swapped for it. An unqualified use
					// also gets a caller prefix when the replacement is a known variable or the
					// two names clash in the file.
					if (ReplacementName.Length > 0) {
						if (leftOperand.Length == 0) {
							if (SymbolTable.Current.IsKnownVariable(ReplacementName) || SymbolTable.Current.ClashesInFile(Member.Name, ReplacementName)) {
								if (Member.IsStatic) {
									callerPrefix = ClassName;
								}
								else {
									callerPrefix = Keywords.This /*this*/;
								}
							}
						}

						code = TextUtil.ReplaceAt(code, namePos, name.Length, ReplacementName);
					}
					else if (leftOperand.Length == 0 && SymbolTable.Current.IsKnownVariable(Member.Name)) {
						if (Member.IsStatic) {
							callerPrefix = ClassName;
						}
						else {
							callerPrefix = Keywords.This /*this*/;
						}
					}
					// Static members get ClassName with ::, others the Keywords.This prefix with
					// ->. namePos moves past the prefix, so for Foo at 10 with ClassName Bar the
					// code becomes Bar::Foo and namePos becomes 15.
					if (callerPrefix.Length > 0) {
						if (Member.IsStatic) {
							code = code.Insert(namePos, callerPrefix + "::");
							namePos += callerPrefix.Length + "::".Length;
						}
						else {
							code = code.Insert(namePos, callerPrefix + "->");
							namePos += callerPrefix.Length + "->".Length;
						}
					}
				}
			}
		}

		return true;
	}

	public void ResetMethodParameters() {
		// Null or empty lists return at once; otherwise each parameter is reset in place.
		if (MethodParameters == null || MethodParameters.Count == 0) {
			return;
		}

		for (int i = 0; i < MethodParameters.Count; i++) {
			MethodParameters[i].Reset();
		}
	}

	public void ResolveGenericParameter() {
		// GenericParameter is read with no null check, so callers need HasGenericParameter true. A
		// non-empty class-context entry at the index replaces GenericParameter with a concrete
		// non-generic type; an empty one keeps it.
		if (GenericParameter.TypeParameter.Index > -1) {
			string info = ClassContext.Current.TypeParameterAt(GenericParameter.TypeParameter.Index);
			if (info.Length > 0) {
				ExprUtil.SplitType(info, out string typeName, out string typeArguments, out string arraySuffix);
				string typeNameKey = TypeNames.ShortName(typeName);
				GenericParameter = new GenericParameterType(typeName, typeNameKey, typeArguments, arraySuffix, false, false, false, false, new TypeParameterIndex(), false, false);
			}
		}
	}
}
