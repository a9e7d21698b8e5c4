using System.Collections.Generic;

internal static class NamedArguments {
	// Named arguments ("count: 3") lose their names, which C++ has not (true: rewritten).
	// notThisMethod: more arguments than the method takes, so another overload is called.
	public static bool RemoveNames(ref string argList, int parameterCount, IReadOnlyList<MethodParameter> parameters, out List<int> argLocations, out bool notThisMethod) {
		string[] args = StringUtil.SplitTopLevel(argList, ',', false);
		argLocations = new List<int>();
		notThisMethod = args.Length > parameterCount && (parameterCount == 0 || !parameters[parameterCount - 1].IsParams);
		bool changed = false;
		for (int i = 0; i < args.Length; i++) {
			argLocations.Add(i == 0 ? 0 : argLocations[i - 1] + args[i - 1].Length + 1);
			string rest = args[i].TrimStart().Substring(Identifiers.FirstIdentifier(args[i], 0).Length).TrimStart();
			if (rest.Length < args[i].Trim().Length && rest.StartsWith(":") && !rest.StartsWith("::")) {
				args[i] = " " + rest.Substring(1).Trim();
				changed = true;
			}
		}
		argList = string.Join(",", args).Trim();
		return changed && !notThisMethod;
	}
}
