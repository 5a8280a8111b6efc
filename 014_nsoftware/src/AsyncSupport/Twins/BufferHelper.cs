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
		public static byte[] CloneBytes(byte[] data) { return Clone(data); }
		public static long ToUInt32(byte[] data, int offset, int length) { return ReadLittleEndian(data, offset, length); }
		public static void WriteLong(long value, byte[] buffer, int offset, int length) { WriteInteger(value, buffer, offset, length); }
		public static string[] _25c(string s, string delimiter) { return Split(s, delimiter); }
		public static string[] _25c(string s, string delimiter, bool trim) { return Split(s, delimiter, trim); }
		public static void _BJA(long value, byte[] buffer, int offset, int length) { WriteInt64(value, buffer, offset, length); }
		public static string _EWD(string separator, string[] items) { return Join(separator, items); }
		public static string _EWD(string[] items, string separator) { return Join(items, separator); }
		public static byte[] _G9E(byte[] data, int offset, int length) { return SubArray(data, offset, length); }
		public static byte[] _JSE(long value) { return LongToBytes(value); }
		public static byte[] _JSE(long value, int length) { return LongToBytes(value, length); }
		public static byte[] _NPA(byte[] a, byte[] b) { return Concat(a, b); }
		public static string[] _QLf(ObjectList list) { return _0hF(list); }
		public static byte[] _RpF(int length) { return EncodeLength(length); }
		public static byte[] _ahE(int value) { return IntToBytes(value); }
		public static byte[] _ahE(int value, int length) { return IntToBytes(value, length); }
		public static bool _i4e(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static uint _uOD(byte[] data) { return _7Bc(data); }
		public static long ToInt64(byte[] data, int offset, int length) { return ReadBigEndian(data, offset, length); }
		public static string ToHexString(byte[] data) { return _OiC(data); }
	}
}
