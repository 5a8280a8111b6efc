namespace AeadCiphers
{
	/// <summary>
	/// The TLS handshake's names (ServerHandshake) for the buffer calls: TLS fields are big-endian
	/// 8- and 16-bit values and raw bytes, never length-prefixed blobs.
	/// </summary>
	internal partial class DataEventArgs
	{
		public void WriteInt16(short value) { WriteUInt16(value); }
		public byte[] GetBytes() { return ToArray(); }

		/// <summary>A 16-bit length, or 0 when the data ends before it (a message without that optional block).</summary>
		public int ReadOptionalLength() { return GetRemaining() >= 2 ? ReadUInt16() : 0; }
	}
}
