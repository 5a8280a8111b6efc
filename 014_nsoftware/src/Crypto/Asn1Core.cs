using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace AeadCiphers
{
	/// <summary>
	/// DER tag-length-value helpers shared by DerEncoder, DerReader and Asn1Writer.
	/// </summary>
	internal static class DerTlv
	{
		public static byte[] Encode(int tag, byte[] content)
		{
			if (content == null) content = new byte[0];
			MemoryStream ms = new MemoryStream(content.Length + 6);
			ms.WriteByte((byte)tag);
			WriteLength(ms, content.Length);
			ms.Write(content, 0, content.Length);
			return ms.ToArray();
		}

		public static void WriteLength(Stream s, int length)
		{
			if (length < 128)
			{
				s.WriteByte((byte)length);
				return;
			}
			int count = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
			s.WriteByte((byte)(0x80 | count));
			for (int i = count - 1; i >= 0; i--) s.WriteByte((byte)(length >> (8 * i)));
		}

		/// <summary>
		/// Reads the header at pos; returns false when the bytes do not hold a whole element.
		/// </summary>
		public static bool TryRead(byte[] data, int pos, int end, out int tag, out int contentStart, out int contentLength)
		{
			tag = 0; contentStart = 0; contentLength = 0;
			if (data == null || pos + 2 > end) return false;
			tag = data[pos];
			int p = pos + 1;
			int first = data[p++];
			if (first < 128)
			{
				contentLength = first;
			}
			else
			{
				int count = first & 127;
				if (count == 0 || count > 4 || p + count > end) return false;
				long len = 0;
				for (int i = 0; i < count; i++) len = (len << 8) | data[p++];
				if (len > int.MaxValue) return false;
				contentLength = (int)len;
			}
			contentStart = p;
			return (long)contentStart + contentLength <= end;
		}

		public static byte[] EncodeOidContent(string oid)
		{
			string[] parts = oid.Split('.');
			if (parts.Length < 2) throw new EngineException(445, "Error encoding.");
			MemoryStream ms = new MemoryStream();
			BigInteger first = BigInteger.Parse(parts[0], CultureInfo.InvariantCulture) * 40 + BigInteger.Parse(parts[1], CultureInfo.InvariantCulture);
			WriteBase128(ms, first);
			for (int i = 2; i < parts.Length; i++) WriteBase128(ms, BigInteger.Parse(parts[i], CultureInfo.InvariantCulture));
			return ms.ToArray();
		}

		private static void WriteBase128(Stream s, BigInteger value)
		{
			List<byte> bytes = new List<byte>();
			bytes.Add((byte)(value & 0x7F));
			value >>= 7;
			while (value > 0)
			{
				bytes.Add((byte)((value & 0x7F) | 0x80));
				value >>= 7;
			}
			for (int i = bytes.Count - 1; i >= 0; i--) s.WriteByte(bytes[i]);
		}

		public static string DecodeOidContent(byte[] content, int offset, int length)
		{
			StringBuilder sb = new StringBuilder();
			BigInteger value = 0;
			bool first = true;
			for (int i = offset; i < offset + length; i++)
			{
				value = (value << 7) | (content[i] & 0x7F);
				if ((content[i] & 0x80) == 0)
				{
					if (first)
					{
						BigInteger head = value < 80 ? value / 40 : 2;
						sb.Append(head.ToString(CultureInfo.InvariantCulture)).Append('.').Append((value - head * 40).ToString(CultureInfo.InvariantCulture));
						first = false;
					}
					else
					{
						sb.Append('.').Append(value.ToString(CultureInfo.InvariantCulture));
					}
					value = 0;
				}
			}
			return sb.ToString();
		}

		public static byte[] IntegerContent(long value)
		{
			return new BigInteger(value).ToByteArray(false, true);
		}

		public static byte[] Slice(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, offset, result, 0, count);
			return result;
		}
	}

	/// <summary>
	/// Signed arbitrary-precision integer (the engine's big integer type) on top of
	/// System.Numerics.BigInteger.
	/// </summary>
	internal partial class Asn1Integer : IComparable
	{
		internal BigInteger Value;

		public static readonly Asn1Integer Zero = new Asn1Integer(BigInteger.Zero);
		public static readonly Asn1Integer One = new Asn1Integer(BigInteger.One);

		public Asn1Integer(BigInteger value)
		{
			Value = value;
		}

		/// <summary>Big-endian two's complement bytes.</summary>
		public Asn1Integer(byte[] twosComplement)
		{
			Value = twosComplement == null || twosComplement.Length == 0 ? BigInteger.Zero : new BigInteger(twosComplement, false, true);
		}

		/// <summary>Sign (-1, 0, 1) and unsigned big-endian magnitude.</summary>
		public Asn1Integer(int signum, byte[] magnitude)
		{
			BigInteger m = magnitude == null || magnitude.Length == 0 ? BigInteger.Zero : new BigInteger(magnitude, true, true);
			Value = signum < 0 ? -m : (signum == 0 ? BigInteger.Zero : m);
		}

		public Asn1Integer(string text, int radix)
		{
			Value = Parse(text, radix);
		}

		public Asn1Integer(string text) : this(text, 10)
		{
		}

		private static BigInteger Parse(string text, int radix)
		{
			text = text.Trim();
			bool negative = text.StartsWith("-", StringComparison.Ordinal);
			if (negative || text.StartsWith("+", StringComparison.Ordinal)) text = text.Substring(1);
			BigInteger result = BigInteger.Zero;
			foreach (char c in text)
			{
				int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'z' ? c - 'a' + 10 : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : -1;
				if (digit < 0 || digit >= radix) throw new FormatException("Invalid digit '" + c + "' for radix " + radix + ".");
				result = result * radix + digit;
			}
			return negative ? -result : result;
		}

		public static Asn1Integer ValueOf(long value) { return new Asn1Integer(new BigInteger(value)); }

		/// <summary>Magnitude as big-endian 32-bit words.</summary>
		public int[] MagnitudeWords
		{
			get
			{
				byte[] mag = BigInteger.Abs(Value).ToByteArray(true, true);
				if (Value.IsZero) return new int[0];
				int words = (mag.Length + 3) / 4;
				byte[] padded = new byte[words * 4];
				Buffer.BlockCopy(mag, 0, padded, padded.Length - mag.Length, mag.Length);
				int[] result = new int[words];
				for (int i = 0; i < words; i++)
				{
					result[i] = (padded[4 * i] << 24) | (padded[4 * i + 1] << 16) | (padded[4 * i + 2] << 8) | padded[4 * i + 3];
				}
				return result;
			}
			set
			{
				byte[] bytes = new byte[(value == null ? 0 : value.Length) * 4];
				for (int i = 0; value != null && i < value.Length; i++)
				{
					bytes[4 * i] = (byte)(value[i] >> 24);
					bytes[4 * i + 1] = (byte)(value[i] >> 16);
					bytes[4 * i + 2] = (byte)(value[i] >> 8);
					bytes[4 * i + 3] = (byte)value[i];
				}
				BigInteger magnitude = bytes.Length == 0 ? BigInteger.Zero : new BigInteger(bytes, true, true);
				Value = Value.Sign < 0 ? -magnitude : magnitude;
			}
		}

		/// <summary>
		/// Sign of the value. Setting a value of zero or less on a non-zero magnitude makes it
		/// negative (BigNumber.ToSignedParts writes 0 for a negative number).
		/// </summary>
		public int Sign
		{
			get { return Value.Sign; }
			set
			{
				BigInteger magnitude = BigInteger.Abs(Value);
				Value = value > 0 || magnitude.IsZero ? magnitude : -magnitude;
			}
		}

		public int Signum() { return Value.Sign; }

		public byte[] ToByteArray() { return Value.ToByteArray(false, true); }

		/// <summary>Unsigned big-endian magnitude without a sign byte.</summary>
		public byte[] ToUnsignedByteArray() { return BigInteger.Abs(Value).ToByteArray(true, true); }

		public int BitLength() { return (int)Value.GetBitLength(); }

		public Asn1Integer ModPow(Asn1Integer exponent, Asn1Integer modulus)
		{
			BigInteger r = BigInteger.ModPow(Value, exponent.Value, modulus.Value);
			if (r.Sign < 0) r += modulus.Value;
			return new Asn1Integer(r);
		}

		public Asn1Integer Add(Asn1Integer other) { return new Asn1Integer(Value + other.Value); }
		public Asn1Integer Subtract(Asn1Integer other) { return new Asn1Integer(Value - other.Value); }
		public Asn1Integer Multiply(Asn1Integer other) { return new Asn1Integer(Value * other.Value); }
		public Asn1Integer Divide(Asn1Integer other) { return new Asn1Integer(BigInteger.Divide(Value, other.Value)); }

		/// <summary>Non-negative remainder.</summary>
		public Asn1Integer Mod(Asn1Integer modulus)
		{
			BigInteger r = BigInteger.Remainder(Value, modulus.Value);
			if (r.Sign < 0) r += BigInteger.Abs(modulus.Value);
			return new Asn1Integer(r);
		}

		public Asn1Integer ModInverse(Asn1Integer modulus)
		{
			BigInteger m = modulus.Value;
			BigInteger a = BigInteger.Remainder(Value, m);
			if (a.Sign < 0) a += m;
			BigInteger t = 0, newT = 1, r = m, newR = a;
			while (!newR.IsZero)
			{
				BigInteger q = r / newR;
				BigInteger tmp = t - q * newT; t = newT; newT = tmp;
				tmp = r - q * newR; r = newR; newR = tmp;
			}
			if (r > 1) throw new ArithmeticException("Not invertible.");
			if (t.Sign < 0) t += m;
			return new Asn1Integer(t);
		}

		public int IntValue() { return (int)(long)(Value & 0xFFFFFFFF); }

		public int CompareTo(Asn1Integer other) { return Value.CompareTo(other.Value); }
		int IComparable.CompareTo(object obj) { return CompareTo((Asn1Integer)obj); }

		public override bool Equals(object obj)
		{
			Asn1Integer other = obj as Asn1Integer;
			return other != null && other.Value == Value;
		}

		public override int GetHashCode() { return Value.GetHashCode(); }

		public string ToRadixString(int radix)
		{
			if (radix == 10) return Value.ToString(CultureInfo.InvariantCulture);
			BigInteger v = BigInteger.Abs(Value);
			if (v.IsZero) return "0";
			StringBuilder sb = new StringBuilder();
			while (!v.IsZero)
			{
				int digit = (int)(v % radix);
				sb.Insert(0, (char)(digit < 10 ? '0' + digit : 'a' + digit - 10));
				v /= radix;
			}
			if (Value.Sign < 0) sb.Insert(0, '-');
			return sb.ToString();
		}

		public override string ToString() { return ToRadixString(10); }
	}

	/// <summary>
	/// Result of an encoding pass.
	/// </summary>
	internal class Asn1Encoding
	{
		public byte[] Bytes;

		public Asn1Encoding(byte[] bytes)
		{
			Bytes = bytes;
		}
	}

	/// <summary>
	/// DER writer and element reader in one. Created empty it collects elements (the write
	/// methods); created from bytes it holds one element whose children are read by index or in
	/// turn. A primitive element reads as a list holding only itself.
	/// </summary>
	internal class DerEncoder
	{
		private MemoryStream output = new MemoryStream();
		private readonly Stack<KeyValuePair<int, MemoryStream>> open = new Stack<KeyValuePair<int, MemoryStream>>();

		private readonly byte[] encoded;
		private readonly int tag;
		private readonly byte[] contentBytes;
		private List<DerEncoder> children;
		private int cursor;

		public DerEncoder()
		{
		}

		public DerEncoder(byte[] data)
		{
			int start, length;
			if (!DerTlv.TryRead(data, 0, data == null ? 0 : data.Length, out tag, out start, out length))
			{
				throw new EngineException(446, "Error decoding.");
			}
			encoded = DerTlv.Slice(data, 0, start + length);
			contentBytes = DerTlv.Slice(data, start, length);
		}

		// ---- writing ----

		public void WritePrimitive(byte[] content, int tagValue)
		{
			WriteRaw(DerTlv.Encode(tagValue, content));
		}

		public void WriteRaw(byte[] raw)
		{
			if (raw != null) output.Write(raw, 0, raw.Length);
		}

		public void WriteInteger(int value, int tagValue) { WritePrimitive(DerTlv.IntegerContent(value), tagValue); }
		public void WriteInteger(int value) { WriteInteger(value, 2); }

		/// <summary>Content is an unsigned magnitude; a zero byte is put in front when the top bit is set.</summary>
		public void WriteBigInteger(byte[] content, int tagValue)
		{
			if (content != null && content.Length > 0 && (content[0] & 0x80) != 0)
			{
				byte[] padded = new byte[content.Length + 1];
				Buffer.BlockCopy(content, 0, padded, 1, content.Length);
				content = padded;
			}
			WritePrimitive(content, tagValue);
		}

		public void WriteNull(int tagValue) { WritePrimitive(new byte[0], tagValue); }
		public void WriteObjectIdentifier(string oid, int tagValue) { WritePrimitive(DerTlv.EncodeOidContent(oid), tagValue); }
		public void WriteTagged(byte[] content, int tagValue) { WritePrimitive(content, tagValue); }
		public void WriteOctetString(byte[] content) { WritePrimitive(content, 4); }

		/// <summary>Bit string with no unused bits.</summary>
		public void WriteBits(byte[] bits, int tagValue)
		{
			byte[] content = new byte[(bits == null ? 0 : bits.Length) + 1];
			if (bits != null) Buffer.BlockCopy(bits, 0, content, 1, bits.Length);
			WritePrimitive(content, tagValue);
		}

		public void BeginConstructed(int tagValue)
		{
			open.Push(new KeyValuePair<int, MemoryStream>(tagValue, output));
			output = new MemoryStream();
		}

		public void BeginSequence() { BeginConstructed(0x30); }

		public void EndConstructed()
		{
			KeyValuePair<int, MemoryStream> top = open.Pop();
			byte[] inner = output.ToArray();
			output = top.Value;
			WritePrimitive(inner, top.Key);
		}

		/// <summary>Wraps everything written so far in a SEQUENCE.</summary>
		public void WrapInSequence() { WrapInElement(0x30); }

		/// <summary>Wraps everything written so far in an element with the given tag.</summary>
		public void WrapInElement(int tagValue)
		{
			byte[] all = DerTlv.Encode(tagValue, output.ToArray());
			output = new MemoryStream();
			output.Write(all, 0, all.Length);
		}

		public byte[] ToArray() { return output.ToArray(); }
		public Asn1Encoding GetEncoding() { return new Asn1Encoding(ToArray()); }

		// ---- reading ----

		private List<DerEncoder> Items
		{
			get
			{
				if (children == null)
				{
					children = new List<DerEncoder>();
					if (encoded == null)
					{
						return children;
					}
					if ((tag & 0x20) == 0)
					{
						children.Add(this);
					}
					else
					{
						int pos = 0;
						while (pos < contentBytes.Length)
						{
							int childTag, start, length;
							if (!DerTlv.TryRead(contentBytes, pos, contentBytes.Length, out childTag, out start, out length))
							{
								throw new EngineException(446, "Error decoding.");
							}
							children.Add(new DerEncoder(DerTlv.Slice(contentBytes, pos, start + length - pos)));
							pos = start + length;
						}
					}
				}
				return children;
			}
		}

		/// <summary>Parses the children of a constructed element.</summary>
		public void ParseChildren()
		{
			if (Items == null) throw new EngineException(446, "Error decoding.");
		}

		public DerEncoder GetChild(int index)
		{
			if (index < 0 || index >= Items.Count) throw new EngineException(447, "No more data.");
			return Items[index];
		}

		public int GetChildCount() { return Items.Count; }
		public int GetTag() { return tag; }
		public byte[] GetEncoded() { return encoded; }
		public byte[] _eNe { get { return encoded; } }
		public byte[] GetContent(int unused) { return contentBytes; }
		public int GetInteger(int unused) { return (int)new BigInteger(contentBytes, false, true); }

		private DerEncoder Next()
		{
			if (cursor >= Items.Count) throw new EngineException(447, "No more data.");
			return Items[cursor++];
		}

		/// <summary>True when every element has been read.</summary>
		public bool IsAtEnd() { return cursor >= Items.Count; }

		public int ReadInteger() { return (int)new BigInteger(Next().contentBytes, false, true); }

		/// <summary>Next element: content of a primitive, whole encoding of a constructed one.</summary>
		public byte[] ReadValue()
		{
			DerEncoder item = Next();
			return (item.tag & 0x20) != 0 ? item.encoded : item.contentBytes;
		}

		public byte[] GetOctets() { return Next().contentBytes; }

		public byte[] ReadBitString()
		{
			byte[] content = Next().contentBytes;
			return content.Length == 0 ? content : DerTlv.Slice(content, 1, content.Length - 1);
		}

		/// <summary>Reads the next element as an object identifier.</summary>
		public string ReadObjectIdentifier()
		{
			DerEncoder item = Next();
			return DerTlv.DecodeOidContent(item.contentBytes, 0, item.contentBytes.Length);
		}

		public static bool IsValidDer(byte[] data)
		{
			int t, start, length;
			return data != null && DerTlv.TryRead(data, 0, data.Length, out t, out start, out length) && start + length == data.Length;
		}

	}

	/// <summary>
	/// Streaming DER reader with nested levels and byte capture (used by the OCSP types).
	/// </summary>
	internal class DerReader
	{
		private sealed class Level
		{
			public byte[] Buffer;
			public int Position;
			public int End;
		}

		private Level current;
		private readonly Stack<Level> levels = new Stack<Level>();
		private readonly Stack<KeyValuePair<Level, int>> captures = new Stack<KeyValuePair<Level, int>>();

		public DerReader(byte[] data)
		{
			current = new Level { Buffer = data ?? new byte[0], Position = 0, End = data == null ? 0 : data.Length };
		}

		private void ReadHeader(out int tagValue, out int start, out int length)
		{
			if (!DerTlv.TryRead(current.Buffer, current.Position, current.End, out tagValue, out start, out length))
			{
				throw new EngineException(447, "No more data.");
			}
		}

		private byte[] ReadContent(out int tagValue)
		{
			int start, length;
			ReadHeader(out tagValue, out start, out length);
			current.Position = start + length;
			return DerTlv.Slice(current.Buffer, start, length);
		}

		public bool HasMoreElements() { return current.Position < current.End; }

		public int PeekTag()
		{
			if (!HasMoreElements()) throw new EngineException(447, "No more data.");
			return current.Buffer[current.Position];
		}

		private void Enter()
		{
			int tagValue, start, length;
			ReadHeader(out tagValue, out start, out length);
			current.Position = start + length;
			levels.Push(current);
			current = new Level { Buffer = current.Buffer, Position = start, End = start + length };
		}

		public void EnterSequence()
		{
			if (PeekTag() != 0x30) throw new EngineException(222, "ASN type mismatch. Expected: 48 Found: " + PeekTag());
			Enter();
		}

		/// <summary>Enters a context-tagged element or an OCTET STRING holding DER.</summary>
		public void EnterTagged(int tagValue)
		{
			if (PeekTag() != tagValue) throw new EngineException(222, "ASN type mismatch. Expected: " + tagValue + " Found: " + PeekTag());
			Enter();
		}

		private void Exit()
		{
			if (levels.Count == 0) throw new EngineException(446, "Error decoding.");
			current = levels.Pop();
		}

		public void ExitSequence() { Exit(); }
		public void ExitTagged() { Exit(); }

		public void BeginCapture()
		{
			captures.Push(new KeyValuePair<Level, int>(current, current.Position));
		}

		public byte[] EndCapture()
		{
			KeyValuePair<Level, int> mark = captures.Pop();
			return DerTlv.Slice(mark.Key.Buffer, mark.Value, mark.Key.Position - mark.Value);
		}

		/// <summary>Whole encoding of the next element.</summary>
		public byte[] ReadElement()
		{
			int tagValue, start, length;
			int begin = current.Position;
			ReadHeader(out tagValue, out start, out length);
			current.Position = start + length;
			return DerTlv.Slice(current.Buffer, begin, current.Position - begin);
		}

		public byte[] ReadPrimitiveBytes() { return ReadElement(); }

		public int ReadInteger()
		{
			int tagValue;
			return (int)new BigInteger(ReadContent(out tagValue), false, true);
		}

		public int ReadEnumerated() { return ReadInteger(); }

		public string ReadObjectIdentifier()
		{
			int tagValue;
			byte[] content = ReadContent(out tagValue);
			return DerTlv.DecodeOidContent(content, 0, content.Length);
		}

		public byte[] ReadOctetString()
		{
			int tagValue;
			return ReadContent(out tagValue);
		}

		public string ReadGeneralizedTime()
		{
			int tagValue;
			return Encoding.ASCII.GetString(ReadContent(out tagValue));
		}
	}

	/// <summary>
	/// DER writer with nested sequences and tagged elements (used by the OCSP and PKCS code).
	/// </summary>
	internal class Asn1Writer
	{
		private MemoryStream output = new MemoryStream();
		private readonly Stack<KeyValuePair<int, MemoryStream>> open = new Stack<KeyValuePair<int, MemoryStream>>();

		private void Begin(int tagValue)
		{
			open.Push(new KeyValuePair<int, MemoryStream>(tagValue, output));
			output = new MemoryStream();
		}

		private void End()
		{
			KeyValuePair<int, MemoryStream> top = open.Pop();
			byte[] inner = output.ToArray();
			output = top.Value;
			WriteRaw(DerTlv.Encode(top.Key, inner));
		}

		public void BeginSequence() { Begin(0x30); }
		public void EndSequence() { End(); }
		public void BeginTagged(int tagValue) { Begin(tagValue); }
		public void EndTagged() { End(); }
		public void BeginTag(int tagValue) { Begin(tagValue); }
		public void EndTag() { End(); }

		public void WriteRaw(byte[] raw)
		{
			if (raw != null) output.Write(raw, 0, raw.Length);
		}

		public void WriteBytes(byte[] raw) { WriteRaw(raw); }
		public void WritePrimitiveBytes(byte[] raw) { WriteRaw(raw); }
		public void WriteInteger(int value) { WriteRaw(DerTlv.Encode(2, DerTlv.IntegerContent(value))); }
		public void WriteEnumerated(int value) { WriteRaw(DerTlv.Encode(10, DerTlv.IntegerContent(value))); }
		public void WriteObjectIdentifier(string oid) { WriteRaw(DerTlv.Encode(6, DerTlv.EncodeOidContent(oid))); }
		public void WriteOctetString(byte[] value) { WriteRaw(DerTlv.Encode(4, value)); }
		public void WriteGeneralizedTime(string value) { WriteRaw(DerTlv.Encode(24, Encoding.ASCII.GetBytes(value ?? ""))); }

		public byte[] ToArray() { return output.ToArray(); }
	}
}
