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
		/// <summary>
		/// ToUInt32 forwards to ReadLittleEndian and ToInt64 to ReadBigEndian, so choose by byte
		/// order and not by the name's width.
		/// </summary>
		public static long ToUInt32(byte[] data, int offset, int length) { return ReadLittleEndian(data, offset, length); }
		public static void WriteLong(long value, byte[] buffer, int offset, int length) { WriteInteger(value, buffer, offset, length); }
		public static long ToInt64(byte[] data, int offset, int length) { return ReadBigEndian(data, offset, length); }
		/// <summary>
		/// AsciiToString and DecodeUtf8 both call the same GetString, so they give the same result
		/// for the same bytes.
		/// </summary>
		public static string AsciiToString(byte[] b) { return AeadCiphers.BufferHelper.GetString(b); }
		/// <summary>
		/// Goes through ThreadWaiter.BlockCopy rather than a BufferHelper member, with the
		/// arguments in the same order.
		/// </summary>
		public static void CopyBytes(Array source, int sourceIndex, Array target, int targetIndex, int length) { AeadCiphers.ThreadWaiter.BlockCopy(source, sourceIndex, target, targetIndex, length); }
		public static byte[] DecodeData(int codec, byte[] data) { return AeadCiphers.BufferHelper.DecodeText(codec, data); }
		public static string DecodeUtf8(byte[] b) { return AeadCiphers.BufferHelper.GetString(b); }
		public static string EncodeBase64(byte[] data) { return AeadCiphers.BufferHelper.ToBase64(data); }
		/// <summary>
		/// The codec id and the upper flag pass on unchanged; this layer does no checking.
		/// </summary>
		public static byte[] EncodeHex(int codec, byte[] data, bool upper) { return AeadCiphers.BufferHelper.Encode(codec, data, upper); }
		public static void EnsureNotEmpty(byte[] data) { AeadCiphers.BufferHelper.Discard(data); }
		public static string FormatPem(byte[] b) { return AeadCiphers.BufferHelper.AsText(b); }
		public static bool IsDerEncoded(byte[] data) { return AeadCiphers.BufferHelper.IsBinary(data); }
		public static string NewUniqueId() { return AeadCiphers.BufferHelper.NewId(); }
		public static string TrimValue(string s) { return AeadCiphers.BufferHelper.TrimText(s); }
		public static byte[] WrapPem(byte[] data, string label, int dashes, int lineLength, string headers) { return AeadCiphers.BufferHelper.Armor(data, label, dashes, lineLength, headers); }
		public static bool ArraysEqual(byte[] a, byte[] b) { return BytesEqual(a, b); }
		public static string ToRawString(byte[] b) { return BytesToString(b); }
	}
}
