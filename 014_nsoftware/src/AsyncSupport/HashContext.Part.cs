namespace FileTransfer
{
	/// <summary>
	/// The named-digest side of HashContext, which the curve code (EccAlgorithm) creates without a
	/// word count and drives by name: the sync half's DigestEngine does the hashing. _kHA selects
	/// the algorithm, _DSd resets, _9md/_woF feed data (the last call passes final), _o7C returns
	/// the hash, _acd hashes one buffer and _00 hashes data with a named algorithm.
	/// </summary>
	internal partial class HashContext
	{
		private readonly AeadCiphers.DigestEngine digest = new AeadCiphers.DigestEngine();

		public HashContext() : this(0) { }

		public void _kHA(string name) { digest.SetAlgorithm(name); }
		public void _DSd() { digest.Reset(); }
		public void _9md(byte[] data, bool final) { digest.Update(data, final); }
		public void _woF(byte[] data, int offset, int count, bool final) { digest.Update(data, offset, count, final); }
		public byte[] _o7C() { return digest.GetHash(); }
		public byte[] _acd(byte[] data) { return digest.ComputeHash(data); }
		public static byte[] _00(string name, byte[] data) { return AeadCiphers.DigestEngine.Compute(name, data); }
	}
}
