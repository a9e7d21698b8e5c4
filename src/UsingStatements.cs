/*
 * Rewrites a C# using directive line, in place and keeping its indent, as a C++ using line. Any
 * other line is left untouched.
 */
using System;

internal static class UsingStatements
{
	public static void ConvertUsingStatements(ref string line)
	{
		string indent = StringUtil.GetIndent(line);
		string code = line.Trim();
		if (!StringUtil.StartsWithToken(code, 0, "using", false, true) || !code.EndsWith(";", StringComparison.Ordinal) || code.IndexOf('(') > -1 || StringUtil.StartsWithToken(code, 5, "static", true, true))
		{
			return;
		}
		// Substring(5, Length - 6) drops "using" and the semicolon. For example, "using
		// System.Text;" gives "System.Text", which is written as "using namespace System::Text;".
		string body = code.Substring(5, code.Length - 6).Trim().Replace("global::", "::");
		int equals = body.IndexOf('=');
		if (equals > -1)
		{
			// An alias such as "using A = B.C;" becomes "using A = B::C;".
			line = indent + "using " + body.Substring(0, equals).Trim() + " = " + body.Substring(equals + 1).Trim().Replace(".", "::") + ";";
			return;
		}
		if (StringUtil.StartsWithToken(body, 0, "namespace", false, true))
		{
			body = body.Substring("namespace".Length).Trim();
		}
		line = indent + "using namespace " + body.Replace(".", "::") + ";";
	}
}
