namespace FileTransfer
{
	/// <summary>An input stream over a byte array (terminal and command stdin data): the sync half's ByteArrayInput.</summary>
	internal class BufferStream : CertificateModel.LocalFileStream
	{
		public BufferStream(byte[] data) : base(new AeadCiphers.ByteArrayInput(data)) { }
	}
}
