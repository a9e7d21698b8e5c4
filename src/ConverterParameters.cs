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
	/// Mutable list. Clone copies it, so adding an enclosing type to a derived instance never
	/// affects the source.
	/// </summary>
	public List<string> EnclosingTypes { get; private set; } = new List<string>();
	public Copyright_Dorbevo_Software_Solutions_g451 Member { get; }
	public IReadOnlyList<Copyright_Dorbevo_Software_Solutions_g4341> MethodParameters { get; private set; }
	public bool ChangesApplied { get; private set; }
	public bool ChangesPending { get; private set; }
	public _g4493 GenericParameter { get; private set; }
	public string PreviousNamespaceName { get; private set; } = "";
	public string ClassName { get; private set; }
	public string NamespaceName { get; private set; }
	public int NamespaceId { get; private set; }
	public _g4558 Library { get; private set; }
	public string ReplacementName { get; private set; }

	public ConverterParameters(string memberName, string className, string namespaceName, bool atGlobalScope, bool allowGlobalScope, string genericTypeKey, string genericNamespace, string genericObjectName, bool hasParameters, bool isType, bool qualifyWithNamespace, bool qualifyWithType, bool memberFlag, bool isSpecialMember, bool memberOption, int parameterCount, int variadicIndex, IReadOnlyList<Copyright_Dorbevo_Software_Solutions_g4341> methodParameters, bool parameterOption, bool genericFlag, string genericTypeName, _g4558 library, string replacementName, bool isDefaultScope, bool isNested, bool isExternal, bool noNamespacePrefix, bool memberSetting) {
		MethodParameters = methodParameters;
		Member = new Copyright_Dorbevo_Software_Solutions_g451(memberName, hasParameters, memberOption, isType, parameterCount, variadicIndex, parameterOption, memberFlag, memberSetting);
		// Trimmed once here. When noNamespacePrefix is set the prefix is always empty.
		NamespacePrefix = noNamespacePrefix ? "" : _g83._g85.Trim();
		AtGlobalScope = atGlobalScope;
		AllowGlobalScope = allowGlobalScope;
		NamespaceId = ClassContext.Current.Copyright_Dorbevo_Software_Solutions_g3336;
		ClassName = className;
		NamespaceName = namespaceName;

		// The type-qualification flags are taken only for types. For members they keep their
		// default of false whatever is passed in.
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

		// A generic parameter is built only when the key is non-empty. Otherwise GenericParameter
		// stays null and HasGenericParameter is false.
		if (genericTypeKey.Length > 0) {
			GenericParameter = new _g4493(genericTypeName, genericTypeKey, genericNamespace, genericObjectName, false, false, false, false, new _g935(genericTypeKey, genericNamespace), genericFlag, false);
		}
	}

	public ConverterParameters Clone {
		get {
			// MemberwiseClone shares reference fields. The two lists are therefore copied again so
			// that edits to the clone stay with the clone. Member and GenericParameter are still
			// shared.
			ConverterParameters newParams = (ConverterParameters) MemberwiseClone();
			// Each method parameter is copied element by element because the parameters are reset
			// and changed per occurrence.
			newParams.MethodParameters = CloneHelper.Clone<Copyright_Dorbevo_Software_Solutions_g4341>(MethodParameters, c => c._g939);
			newParams.EnclosingTypes = CloneHelper.Clone<string>(EnclosingTypes, null);
			return newParams;
		}
	}

	public bool HasGenericParameter {
		get {
			return GenericParameter != null;
		}
	}

	/// <summary>
	/// Applied and pending exclude each other after this call. MarkPending does not clear
	/// ChangesApplied.
	/// </summary>
	public void MarkApplied() {
		ChangesApplied = true;
		ChangesPending = false;
	}

	public void MarkPending() {
		ChangesPending = true;
	}

	/// <summary>
	/// Builds a copy for a nested member. The enclosing type is appended to the copied list, and
	/// class and namespace context are overridden.
	/// </summary>
	public static ConverterParameters ForMember(ConverterParameters source, string className, int namespaceId, string namespaceName, string enclosingType) {
		ConverterParameters newParams = source.Clone;
		newParams.EnclosingTypes.Add(enclosingType);
		newParams.ClassName = className;
		newParams.NamespaceName = namespaceName;
		newParams.NamespaceId = namespaceId;
		return newParams;
	}

	public static ConverterParameters FromType(Copyright_Dorbevo_Software_Solutions_g4331 source, string className, bool genericFlag) {
		source._g165(out string whereClause, out string namespaceToAdd, out string objectName, out bool ignoredTypeName1);
		// When the type reports this condition, the caller's generic flag is overridden to false.
		if (ignoredTypeName1) {
			genericFlag = false;
		}

		string genericTypeKey = _g4610.Copyright_Dorbevo_Software_Solutions_g4616(whereClause);

		// The enclosing type is added through a collection initializer on the new instance, so the
		// list starts with exactly this one entry.
		return new ConverterParameters(source._g149, className, ClassContext.Current.NamespaceName, false, source._g154, genericTypeKey, namespaceToAdd, objectName, false, true, source._g159, source._g160, source._g150, false, false, 0, 0, null, false, genericFlag, whereClause, _g4558.None, "", true, false, false, true, false) { EnclosingTypes = { source._g152 } };
	}

	public static ConverterParameters FromMethod(Copyright_Dorbevo_Software_Solutions_g4331 source, string className, bool genericFlag) {
		string whereClause;
		string namespaceToAdd;
		string objectName;

		// Generic details are read only when the member has parameters. Otherwise all three
		// strings are empty, so the generic key is empty and no GenericParameter is created.
		if (source._g157._g453) {
			source._g165(out whereClause, out namespaceToAdd, out objectName, out bool ignoredTypeName1);
			if (ignoredTypeName1) {
				genericFlag = false;
			}
		}
		else {
			whereClause = "";
			namespaceToAdd = "";
			objectName = "";
		}

		string genericTypeKey = _g4610.Copyright_Dorbevo_Software_Solutions_g4616(whereClause);

		List<Copyright_Dorbevo_Software_Solutions_g4341> newChangedMethodArgs;
		// A null argument list stays null, which later skips the argument rewriting in
		// ProcessOccurrence. Each copied argument is reset so that no state from the source
		// carries over.
		if (source._g158 == null) {
			newChangedMethodArgs = null;
		}
		else {
			newChangedMethodArgs = new List<Copyright_Dorbevo_Software_Solutions_g4341>();
			foreach (var arg in source._g158) {
				Copyright_Dorbevo_Software_Solutions_g4341 newArg = arg._g939;
				newChangedMethodArgs.Add(newArg);
				newArg._g4348();
			}
		}

		return new ConverterParameters(source._g149, className, ClassContext.Current.NamespaceName, false, source._g154, genericTypeKey, namespaceToAdd, objectName, source._g157._g453, false, false, false, source._g150, false, false, source._g157._g458, source._g157._g459, newChangedMethodArgs, false, genericFlag, whereClause, _g4558.None, "", true, false, false, true, source._g157.Copyright_Dorbevo_Software_Solutions_g461) { EnclosingTypes = { source._g152 } };
	}

	public void ClearLibrary() {
		Library = _g4558.None;
		ReplacementName = "";
	}

	/// <summary>
	/// The replacement name is derived from the member name. ClearLibrary undoes both values
	/// together.
	/// </summary>
	public void SetLibrary(_g4558 library, bool option) {
		Library = library;
		ReplacementName = Options._g1117.Copyright_Dorbevo_Software_Solutions_g1146(Member._g452, option, RenameKind.None);
	}

	public void SetNamespace(string namespaceName, string qualifiedName, string namespaceKey) {
		// The previous namespace is stored before it is overwritten, so one level of history stays
		// available.
		PreviousNamespaceName = NamespaceName;
		NamespaceName = namespaceName;
		NamespaceId = _g2950._g2959(namespaceKey);
		Member._g464(namespaceName, qualifiedName);
	}

	public bool ProcessGlobalCall(ref string code, ref int namePos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// Applies only to members without the _g454 flag and only inside a named class. The
		// "System." prefix decides whether the member is treated as system assembly code or user
		// code.
		if (!Member._g454 && ClassName.Length > 0) { // do global scope
			Copyright_Dorbevo_Software_Solutions_g431 assemblyCode;
			if (TextUtil.StartsWithCode(NamespaceName, "System.")) {
				assemblyCode = Copyright_Dorbevo_Software_Solutions_g431.SystemAssemblyCode;
			}
			else {
				assemblyCode = Copyright_Dorbevo_Software_Solutions_g431.UserCode;
			}
			if (_g3083.Copyright_Dorbevo_Software_Solutions_g3091(code, Member._g452, namePos, Member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText)) {
				if (_g3083._g3095(code, Member._g452, namePos, Scope.Global, Member.Copyright_Dorbevo_Software_Solutions_g456, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, assemblyCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, Member._g452, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref namePos, ref rightParenPos)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public void ProcessGlobalScope(ref string code, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		if (!Member._g454 && StringUtil.IndexOfWord(code, Member._g452, 0, true) > -1) {
			ProcessOccurrences(ref code, Member._g452, Scope.ClassLevel, context, option, lines, lineIndex, ref position, commands);
		}
	}

	/// <summary>
	/// Static-like members, meaning those with the _g456 flag, are processed at class level. The
	/// others are processed at global scope only when global scope is current or allowed.
	/// </summary>
	public void ProcessScope(ref string code, string classContext, string globalContext, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		if (Member._g454) {
			return;
		}

		if (Member.Copyright_Dorbevo_Software_Solutions_g456) {
			if (StringUtil.IndexOfWord(code, Member._g452, 0, true) > -1) { // do class level
				ProcessOccurrences(ref code, Member._g452, Scope.ClassLevel, classContext, option, lines, lineIndex, ref position, commands);
			}
		}
		else if (AtGlobalScope || AllowGlobalScope) {
			if (StringUtil.IndexOfWord(code, Member._g452, 0, true) > -1) { // do global scope
				ProcessOccurrences(ref code, Member._g452, Scope.Global, globalContext, option, lines, lineIndex, ref position, commands);
			}
		}
	}

	/// <summary>
	/// Handles a call on "this". The lookup always uses user code and class-level scope.
	/// </summary>
	public bool ProcessThisCall(ref string code, int namePos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		if (_g3083.Copyright_Dorbevo_Software_Solutions_g3091(code, Keywords.This /*this*/, namePos, Member, out string leftOperand, out int leftParenPos, out int rightParenPos, out string objectText)) {
			if (_g3083._g3095(code, Keywords.This /*this*/, namePos, Scope.ClassLevel, Member.Copyright_Dorbevo_Software_Solutions_g456, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, Copyright_Dorbevo_Software_Solutions_g431.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
				if (ProcessOccurrence(ref code, Keywords.This /*this*/, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref namePos, ref rightParenPos)) {
					return true;
				}
			}
		}

		return false;
	}

	public bool ProcessBaseCall(ref string code, int namePos, string ownerNamespace, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		// A base call is rewritten only when the owner is in the same namespace as this member.
		if (NamespaceName == ownerNamespace) {
			if (_g3083.Copyright_Dorbevo_Software_Solutions_g3091(code, Keywords.Base /*base*/, namePos, Member, out string leftOperand1, out int leftParenPos1, out int rightParenPos1, out string objectText1)) {
				if (_g3083._g3095(code, Keywords.Base /*base*/, namePos, Scope.ClassLevel, Member.Copyright_Dorbevo_Software_Solutions_g456, NamespaceName, NamespaceId, EnclosingTypes, leftOperand1, context, Member, option, Copyright_Dorbevo_Software_Solutions_g431.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, Keywords.Base /*base*/, leftOperand1, objectText1, commands, lines, lineIndex, ref position, ref leftParenPos1, ref namePos, ref rightParenPos1)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public bool ProcessClassCall(ref string code, string name, int startPos, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		if (Member._g454 && ClassName.Length > 0) { // do class level
			int leftParenPos2 = StringUtil.IndexOfWord(code, name, startPos, true);
			if (_g3083.Copyright_Dorbevo_Software_Solutions_g3091(code, name, leftParenPos2, Member, out string leftOperand2, out int leftParenPos3, out int rightParenPos2, out string objectText2)) {
				if (_g3083._g3095(code, name, leftParenPos2, Scope.ClassLevel, Member.Copyright_Dorbevo_Software_Solutions_g456, NamespaceName, NamespaceId, EnclosingTypes, leftOperand2, context, Member, option, Copyright_Dorbevo_Software_Solutions_g431.UserCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					if (ProcessOccurrence(ref code, name, leftOperand2, objectText2, commands, lines, lineIndex, ref position, ref leftParenPos3, ref leftParenPos2, ref rightParenPos2)) {
						return true;
					}
				}
			}
		}

		return false;
	}

	public void ProcessOccurrences(ref string code, string name, Scope scope, string context, bool option, List<string> lines, int lineIndex, ref int position, MainPass commands) {
		Copyright_Dorbevo_Software_Solutions_g431 assemblyCode;
		if (TextUtil.StartsWithCode(NamespaceName, "System.")) {
			assemblyCode = Copyright_Dorbevo_Software_Solutions_g431.SystemAssemblyCode;
		}
		else {
			assemblyCode = Copyright_Dorbevo_Software_Solutions_g431.UserCode;
		}
		int leftOperandPos, leftParenPos;
		// Each search resumes one character after the last match. The loop stops early when the
		// application-level cancel flag is set. Because ProcessOccurrence may change the code,
		// leftOperandPos is passed by ref so the scan continues from the adjusted position.
		for (leftOperandPos = -1; (leftOperandPos = StringUtil.IndexOfWord(code, name, leftOperandPos + 1, true)) > -1;) {
			if (App.Canceled) {
				return;
			}
			if (_g3083.Copyright_Dorbevo_Software_Solutions_g3091(code, name, leftOperandPos, Member, out string leftOperand, out leftParenPos, out int rightParenPos, out string objectText)) {
				if (_g3083._g3095(code, name, leftOperandPos, scope, Member.Copyright_Dorbevo_Software_Solutions_g456, NamespaceName, NamespaceId, EnclosingTypes, leftOperand, context, Member, option, assemblyCode, MethodParameters, ChangesApplied, ChangesPending, false, false)) {
					ProcessOccurrence(ref code, name, leftOperand, objectText, commands, lines, lineIndex, ref position, ref leftParenPos, ref leftOperandPos, ref rightParenPos);
					// An unqualified class-level match that still names the member after rewriting
					// gets an extra pass. The length check keeps the position inside the string
					// after the code has been edited.
					if (leftOperand.Length == 0 && scope == Scope.ClassLevel && leftOperandPos < code.Length && StringUtil.StartsWithToken(code, leftOperandPos, name, false, true)) {
						SymbolTable.Current._g4588(ref code, leftOperandPos, context, lines, lineIndex, ref position, option, commands);
					}
				}
			}
		}
	}

	/// <summary>
	/// Rewrites one occurrence in up to four stages: generic type substitution, argument rewriting,
	/// type and namespace qualification, and library renaming with a caller prefix. It returns
	/// false only when the argument stage cannot locate the call.
	/// </summary>
	public bool ProcessOccurrence(ref string code, string name, string leftOperand, string objectText, MainPass commands, List<string> lines, int lineIndex, ref int position, ref int leftParenPos, ref int namePos, ref int rightParenPos) {
		if (GenericParameter != null) {
			if (!Member._g455 || QualifyWithNamespace) {
				if (Member._g453 && objectText.Length == 0 && Member._g458 > 0) {
					objectText = _g2950._g2953(code, namePos, rightParenPos, MethodParameters);
				}

				string typeName = GenericParameter._g4528;
				string namespaceName = GenericParameter._g4529;
				string objectName = GenericParameter._g468;
				_g4493 gtextype;
				if (_g2950._g2954(objectText, GenericParameter._g4345, leftOperand, ref typeName, ref namespaceName, ref objectName, true)) {
					string newTypeNameKey = _g4610.Copyright_Dorbevo_Software_Solutions_g4616(typeName);
					gtextype = new _g4493(typeName, newTypeNameKey, namespaceName, objectName, false, false, false, false, new _g935(), false, false);
				}
				else {
					gtextype = GenericParameter;
				}

				// Rewriting the generic text can change the length of code before the name. The
				// shift is applied to namePos as well; for example, if leftParenPos moves from 10
				// to 16, namePos also moves by 6.
				int oldLeftParenPos = leftParenPos;
				_g4493._g4543(gtextype, ref code, ref leftParenPos, ref rightParenPos, lines, lineIndex, ref position, commands.Output, commands);
				namePos += leftParenPos - oldLeftParenPos;
			}
		}

		// namePos is checked against the code length and the name is matched again, because
		// earlier stages may have edited the code.
		if (MethodParameters != null && namePos < code.Length) {
			if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
				int openParenPos = _g3560._g3595(code, namePos, name, out objectText);
				if (openParenPos == -1) {
					return false;
				}

				// Get the parenthetical expression
				string argList = Brackets.Inner(code, openParenPos);

				if (argList.Length > 0) {
					bool doReplace = false;

					List<int> argLocations;
					// The argument list is rewritten when it fits the parameter count. When the
					// text looks like a declaration and not a call, the occurrence is abandoned.
					if (Copyright_Dorbevo_Software_Solutions_g1471._g1488(ref argList, Member._g458, MethodParameters, out argLocations, out bool methodCallAndNotDeclaration)) {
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

						// An argument that declares a variable inline, in the form keyword, type,
						// name, is split into three tokens. The variable is renamed and its
						// declaration is emitted separately, ahead of the call.
						if (commands.Output != null && TextUtil.StartsWithCode(newArg, Keywords.Out + " ")) {
							string[] tokens = StringUtil.SplitTopLevel(newArg, ' ', false);
							if (tokens.Length == 3) {
								doReplace = true;

								string type = tokens[1].Trim();
								string tempTypeName, tempNamespace, tempObjectName;
								// For "var", the declared type is rebuilt from the parameter's
								// type, namespace and object parts at the same index. This assumes
								// there are at least i + 1 parameters.
								if (type == "var") {
									type = MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g466 + MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g846 + MethodParameters[i]._g468;
									tempTypeName = MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g466;
									tempNamespace = MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g846;
									tempObjectName = MethodParameters[i]._g468;
								}
								else {
									ExprUtil.SplitType(type, out tempTypeName, out tempNamespace, out tempObjectName);
								}

								string oldName = tokens[2].Trim();
								int commandIndex;
								// Where the declaration is registered depends on the state of the
								// code: either before the last command or at the end of the list.
								if (LineClassifier.IsDeclaration(code)) {
									commandIndex = commands.BlockStack.Count - 1;
								}
								else {
									commandIndex = commands.BlockStack.Count;
								}
								VariableRecord renamed = SymbolTable.Current.Register(oldName, tempTypeName, false, commandIndex, false, tempNamespace, tempObjectName, false, false, false, false, false, tempTypeName, false, false);
								string newName = renamed.NewName.Length > 0 ? renamed.NewName : oldName;
								newArg = Keywords.Out + " " + newName;
								args[i] = newArg;
								StatementContext origObjects = ExprUtil.GetStatementContext(code);
								string fixedUp = type + " " + newName + ";";
								fixedUp = MainPass.ConvertSnippet(fixedUp, true, null, false);
								bool reparsed;
								_g3560._g3638(ref code, origObjects, commands.Output, fixedUp, lines, lineIndex, out reparsed, commands, "", "");
								// After a re-parse, positions are looked up again past the old
								// name. Losing the name abandons this occurrence.
								if (reparsed) { // a change was made that invalidated the original parse, so we need to find the new locations
									namePos = StringUtil.IndexOfCode(code, name, namePos + name.Length, true);
									if (namePos == -1) {
										return false;
									}
									openParenPos = _g3560._g3595(code, namePos, name);
									rightParenPos = Brackets.FindClose(code, openParenPos) + 1;
								}
							}
						}

						// Variadic handling at the last fixed parameter index. Any extra
						// arguments, or a single argument that is not already an array or vector,
						// are wrapped in a temporary array literal. A single array argument is
						// passed through unchanged.
						if (Member._g460 && i == Member._g458 - 1) {
							bool goToTemporaryArray = false;
							if (args.Length > Member._g458) {
								goToTemporaryArray = true;
							}
							else if (args.Length == Member._g458) {
								if (Copyright_Dorbevo_Software_Solutions_g3841._g143(newArg, out string typeNameQualifier, out string unusedName, out string suffix, false, false)) {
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
									newArgs += "std::vector<" + MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g466 + "> { ";
								}
								else {
									newArgs += Keywords.New + " " + MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g466 + "[] {";
								}
								doReplace = true;
							}

							// Every remaining argument is converted to the element type of the
							// variadic parameter, and the loop ends here, so later indexes are
							// never read against MethodParameters.
							var newArgsAsArrayElements = new Copyright_Dorbevo_Software_Solutions_g4546(MethodParameters[Member._g459].Copyright_Dorbevo_Software_Solutions_g466, MethodParameters[Member._g459].Copyright_Dorbevo_Software_Solutions_g846, "");
							for (int j = i; j < args.Length; j++) {
								if (j > i) {
									newArgs += ", ";
								}
								string argNoSpaces = args[j].Trim();
								newArgsAsArrayElements._g4554(ref argNoSpaces, false);
								newArgs += argNoSpaces;
							}
							if (!goToTemporaryArray) {
								break;
							}
							newArgs += " }";
							break;
						}

						// The C# "in" modifier is removed because it has no counterpart in the
						// output.
						if (TextUtil.StartsWithCode(newArg, "in " /*as in C#*/)) {
							newArg = newArg.Substring("in " /*as in C#*/.Length);
							doReplace = true;
						}

						string typeName = MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g466;
						string namespaceName = MethodParameters[i].Copyright_Dorbevo_Software_Solutions_g846;
						string objectName = MethodParameters[i]._g468;
						Copyright_Dorbevo_Software_Solutions_g4546 argtype;
						if (_g2950._g2954(objectText, MethodParameters[i]._g4345, leftOperand, ref typeName, ref namespaceName, ref objectName, false)) {
							if (Options.Cpp.UseVectorsForArrays && objectName.Length > 0) {
								CppHelper.AdjustArrayType(ref objectName, ref typeName, ref namespaceName);
							}

							argtype = new Copyright_Dorbevo_Software_Solutions_g4546(typeName, namespaceName, objectName);
						}
						else {
							argtype = MethodParameters[i]._g4347;
						}

						if (argtype != null && argtype._g4554(ref newArg, false)) {
							doReplace = true;
						}

						newArgs += newArg;
					}

					if (doReplace) {
						// Only the text between the parentheses is replaced, so the name and the
						// surrounding code keep their positions.
						int closeParenPos = Brackets.FindClose(code, openParenPos);
						if (closeParenPos > -1) {
							code = TextUtil.ReplaceAt(code, openParenPos + 1, closeParenPos - openParenPos - 1, newArgs);
						}
					}
				}
			}
		}

		if (Member._g455 && !Options._g867._g884 && namePos < code.Length) {
			if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
				// A match that is the current command's own unqualified name is left unchanged.
				if (commands.InMethodBody && leftOperand.Length == 0 && name == commands.CurrentMethodName) {
					return false;
				}

				if (QualifyWithType) {
					_g4265._g4274(ref code, name, ref leftParenPos, ref namePos, ref rightParenPos, leftOperand, lines, ref position, commands.Output, Member.Copyright_Dorbevo_Software_Solutions_g456, commands);
				}

				// GenericParameter is dereferenced here without a null check, so this branch
				// depends on members with the _g455 flag having one.
				if (!GenericParameter._g4523 || Options._g867._g877) {
					if (GenericParameter._g4527 == false || Copyright_Dorbevo_Software_Solutions_g1671._g1674(code, name, namePos)) {
						string namespaceName;
						if (QualifyWithNamespace) {
							namespaceName = Copyright_Dorbevo_Software_Solutions_g2981._g3000(name);
						}
						else {
							namespaceName = "";
						}
						string typeName;
						if (QualifyWithType) {
							typeName = Copyright_Dorbevo_Software_Solutions_g2981._g3003(name);
						}
						else {
							typeName = "";
						}
						_g3214.Copyright_Dorbevo_Software_Solutions_g3221(ref code, name, typeName, namespaceName, namePos);
					}
				}
			}
		}

		if (!Member._g454) {
			if (!Member._g455 && namePos < code.Length) {
				if (StringUtil.StartsWithToken(code, namePos, name, false, true)) {
					string callerPrefix = "";
					// The caller prefix is added only for unqualified calls. Static members get
					// "Class::" and instance members get "this->". namePos is advanced past the
					// prefix so that later edits still point at the name.
					if (ReplacementName.Length > 0) {
						if (leftOperand.Length == 0) {
							if (SymbolTable.Current.IsKnownVariable(ReplacementName) || SymbolTable.Current._g3515(Member._g452, ReplacementName)) {
								if (Member.Copyright_Dorbevo_Software_Solutions_g456) {
									callerPrefix = ClassName;
								}
								else {
									callerPrefix = Keywords.This /*this*/;
								}
							}
						}

						code = TextUtil.ReplaceAt(code, namePos, name.Length, ReplacementName);
					}
					else if (leftOperand.Length == 0 && SymbolTable.Current.IsKnownVariable(Member._g452)) {
						if (Member.Copyright_Dorbevo_Software_Solutions_g456) {
							callerPrefix = ClassName;
						}
						else {
							callerPrefix = Keywords.This /*this*/;
						}
					}
					if (callerPrefix.Length > 0) {
						if (Member.Copyright_Dorbevo_Software_Solutions_g456) {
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

	/// <summary>
	/// Resets every parameter so that state does not leak between occurrences. A null or empty list
	/// returns without changes.
	/// </summary>
	public void ResetMethodParameters() {
		if (MethodParameters == null || MethodParameters.Count == 0) {
			return;
		}

		for (int i = 0; i < MethodParameters.Count; i++) {
			MethodParameters[i]._g4348();
		}
	}

	public void ResolveGenericParameter() {
		// A negative index means no resolved information is available, and the generic parameter
		// is kept as it is. This method assumes GenericParameter is not null.
		if (GenericParameter._g4345._g828 > -1) {
			string info = ClassContext.Current._g993(GenericParameter._g4345._g828);
			if (info.Length > 0) {
				ExprUtil.SplitType(info, out string typeName, out string namespaceName, out string objectName);
				string typeNameKey = _g4610.Copyright_Dorbevo_Software_Solutions_g4616(typeName);
				GenericParameter = new _g4493(typeName, typeNameKey, namespaceName, objectName, false, false, false, false, new _g935(), false, false);
			}
		}
	}
}
