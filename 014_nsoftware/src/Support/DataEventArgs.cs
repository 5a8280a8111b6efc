using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>
	/// An SSH wire-format buffer (RFC 4251 section 5): big-endian integers, length-prefixed
	/// strings and mpints, written at the end and read from a position. Outgoing transport packets
	/// begin with the 5-byte length/padding header that CryptoHelper.CreatePacket reserves.
	/// "Blob", "binary string" and the no-argument ReadBytes are the length-prefixed string form;
	/// "raw" members carry no length. The obfuscated members are the names some callers use for
	/// the plain ones beside them.
	/// </summary>
	internal partial class DataEventArgs : EventArgs
	{
		private byte[] data;
		private int length;
		private int position;

		public DataEventArgs()
		{
			data = new byte[64];
		}

		/// <summary>Reads over a copy of the given bytes, from the start.</summary>
		public DataEventArgs(byte[] source) : this(source, 0, source == null ? 0 : source.Length) { }

		public DataEventArgs(byte[] source, int offset, int count)
		{
			// The backing array has at least 16 bytes even when count is 0, and the bytes are
			// copied, so writes here never reach the source array.
			data = new byte[Math.Max(count, 16)];
			// The guard lets a null source pass with count 0 without touching it.
			if (count > 0) Buffer.BlockCopy(source, offset, data, 0, count);
			length = count;
		}

		#region buffer state
		public int GetLength() { return length; }
		public int GetPosition() { return position; }
		public void SetPosition(int value) { position = value; }
		public int GetRemaining() { return length - position; }
		public void Rewind() { position = 0; }
		public void Skip(int count) { position += count; }
		public void SkipByte() { position++; }
		/// <summary>
		/// Advances past the 4-byte length and the declared body; a string of length 7 moves the
		/// position by 11.
		/// </summary>
		public void SkipString() { position += 4 + ReadIntAt(position); }

		/// <summary>Empties the buffer.</summary>
		public void Clear()
		{
			// Capacity is kept; the old bytes stay in the array but fall outside GetLength().
			length = 0;
			position = 0;
		}

		/// <summary>The backing array; only the first GetLength() bytes are data.</summary>
		public byte[] GetBuffer() { return data; }

		public byte[] ToArray() { return BufferHelper.Copy(data, 0, length); }
		public byte[] GetData() { return ToArray(); }
		public byte[] ToArrayFrom(int offset) { return BufferHelper.Copy(data, offset, length - offset); }
		public byte[] GetRange(int offset, int count) { return BufferHelper.Copy(data, offset, count); }

		public void CopyTo(int offset, int count, byte[] target, int targetOffset)
		{
			Buffer.BlockCopy(data, offset, target, targetOffset, count);
		}

		public int GetByte(int index) { return data[index]; }
		public byte GetByteAt(int index) { return data[index]; }
		public int GetInt32At(int index) { return ReadIntAt(index); }
		public int _97B(int index) { return ReadIntAt(index); }

		/// <summary>
		/// Overwrites in place and leaves length and position unchanged, so a length field can be
		/// patched once the bytes after it are written.
		/// </summary>
		public void SetInt32At(int index, int value) { BufferHelper.WriteUInt32(value, data, index, 4); }
		public void PutInt32At(int index, int value) { SetInt32At(index, value); }

		private int ReadIntAt(int index) { return (int)BufferHelper.ReadBigEndian(data, index, 4); }

		private void Ensure(int extra)
		{
			if (length + extra <= data.Length) return;
			// A zero-length array would stay at 0 under doubling, so growth starts from at least
			// 16. With capacity 64, length 60 and extra 10, the array grows to 128.
			int size = Math.Max(data.Length, 16);
			while (size < length + extra) size *= 2;
			Array.Resize(ref data, size);
		}

		private void Need(int count)
		{
			// A negative count is rejected because it would move the position backwards.
			if (count < 0 || position + count > length)
				throw new EngineException(SshSession.ErrorDataFormat, "Malformed packet: read past the end of the data.");
		}
		#endregion

		#region writing
		public void WriteByte(byte value)
		{
			Ensure(1);
			data[length++] = value;
		}

		/// <summary>
		/// The byte cast keeps only the low 8 bits, so 0x1FF is written as 0xFF.
		/// </summary>
		public void WriteByte(int value) { WriteByte((byte)value); }
		public void WriteByteValue(int value) { WriteByte((byte)value); }
		public void AppendByte(int value) { WriteByte((byte)value); }
		public void Write(int value) { WriteByte((byte)value); }
		public void WritePadding(int value) { WriteByte((byte)value); }

		/// <summary>
		/// Written as 1 or 0; ReadBoolean takes any nonzero byte as true.
		/// </summary>
		public void WriteBoolean(bool value) { WriteByte(value ? 1 : 0); }
		public void WriteBool(bool value) { WriteBoolean(value); }

		public void WriteUInt16(int value)
		{
			Ensure(2);
			BufferHelper.WriteUInt32(value, data, length, 2);
			length += 2;
		}

		public void WriteInt(long value)
		{
			Ensure(4);
			BufferHelper.WriteUInt32(value, data, length, 4);
			length += 4;
		}

		public void WriteInt(int value) { WriteInt((long)value); }
		public void WriteInt32(int value) { WriteInt((long)value); }
		public void WriteUInt32(int value) { WriteInt((long)value); }

		public void WriteInt64(long value)
		{
			Ensure(8);
			BufferHelper.WriteUInt32(value, data, length, 8);
			length += 8;
		}

		public void WriteLong(long value) { WriteInt64(value); }

		/// <summary>Appends bytes with no length prefix.</summary>
		public void WriteRaw(byte[] value, int offset, int count)
		{
			// Returns before touching value, so a null array with count 0 writes nothing.
			if (count <= 0) return;
			Ensure(count);
			Buffer.BlockCopy(value, offset, data, length, count);
			length += count;
		}

		/// <summary>
		/// A null array writes nothing at all, not even a length; WriteBlob writes 00 00 00 00 for
		/// null.
		/// </summary>
		public void WriteRaw(byte[] value) { if (value != null) WriteRaw(value, 0, value.Length); }
		public void WriteBytes(byte[] value) { WriteRaw(value); }
		public void WriteBinary(byte[] value) { WriteRaw(value); }
		public void WriteBytesRange(byte[] value, int offset, int count) { WriteRaw(value, offset, count); }

		public void WriteRandomBytes(int count)
		{
			byte[] random = new byte[count];
			RandomNumberGenerator.Fill(random);
			WriteRaw(random);
		}

		/// <summary>Appends a string: uint32 length, then the bytes.</summary>
		public void WriteBlobRange(byte[] value, int offset, int count)
		{
			// The length goes first: count 3 gives 00 00 00 03 and then the 3 bytes.
			WriteInt((long)count);
			WriteRaw(value, offset, count);
		}

		public void WriteBlob(byte[] value) { WriteBlobRange(value ?? EmptyBytes.Empty, 0, value == null ? 0 : value.Length); }
		public void WriteBinaryString(byte[] value) { WriteBlob(value); }
		public void WriteBinaryString(byte[] value, int offset, int count) { WriteBlobRange(value, offset, count); }
		public void WriteBytes(byte[] value, int offset, int count) { WriteBlobRange(value, offset, count); }
		public void WriteData(byte[] value, int offset, int count) { WriteBlobRange(value, offset, count); }

		public void WriteString(string value) { WriteBlob(BufferHelper.GetBytes(value)); }
		public void WriteString(string value, string charset) { WriteBlob(BufferHelper.GetBytes(value, charset)); }
		public void WriteText(string value) { WriteString(value); }
		public void WriteText(string value, string charset) { WriteString(value, charset); }
		#endregion

		#region reading
		public byte ReadByte()
		{
			Need(1);
			return data[position++];
		}

		public int ReadByteValue() { return ReadByte(); }
		public bool ReadBoolean() { return ReadByte() != 0; }
		public bool ReadBool() { return ReadBoolean(); }

		public int ReadUInt16()
		{
			Need(2);
			int value = (int)BufferHelper.ReadBigEndian(data, position, 2);
			position += 2;
			return value;
		}

		public int ReadInt32()
		{
			Need(4);
			// The cast to int makes lengths of 0x80000000 and above negative, so FF FF FF FF reads
			// as -1.
			int value = ReadIntAt(position);
			position += 4;
			return value;
		}

		public int ReadInt() { return ReadInt32(); }
		public int ReadUInt32() { return ReadInt32(); }

		/// <summary>An unsigned big-endian value of <paramref name="count"/> bytes.</summary>
		public long ReadUnsigned(int count)
		{
			Need(count);
			long value = BufferHelper.ReadBigEndian(data, position, count);
			position += count;
			return value;
		}

		public long ReadInt64() { return ReadUnsigned(8); }
		public long ReadLong() { return ReadInt64(); }
		public long ReadUInt64() { return ReadInt64(); }

		/// <summary>The next <paramref name="count"/> bytes, with no length prefix.</summary>
		public byte[] ReadRaw(int count)
		{
			Need(count);
			byte[] value = BufferHelper.Copy(data, position, count);
			position += count;
			return value;
		}

		public byte[] ReadBytes(int count) { return ReadRaw(count); }

		public void ReadBytes(byte[] target, int offset, int count)
		{
			Need(count);
			Buffer.BlockCopy(data, position, target, offset, count);
			position += count;
		}

		/// <summary>Reads a string: uint32 length, then that many bytes.</summary>
		public byte[] ReadBlob()
		{
			int count = ReadInt32();
			// Need would also reject a negative count; this check gives the message for it. A
			// length beyond the remaining bytes fails in ReadRaw.
			if (count < 0) throw new EngineException(SshSession.ErrorDataFormat, "Malformed packet: negative string length.");
			return ReadRaw(count);
		}

		public byte[] ReadBinaryString() { return ReadBlob(); }
		public byte[] ReadBytes() { return ReadBlob(); }

		public string ReadString() { return BufferHelper.GetString(ReadBlob()); }
		public string ReadString(string charset) { return BufferHelper.GetString(ReadBlob(), charset); }
		public string ReadText() { return ReadString(); }
		public string ReadText(string charset) { return ReadString(charset); }
		#endregion
	}
}
