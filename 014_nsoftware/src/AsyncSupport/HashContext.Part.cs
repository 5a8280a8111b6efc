namespace FileTransfer
{
	/// <summary>
	/// The named-digest side of HashContext, which the curve code (EccAlgorithm) creates without a
	/// word count and drives by name: the sync half's DigestEngine does the hashing. SetAlgorithm selects
	/// the algorithm, Reset resets, Update/Update feed data (the last call passes final), GetHash returns
	/// the hash, ComputeHash hashes one buffer and Compute hashes data with a named algorithm.
	/// </summary>
	internal partial class HashContext
	{
		private readonly AeadCiphers.DigestEngine digest = new AeadCiphers.DigestEngine();

		public HashContext() : this(0) { }

		public void SetAlgorithm(string name) { digest.SetAlgorithm(name); }
		public void Reset() { digest.Reset(); }
		public void Update(byte[] data, bool final) { digest.Update(data, final); }
		public void Update(byte[] data, int offset, int count, bool final) { digest.Update(data, offset, count, final); }
		public byte[] GetHash() { return digest.GetHash(); }
		public byte[] ComputeHash(byte[] data) { return digest.ComputeHash(data); }
		public static byte[] Compute(string name, byte[] data) { return AeadCiphers.DigestEngine.Compute(name, data); }
	}
}
