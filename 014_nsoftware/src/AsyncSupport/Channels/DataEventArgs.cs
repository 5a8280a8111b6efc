namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of DataEventArgs (Packet).</summary>
	partial class DataEventArgs
	{
		public void _P9B() { _zRA(); }
		public byte _6aB(int index) { return GetByteAt(index); }
		public int _amd(int index) { return GetInt32At(index); }
		public int ReadInt32At(int index) { return GetInt32At(index); }
		public int ReadInt32(int index) { return GetInt32At(index); }
		public void WriteInt32At(int index, int value) { SetInt32At(index, value); }
		public void PutInt32(int index, int value) { SetInt32At(index, value); }
		public void _bpD(int value) { WriteInt32(value); }
		public void _pgE(byte[] value) { WriteBinaryString(value); }
		public void WriteHandle(byte[] value) { WriteBinaryString(value); }
		public void _atB(string value, string charset) { WriteString(value, charset); }
		public void _cCD(string value) { WriteString(value); }
		public byte ReadType() { return ReadByte(); }
		public bool _0jD() { return ReadBoolean(); }
		public byte[] ReadHandle() { return ReadBinaryString(); }
		public string _9ae() { return ReadString(); }
		public string _SFB(string charset) { return ReadString(charset); }
		public string ReadRawString() { return ReadString(); }
		public void WriteTag(string value) { WriteString(value); }
	}
}
