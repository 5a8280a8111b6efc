namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ByteQueue2.</summary>
	partial class ByteQueue2
	{
		public void _N1D(byte[] source) { Append(source); }
		public int _klf(byte[] pattern) { return IndexOf(pattern); }
	}
}
