using System;
using System.Collections;
using System.Globalization;
using System.Text;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// Byte, text and list helpers shared by the engine. Text without an explicit charset is
	/// UTF-8. Codec numbers used by Encode/Decode: 1 is Base64 and 8 is hex.
	/// </summary>
	internal static partial class BufferHelper
	{
		public const int CodecBase64 = 1;
		public const int CodecHex = 8;

		/// <summary>
		/// false means the encoding reports no byte-order-mark preamble.
		/// </summary>
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
		private static bool codePagesRegistered;

		/// <summary>
		/// Resolves a charset name; null or empty means UTF-8. Code pages outside the built-in set
		/// are made available on first use.
		/// </summary>
		public static Encoding GetEncoding(string charset)
		{
			// Unknown names fall back to UTF-8 instead of throwing, so a misspelt charset silently
			// decodes as UTF-8.
			if (string.IsNullOrEmpty(charset)) return Utf8;
			switch (charset.Trim().ToUpperInvariant())
			{
				case "UTF-8": case "UTF8": return Utf8;
				case "UTF-16BE": case "UNICODEFFFE": return new UnicodeEncoding(true, false);
				// Plain "UTF-16" and "UNICODE" are taken as little-endian.
				case "UTF-16LE": case "UTF-16": case "UNICODE": return new UnicodeEncoding(false, false);
			}
			// The flag keeps the provider from being registered again on later lookups.
			if (!codePagesRegistered)
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				codePagesRegistered = true;
			}
			try { return Encoding.GetEncoding(charset.Trim()); }
			catch (ArgumentException) { return Utf8; }
		}

		#region text <-> bytes
		public static byte[] GetBytes(string s) { return s == null ? EmptyBytes.Empty : Utf8.GetBytes(s); }
		public static byte[] GetBytes(string s, string charset) { return s == null ? EmptyBytes.Empty : GetEncoding(charset).GetBytes(s); }
		public static string GetString(byte[] b) { return b == null ? "" : Utf8.GetString(b); }
		public static string GetString(byte[] b, int offset, int length) { return b == null ? "" : Utf8.GetString(b, offset, length); }
		public static string GetString(byte[] b, string charset) { return b == null ? "" : GetEncoding(charset).GetString(b); }

		public static byte[] StringToBytes(string s) { return GetBytes(s); }
		public static byte[] ToBytes(string s) { return GetBytes(s); }
		public static byte[] FromString(string s) { return GetBytes(s); }
		public static byte[] DecodeBytes(string s) { return GetBytes(s); }
		public static byte[] EncodeString(string s, string charset) { return GetBytes(s, charset); }
		/// <summary>
		/// Characters outside ASCII become '?' under Encoding.ASCII.
		/// </summary>
		public static byte[] AsciiToBytes(string s) { return s == null ? EmptyBytes.Empty : Encoding.ASCII.GetBytes(s); }

		public static string BytesToString(byte[] b) { return GetString(b); }
		public static string ToText(byte[] b) { return GetString(b); }
		public static string FromBytes(byte[] b) { return GetString(b); }
		public static string AsText(byte[] b) { return GetString(b); }
		public static string EncodeBytes(byte[] b) { return GetString(b); }
		public static string DecodeString(byte[] b, string charset) { return GetString(b, charset); }
		public static string BytesToAscii(byte[] b) { return b == null ? "" : Encoding.ASCII.GetString(b); }
		public static string ToAsciiString(byte[] b) { return BytesToAscii(b); }
		#endregion

		#region codecs
		/// <summary>Encodes with the given codec (1 Base64, 8 hex).</summary>
		public static byte[] Encode(int codec, byte[] data)
		{
			return Encode(codec, data, 0, data == null ? 0 : data.Length, false);
		}

		private static byte[] Encode(int codec, byte[] data, int offset, int length, bool upper)
		{
			if (data == null) return EmptyBytes.Empty;
			// Any codec other than 8 is treated as Base64.
			string text = codec == CodecHex ? ToHexString(data, offset, length, upper) : Convert.ToBase64String(data, offset, length);
			return Encoding.ASCII.GetBytes(text);
		}

		public static byte[] Encode(int codec, byte[] data, int offset, int length) { return Encode(codec, data, offset, length, false); }
		public static byte[] Encode(int codec, byte[] data, bool upper) { return Encode(codec, data, 0, data == null ? 0 : data.Length, upper); }

		/// <summary>Base64 of the bytes, as ASCII bytes; with lineBreaks the text wraps at 76.</summary>
		public static byte[] EncodeBase64(byte[] data, bool lineBreaks)
		{
			if (data == null) return EmptyBytes.Empty;
			return Encoding.ASCII.GetBytes(Convert.ToBase64String(data, lineBreaks ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None));
		}

		/// <summary>Decodes text bytes with the given codec (1 Base64, 8 hex).</summary>
		public static byte[] Decode(int codec, byte[] data)
		{
			if (data == null) return EmptyBytes.Empty;
			string text = Encoding.ASCII.GetString(data);
			// Non-ASCII bytes become '?'. FromHex skips them, while FromBase64 rejects them with a
			// FormatException.
			return codec == CodecHex ? FromHex(text) : FromBase64(text);
		}

		public static byte[] DecodeText(int codec, byte[] data) { return Decode(codec, data); }

		public static string ToBase64(byte[] data) { return data == null ? "" : Convert.ToBase64String(data); }

		/// <summary>Base64 text to bytes; whitespace and line breaks are ignored.</summary>
		public static byte[] FromBase64(string text)
		{
			if (string.IsNullOrEmpty(text)) return EmptyBytes.Empty;
			StringBuilder clean = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (!char.IsWhiteSpace(c)) clean.Append(c);
			}
			return Convert.FromBase64String(clean.ToString());
		}

		public static byte[] DecodeBase64(byte[] data) { return data == null ? EmptyBytes.Empty : FromBase64(Encoding.ASCII.GetString(data)); }

		public static bool IsBase64(byte[] data)
		{
			// Only the alphabet is checked, not length or padding position, so "abc" passes here
			// yet FromBase64 throws on it.
			if (data == null || data.Length == 0) return false;
			foreach (byte b in data)
			{
				char c = (char)b;
				if (!(char.IsAsciiLetterOrDigit(c) || c == '+' || c == '/' || c == '=' || char.IsWhiteSpace(c))) return false;
			}
			return true;
		}

		/// <summary>True when the data holds anything other than printable ASCII and whitespace.</summary>
		public static bool IsBinary(byte[] data)
		{
			if (data == null) return false;
			foreach (byte b in data)
			{
				// Tab, LF and CR count as text. DEL and every byte of 0x80 or above count as
				// binary, so UTF-8 text with non-ASCII characters is reported binary.
				if (b >= 0x7F || (b < 0x20 && b != 9 && b != 10 && b != 13)) return true;
			}
			return false;
		}

		public static string ToHexString(byte[] data, int offset, int length, bool upper)
		{
			if (data == null) return "";
			string hex = Convert.ToHexString(data, offset, length);
			return upper ? hex : hex.ToLowerInvariant();
		}

		public static string ToHexString(byte[] data) { return data == null ? "" : ToHexString(data, 0, data.Length, false); }
		public static string ToHex(byte value) { return value.ToString("x2"); }

		/// <summary>The low <paramref name="bytes"/> bytes of the value as hex.</summary>
		public static string ToHex(long value, int bytes, bool upper)
		{
			string hex = value.ToString(upper ? "X" : "x").PadLeft(bytes * 2, '0');
			return hex.Length > bytes * 2 ? hex.Substring(hex.Length - bytes * 2) : hex;
		}

		/// <summary>Hex text to bytes. Separators such as ':' and blanks are skipped.</summary>
		public static byte[] FromHex(string text)
		{
			if (string.IsNullOrEmpty(text)) return EmptyBytes.Empty;
			StringBuilder clean = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				// Every non-hex character is dropped, not only separators.
				if (Uri.IsHexDigit(c)) clean.Append(c);
			}
			// An odd digit count is padded at the front: "abc" gives 0x0A 0xBC.
			if ((clean.Length & 1) != 0) clean.Insert(0, '0');
			return Convert.FromHexString(clean.ToString());
		}

		#endregion

		#region PEM
		/// <summary>
		/// Armors data: a BEGIN line, optional header text, the Base64 body in lines of
		/// <paramref name="lineLength"/> and an END line. Four dashes give the RFC 4716 style
		/// ("---- BEGIN X ----"), five the PEM style.
		/// </summary>
		public static byte[] Armor(byte[] data, string label, int dashes, int lineLength, string headers)
		{
			string d = new string('-', dashes);
			string sp = dashes == 4 ? " " : "";
			StringBuilder sb = new StringBuilder();
			sb.Append(d).Append(sp).Append("BEGIN ").Append(label).Append(sp).Append(d).Append("\r\n");
			if (!string.IsNullOrEmpty(headers)) sb.Append(headers);
			string body = Convert.ToBase64String(data ?? EmptyBytes.Empty);
			for (int i = 0; i < body.Length; i += lineLength)
			{
				sb.Append(body, i, Math.Min(lineLength, body.Length - i)).Append("\r\n");
			}
			sb.Append(d).Append(sp).Append("END ").Append(label).Append(sp).Append(d).Append("\r\n");
			return Encoding.ASCII.GetBytes(sb.ToString());
		}

		public static byte[] Armor(byte[] data, string label, int dashes) { return Armor(data, label, dashes, 64, null); }
		public static byte[] ToPem(byte[] data, string label) { return Armor(data, label, 5, 64, null); }
		public static byte[] EncodePem(byte[] data, string label) { return ToPem(data, label); }

		/// <summary>
		/// The body of the first armored block with the given label, decoded; data without such a
		/// block is returned as it is.
		/// </summary>
		public static byte[] Dearmor(byte[] data, string label)
		{
			if (data == null) return EmptyBytes.Empty;
			string text = Encoding.ASCII.GetString(data);
			string begin = "BEGIN " + label;
			// The label matches as a prefix of the BEGIN text, so "RSA" also finds "BEGIN RSA
			// PRIVATE KEY".
			int start = text.IndexOf(begin, StringComparison.Ordinal);
			if (start < 0) return data;
			start = text.IndexOf('\n', start);
			// The first END for the label anywhere in the text is used. If it comes before the
			// BEGIN line, Math.Max leaves the body empty.
			int end = text.IndexOf("END " + label, StringComparison.Ordinal);
			if (start < 0 || end < 0) return data;
			end = text.LastIndexOf('\n', end);
			string body = text.Substring(start + 1, Math.Max(0, end - start - 1));
			// Header lines ("Name: value") before the body are skipped.
			StringBuilder sb = new StringBuilder();
			foreach (string line in body.Split('\n'))
			{
				string l = line.Trim();
				// Base64 never contains ':', so any line with one is taken as a header.
				if (l.Length == 0 || l.IndexOf(':') >= 0) continue;
				sb.Append(l);
			}
			return FromBase64(sb.ToString());
		}
		#endregion

		#region byte arrays
		/// <summary>
		/// Null gives null here, while the offset/length overload throws on null.
		/// </summary>
		public static byte[] Copy(byte[] data) { return data == null ? null : (byte[])data.Clone(); }
		public static byte[] Clone(byte[] data) { return Copy(data); }

		public static byte[] Copy(byte[] data, int offset, int length)
		{
			byte[] result = new byte[length];
			Buffer.BlockCopy(data, offset, result, 0, length);
			return result;
		}

		public static byte[] CopyOf(byte[] data, int offset, int length) { return Copy(data, offset, length); }
		public static byte[] CopyRange(byte[] data, int offset, int length) { return Copy(data, offset, length); }
		public static byte[] SubArray(byte[] data, int offset, int length) { return Copy(data, offset, length); }
		public static byte[] Slice(byte[] data, int offset, int length) { return Copy(data, offset, length); }

		/// <summary>The value is taken only for its evaluation; nothing is kept.</summary>
		public static void Discard(byte[] data) { }

		public static bool BytesEqual(byte[] a, byte[] b)
		{
			// Two nulls are equal, but null and an empty array are not.
			if (a == null || b == null) return a == b;
			return a.AsSpan().SequenceEqual(b);
		}

		public static int RoundUp(int value, int multiple)
		{
			// 10 rounded to a multiple of 8 gives 16.
			return multiple <= 0 ? value : (value + multiple - 1) / multiple * multiple;
		}

		/// <summary>Big-endian integer from <paramref name="length"/> bytes.</summary>
		public static long ReadBigEndian(byte[] data, int offset, int length)
		{
			long value = 0;
			// Beyond 8 bytes, the leading bytes are shifted out. The int and uint wrappers keep
			// the low 32 bits, so FF FF FF FF reads as -1 through ReadInt32.
			for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
			return value;
		}

		public static int ReadIntBytes(byte[] data, int offset, int length) { return (int)ReadBigEndian(data, offset, length); }
		public static int ToInt32(byte[] data, int offset, int length) { return (int)ReadBigEndian(data, offset, length); }
		public static int ReadInt32(byte[] data, int offset) { return (int)ReadBigEndian(data, offset, 4); }
		public static uint ReadUInt32(byte[] data) { return (uint)ReadBigEndian(data, 0, 4); }

		public static long ReadLittleEndian(byte[] data, int offset, int length)
		{
			long value = 0;
			// {0x01, 0x02} reads as 0x0201.
			for (int i = length - 1; i >= 0; i--) value = (value << 8) | data[offset + i];
			return value;
		}

		/// <summary>Writes the low <paramref name="length"/> bytes, most significant first.</summary>
		public static void WriteUInt32(long value, byte[] buffer, int offset, int length)
		{
			for (int i = length - 1; i >= 0; i--)
			{
				buffer[offset + i] = (byte)value;
				value >>= 8;
			}
		}

		/// <summary>Writes the low <paramref name="length"/> bytes, least significant first.</summary>
		public static void WriteInt64(long value, byte[] buffer, int offset, int length)
		{
			for (int i = 0; i < length; i++)
			{
				buffer[offset + i] = (byte)value;
				value >>= 8;
			}
		}

		public static void WriteInteger(long value, byte[] buffer, int offset, int length) { WriteInt64(value, buffer, offset, length); }

		public static byte[] LongToBytes(long value) { return LongToBytes(value, 8); }

		public static byte[] LongToBytes(long value, int length)
		{
			byte[] result = new byte[length];
			WriteUInt32(value, result, 0, length);
			return result;
		}

		/// <summary>
		/// The mask keeps a negative int as its 32-bit pattern without sign extension. -1 gives FF
		/// FF FF FF, and with length 8 it gives 00 00 00 00 FF FF FF FF.
		/// </summary>
		public static byte[] IntToBytes(int value) { return LongToBytes(value & 0xFFFFFFFFL, 4); }
		public static byte[] IntToBytes(int value, int length) { return LongToBytes(value & 0xFFFFFFFFL, length); }
		public static byte[] ToBytes(int value) { return IntToBytes(value); }

		/// <summary>A one-byte length prefix, as used before a context string.</summary>
		public static byte[] EncodeLength(int length) { return new byte[] { (byte)length }; }
		#endregion

		#region strings
		public static bool IsNullOrEmpty(string s) { return string.IsNullOrEmpty(s); }
		public static bool IsNullOrEmpty(byte[] b) { return b == null || b.Length == 0; }
		public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }

		public static bool EqualsIgnoreCase(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
		public static bool SameText(string a, string b) { return EqualsIgnoreCase(a, b); }
		public static bool AreEqual(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }
		public static bool AreEqual(string a, object b) { return b != null && string.Equals(a, b.ToString(), StringComparison.Ordinal); }

		/// <summary>SSH algorithm names are compared exactly, as the protocol requires.</summary>
		public static bool AlgorithmEquals(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }

		public static string Substring(string s, int start) { return s.Substring(start); }
		/// <summary>
		/// end is exclusive: ("abcdef", 1, 3) gives "bc".
		/// </summary>
		public static string Substring(string s, int start, int end) { return s.Substring(start, end - start); }
		public static string SubstringFrom(string s, int start) { return s.Substring(start); }
		public static string SubstringRange(string s, int start, int end) { return s.Substring(start, end - start); }
		public static string Slice(string s, int start, int end) { return s.Substring(start, end - start); }
		public static string TrimText(string s) { return s == null ? "" : s.Trim(); }

		public static long ParseLong(string s) { return ParseLong(s, 10); }
		/// <summary>
		/// Convert.ToInt64 accepts only radix 2, 8, 10 or 16.
		/// </summary>
		public static long ParseLong(string s, int radix) { return Convert.ToInt64(s.Trim(), radix); }
		public static ulong ParseULong(string s) { return ulong.Parse(s.Trim(), CultureInfo.InvariantCulture); }

		/// <summary>A fresh identifier for generated names.</summary>
		public static string NewId() { return Guid.NewGuid().ToString("N"); }

		/// <summary>Seconds since 1970-01-01 UTC.</summary>
		public static long UnixTimeNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

		/// <summary>
		/// Splits on a delimiter string. Null or empty input gives no items. With trim each item is
		/// trimmed; with skipEmpty empty items are dropped.
		/// </summary>
		public static string[] SplitList(string s, string delimiter, bool trim, bool skipEmpty)
		{
			if (string.IsNullOrEmpty(s)) return new string[0];
			string[] parts = s.Split(new[] { delimiter }, StringSplitOptions.None);
			ObjectList result = new ObjectList();
			foreach (string part in parts)
			{
				string p = trim ? part.Trim() : part;
				if (skipEmpty && p.Length == 0) continue;
				result.Add(p);
			}
			return (string[])result.ToArray(typeof(string));
		}

		public static string[] SplitList(string s, string delimiter) { return SplitList(s, delimiter, false, false); }
		public static string[] Split(string s, string delimiter) { return SplitList(s, delimiter, false, false); }
		public static string[] Split(string s, string delimiter, bool trim) { return SplitList(s, delimiter, trim, false); }
		public static string[] SplitTokens(string s, string delimiter, bool trim) { return SplitList(s, delimiter, trim, false); }

		/// <summary>Splits on any of the delimiter characters.</summary>
		public static string[] Tokenize(string s, string delimiters, bool trim, bool skipEmpty)
		{
			if (string.IsNullOrEmpty(s)) return new string[0];
			ObjectList result = new ObjectList();
			foreach (string part in s.Split(delimiters.ToCharArray()))
			{
				string p = trim ? part.Trim() : part;
				if (skipEmpty && p.Length == 0) continue;
				result.Add(p);
			}
			return (string[])result.ToArray(typeof(string));
		}

		public static string Join(string separator, string[] items) { return JoinArray(items, separator); }
		public static string Join(string[] items, string separator) { return JoinArray(items, separator); }

		public static byte[] Concat(byte[] a, byte[] b)
		{
			// Neither argument may be null.
			byte[] result = new byte[a.Length + b.Length];
			Buffer.BlockCopy(a, 0, result, 0, a.Length);
			Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
			return result;
		}

		public static string TrimEnd(string s, char[] chars) { return s == null ? "" : s.TrimEnd(chars); }

		public static string JoinArray(string[] items, string separator) { return items == null ? "" : string.Join(separator, items); }

		public static string JoinRange(string separator, string[] items, int start, int count)
		{
			// count is clamped to the items left after start, and start must not exceed
			// items.Length.
			return string.Join(separator, items, start, Math.Min(count, items.Length - start));
		}

		/// <summary>
		/// Matching uses the default string equality, which is ordinal and case-sensitive.
		/// </summary>
		public static bool ContainsItem(string[] items, string item) { return items != null && Array.IndexOf(items, item) >= 0; }
		public static bool Contains(string[] items, string item) { return ContainsItem(items, item); }

		/// <summary>Case-insensitive membership test.</summary>
		public static bool ContainsIgnoreCase(object[] items, string item)
		{
			if (items == null) return false;
			foreach (object o in items)
			{
				if (o != null && EqualsIgnoreCase(o.ToString(), item)) return true;
			}
			return false;
		}

		/// <summary>The string items of a list as an array.</summary>
		public static string[] ToStringArray(ObjectList list)
		{
			string[] result = new string[list.Count];
			// A non-string item throws InvalidCastException, while a null item passes through as
			// null.
			for (int i = 0; i < result.Length; i++) result[i] = (string)list[i];
			return result;
		}
		#endregion
	}

	/// <summary>
	/// The string helpers SshAlgorithms uses.
	/// </summary>
	internal static class StringUtil2
	{
		public static bool EqualsIgnoreCase(string a, string b) { return BufferHelper.EqualsIgnoreCase(a, b); }
		public static string[] Split(string s, string delimiter, bool trim) { return BufferHelper.SplitList(s, delimiter, trim, false); }
		public static string Join(string[] items, string separator) { return BufferHelper.JoinArray(items, separator); }
		public static string[] ToStringArray(ObjectList list) { return BufferHelper.ToStringArray(list); }
	}
}
