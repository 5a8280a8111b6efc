using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of FileMaskMatcher.</summary>
	static partial class FileMaskMatcher
	{
		public static bool Matches(string name, string mask) { return IsMatch(name, mask); }
	}
}
