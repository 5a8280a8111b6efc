namespace AeadCiphers
{
	/// <summary>
	/// The TLS handshake's names (ServerHandshake) for the buffer calls: TLS fields are big-endian
	/// 8- and 16-bit values and raw bytes, never length-prefixed blobs.
	/// </summary>
	internal partial class DataEventArgs
	{
		public void _dwd(int value) { WriteUInt16(value); }
		public void _2Lf(short value) { WriteUInt16(value); }
		public void _YuF(int value) { WriteByte((byte)value); }
		public void _5lC(byte value) { WriteByte(value); }
		public void _cuC(byte[] value) { WriteRaw(value); }
		public void _eUA(byte[] value, int offset, int count) { WriteRaw(value, offset, count); }
		public byte[] _r6D() { return ToArray(); }
		public byte[] _W9() { return ToArray(); }
		public byte[] GetBytes() { return ToArray(); }
		public int _bPB() { return GetLength(); }
		public int _3wC() { return GetPosition(); }
		public void _y9e() { _NaE(); }
		public void Clear() { _NaE(); }
		public int _ncB() { return ReadUInt16(); }
		public int _V2D() { return ReadByte(); }
		public byte[] _1bD(int count) { return ReadRaw(count); }

		/// <summary>A 16-bit length, or 0 when the data ends before it (a message without that optional block).</summary>
		public int ReadOptionalLength() { return GetRemaining() >= 2 ? ReadUInt16() : 0; }
	}
}
