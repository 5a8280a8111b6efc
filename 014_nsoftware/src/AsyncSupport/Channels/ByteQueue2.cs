namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ByteQueue2.</summary>
	partial class ByteQueue2
	{
		public void _N1D(byte[] source) { Append(source); }
		public void _64B(byte[] source) { _Yfd(source); }
		public void _RUA(int value) { AppendByte(value); }
		public void _oQF(string text) { AppendString(text); }
		public byte _N5e(int index) { return ByteAt(index); }
		public byte[] _EJC(int start, int end) { return Slice(start, end); }
		public ByteQueue2 _aAC(int start, int end) { return Remove(start, end); }
		public void _jhA() { Clear(); }
		public int _klf(byte[] pattern) { return IndexOf(pattern); }
		public void _ngd(bool value) { SetBlocked(value); }
		public static bool _TGd(byte[] data, byte[] pattern) { return Contains(data, pattern); }
	}
}
