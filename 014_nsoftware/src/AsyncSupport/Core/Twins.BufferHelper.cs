using System;
using System.Collections;
using System.Globalization;
using System.Text;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of BufferHelper.</summary>
	static partial class BufferHelper
	{
		/// <summary>
		/// Each member here only forwards to the member that does the work under another name, so a
		/// change in behavior belongs in that member.
		/// </summary>
		public static byte[] GetNonceBytes(long value) { return LongToBytes(value); }
		public static byte[] GetNonceBytes(long value, int length) { return LongToBytes(value, length); }
		public static byte[] GetSequenceBytes(int value) { return IntToBytes(value); }
		public static byte[] GetSequenceBytes(int value, int length) { return IntToBytes(value, length); }
		public static byte[] HexToBytes(string text) { return FromHex(text); }
		public static bool Matches(string name, string mask, bool ignoreCase) { return AeadCiphers.FileMaskMatcher.Matches(name, mask, ignoreCase); }
		public static bool MatchesName(string a, string b) { return AlgorithmEquals(a, b); }
		public static long ParseNumber(string s) { return ParseLong(s); }
		public static long ParseNumber(string s, int radix) { return ParseLong(s, radix); }
		public static byte[] ToBytes(long value) { return LongToBytes(value); }
		public static string Join(string separator, string[] items, int start, int count) { return JoinRange(separator, items, start, count); }
		public static int ReadInt32(byte[] data, int offset, int length) { return ReadIntBytes(data, offset, length); }
		public static bool Matches(string a, string b) { return AlgorithmEquals(a, b); }
		public static byte[] EncodePem(byte[] data, string label, int dashes) { return Armor(data, label, dashes); }
		/// <summary>
		/// Always converts the whole array from offset 0; a null array throws here when Length is
		/// read.
		/// </summary>
		public static string ToHex(byte[] data) { return ToHexString(data, 0, data.Length, false); }
		/// <summary>Whether a listener's local host is an IPv6 address (it then binds IPv6).</summary>
		public static bool IsIPv6Address(string host)
		{
			System.Net.IPAddress address;
			// Null or empty is false before any parsing, and so is a host name rather than a
			// literal, so only an IPv6 literal such as ::1 gives true.
			return !string.IsNullOrEmpty(host) && System.Net.IPAddress.TryParse(host, out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
		}
}
}
