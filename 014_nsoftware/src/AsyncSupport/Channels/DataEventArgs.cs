namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of DataEventArgs (Packet).</summary>
	partial class DataEventArgs
	{
		/// <summary>
		/// ReadInt32At and ReadInt32 are the same indexed read through GetInt32At, and WriteInt32At
		/// and PutInt32 are the same indexed write.
		/// </summary>
		public int ReadInt32At(int index) { return GetInt32At(index); }
		public int ReadInt32(int index) { return GetInt32At(index); }
		public void WriteInt32At(int index, int value) { SetInt32At(index, value); }
		public void PutInt32(int index, int value) { SetInt32At(index, value); }
		public void WriteHandle(byte[] value) { WriteBinaryString(value); }
		public byte ReadType() { return ReadByte(); }
		public byte[] ReadHandle() { return ReadBinaryString(); }
		public string ReadRawString() { return ReadString(); }
		public void WriteTag(string value) { WriteString(value); }
	}
}
