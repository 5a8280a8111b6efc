namespace FileTransfer
{
	/// <summary>The regular-expression test on terminal output: the sync half's RegexMatcher.</summary>
	internal class PatternMatcher2 : AeadCiphers.RegexMatcher
	{
		public PatternMatcher2(string pattern, int flags) : base(pattern, flags) { }

	}
}
