/*
 * Builds renamed identifiers from a configurable token and a flag choosing whether the token is
 * appended or prepended, both persisted through ApplicationRegistryKey. GetKeywordRenamingToken
 * reads both settings on every call, and the validation methods check a candidate token before it
 * is stored.
 */
namespace Options
{
	public static class KeywordRenamingSettings
	{
		private const string keywordRenamingTokenRegistryKey = "keyword_renaming_token";
		private const string defaultKeywordRenamingToken = "_Keyword";
		private const string keywordRenamingSuffixRegistryKey = "keyword_renaming_suffix";

		/// <summary>
		/// Separates an unchanged token (false, tokenUnchanged true) from an empty or invalid one
		/// (false, tokenUnchanged false).
		/// </summary>
		public static bool IsValidKeywordRenamingToken(string renamingToken, string keywordRenamingToken, out bool tokenUnchanged)
		{
			tokenUnchanged = false;

			if (renamingToken.Length == 0 || !CSharpToCPlusConsole.IsValidIdentifier(renamingToken))
			{
				return false;
			}

			if (renamingToken == keywordRenamingToken)
			{
				tokenUnchanged = true;
				return false;
			}

			return true;
		}

		public static bool IsValidKeywordRenamingToken(string renamingToken)
		{
			if (renamingToken.Length == 0 || !CSharpToCPlusConsole.IsValidIdentifier(renamingToken))
			{
				return false;
			}

			return true;
		}

		public static string GetKeywordRenamingToken(string baseIdentifier)
		{
			string identifierWithToken;
			if (KeywordRenamingSuffix)
			{
				identifierWithToken = baseIdentifier + KeywordRenamingToken;
				// In suffix mode the combined string begins with baseIdentifier, so this strips
				// the identifier's own leading '@'.
				if (TextUtil.StartsWithChar(identifierWithToken, '@'))
				{
					identifierWithToken = identifierWithToken.Substring(1);
				}
			}
			else
			{
                if (TextUtil.StartsWithChar(baseIdentifier, '@'))
                {
					identifierWithToken = KeywordRenamingToken + baseIdentifier.Substring(1);
                }
				else
				{
					identifierWithToken = KeywordRenamingToken + baseIdentifier;
				}
			}

			return identifierWithToken;
		}

		public static string KeywordRenamingToken
		{
			get
			{
				return ApplicationRegistryKey.GetString(keywordRenamingTokenRegistryKey, defaultKeywordRenamingToken);
			}
			set
			{
				string alteredValue = value;
				// An empty token is never written; it falls back to the default.
				if (alteredValue.Length == 0)
				{
					alteredValue = defaultKeywordRenamingToken;
				}

				ApplicationRegistryKey.SetString(keywordRenamingTokenRegistryKey, alteredValue);
			}
		}

		public static bool KeywordRenamingSuffix
		{
			get
			{
				// Suffix mode applies when nothing is stored.
				return ApplicationRegistryKey.GetBool(keywordRenamingSuffixRegistryKey, true);
			}
			set
			{
				ApplicationRegistryKey.SetBool(keywordRenamingSuffixRegistryKey, value);
			}
		}
	}
}
