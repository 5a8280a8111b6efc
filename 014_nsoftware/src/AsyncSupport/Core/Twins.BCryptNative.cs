using System;
using System.Runtime.InteropServices;
using AeadCiphers;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of BCryptNative.</summary>
	static partial class BCryptNative
	{
		public static string Default { get { return DhAlgorithmId; } }
	}
}
