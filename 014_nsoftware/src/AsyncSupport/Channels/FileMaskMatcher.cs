namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of FileMaskMatcher (MaskMatcher).</summary>
	static partial class FileMaskMatcher
	{
		public static bool _8D(string name, string mask, bool ignoreCase) { return Matches(name, mask, ignoreCase); }
	}
}
