namespace AeadCiphers
{
	/// <summary>The static buffer and text helpers the async certificate and file code calls.</summary>
	internal static partial class BufferHelper
	{
		/// <summary>A copy of the bytes (null stays null).</summary>
		public static byte[] CopyBytes(byte[] data) { return Copy(data); }
		public static byte[] CopyBytes(byte[] data, int offset, int length) { return Copy(data, offset, length); }

		/// <summary>The bytes in the given codec (1 Base64, 8 hex) as ASCII bytes.</summary>
		public static byte[] EncodeFingerprint(int codec, byte[] data, int offset, int length) { return Encode(codec, data, offset, length); }

		public static string ToHexString(byte[] data, int offset, int length) { return ToHexString(data, offset, length, false); }

		/// <summary>Whether the first byte is zero.</summary>
		public static bool StartsWithZero(byte[] data) { return data != null && data.Length > 0 && data[0] == 0; }

		/// <summary>The bytes after count zero bytes.</summary>
		public static byte[] PrependZeros(int count, byte[] data) { return Concat(new byte[count], data ?? EmptyBytes.Empty); }
	}

	internal static partial class ThreadWaiter
	{
		public static string CombinePath(string basePath, string path) { return ResolvePath(basePath, path); }
	}

	internal partial class DateFormatter
	{
		/// <summary>An ASN.1 time (UTCTime when utcTime, else GeneralizedTime) as a date.</summary>
		public static DateFormatter Create(string text, bool utcTime) { return ParseAsn1Time(text, utcTime); }
	}

	internal partial class ByteQueue2
	{
		public static bool AreEqual(byte[] a, byte[] b) { return BytesEqual(a, b); }
	}
}
