/// <summary>
/// What the free edition may convert. The code sets no limit, so there is never a notice.
/// </summary>
internal static class EditionLimits
{
	public static bool TryGetNotice(out string notice)
	{
		notice = "";
		return false;
	}
}
