using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of FileMaskMatcher.</summary>
	static partial class FileMaskMatcher
	{
		public static bool Matches(string name, string mask) { return IsMatch(name, mask); }
		/// <summary>A client address against an allowed or blocked pattern (the sync IConnectionHost's MatchesIgnoreCase).</summary>
		public static bool _gsb(string name, string mask) { return MatchesIgnoreCase(name, mask); }
	}
}
