namespace FileTransfer
{
	/// <summary>
	/// The async half's SSH wire-format buffer: the sync half's DataEventArgs. The one name the
	/// two halves use with different meanings is WriteBytes: here it writes a length-prefixed
	/// string (the sync half's WriteBlob); the raw write is WriteRaw.
	/// </summary>
	internal partial class Packet : AeadCiphers.DataEventArgs
	{
		public Packet() { }

		public Packet(byte[] source) : base(source) { }

		public Packet(byte[] source, int offset, int count) : base(source, offset, count) { }

		public new void WriteBytes(byte[] value) { WriteBlob(value); }
	}
}
