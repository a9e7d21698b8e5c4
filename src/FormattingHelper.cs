/*
 * Turns "+= &Type::Method;" or "-= &Type::Method;" into "+= std::bind_front(&Type::Method,
 * this);", with spaces removed inside the member pointer. Lines lacking '&', or lacking both "+="
 * and "-=", skip the regex.
 */
using System.Text.RegularExpressions;

internal static class FormattingHelper
{
	private static readonly Regex memberPointerHandler = new Regex("(\\+=|-=)\\s*(&\\s*[A-Za-z_][A-Za-z0-9_]*(?:::[A-Za-z_][A-Za-z0-9_]*)+)\\s*;");

	public static void FixEventRegistration(ref string line)
	{
		if (line.IndexOf('&') == -1 || (line.IndexOf("+=") == -1 && line.IndexOf("-=") == -1))
		{
			return;
		}
		line = memberPointerHandler.Replace(line, m => m.Groups[1].Value + " std::bind_front(" + m.Groups[2].Value.Replace(" ", "") + ", this);");
	}
}
