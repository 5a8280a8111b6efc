namespace FileTransfer
{
	/// <summary>The TLS handshake's calls on Packet that the SSH side has no use for.</summary>
	internal partial class Packet
	{
		/// <summary>An empty packet; capacity is only a hint, the buffer grows as written.</summary>
		public Packet(int capacity) { }
	}

	/// <summary>
	/// A received TLS record being read: the bytes of the record with a read position. GetLength
	/// tells how far it has been read, which is where the current message body starts.
	/// </summary>
	internal class HandshakeRecord : Packet
	{
		public HandshakeRecord(byte[] record) : base(record) { }

		public new int GetLength() { return GetPosition(); }
	}
}
