namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of TransformFilter (AnsiStripFilter).</summary>
	partial class TransformFilter
	{
		public byte[] _ecd(byte[] data) { return _nW(data); }
	}
}
