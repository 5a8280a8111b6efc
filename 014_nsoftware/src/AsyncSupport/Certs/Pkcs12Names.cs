namespace AeadCiphers
{
	/// <summary>The PBES2 parameters as the async Pkcs12Store reads them.</summary>
	internal partial class Pbes2Parameters
	{
		public Pbes2Derivation KeyDerivationFunction { get { return KeyDerivationParams; } }
	}

	/// <summary>
	/// The async Pkcs12Store's order of the PKCS#12 key derivation: the iteration count is set once
	/// and the salt is given with each derivation.
	/// </summary>
	internal partial class Pkcs12KeyDerivation
	{
		private int iterationCount;

		public void SetIterations(int iterations) { iterationCount = iterations; }

		public byte[] DeriveKey(byte[] salt, int length)
		{
			SetSalt(salt);
			return DeriveKey(iterationCount, length);
		}

		public byte[] DeriveIv(byte[] salt, int length)
		{
			SetSalt(salt);
			return DeriveIv(iterationCount, length);
		}
	}

	/// <summary>The names the async Pkcs12Store uses for the key factory.</summary>
	internal partial class KeyFactory
	{
		public PrivateKeyInfo GeneratePrivate(EdDsaKeyBase specification) { return CreatePrivateKey(specification); }
	}

	/// <summary>The names the async Pkcs12Store uses for a store's key pair.</summary>
	internal partial class KeyPair
	{
		public PrivateKeyInfo ToPrivateKey() { return ToKeyInfo(); }
	}

	/// <summary>The names the async CertificateBuilder uses for a store reader.</summary>
	internal partial class CertificateBundle
	{
		/// <summary>Loads the store file at path (PEM, DER or PFX without a password).</summary>
		public void Load(string path) { LoadFromBase64(path); }
	}

	/// <summary>The names the async CertificateBuilder's PEM parser uses for its line accumulator.</summary>
	internal partial class DnReader
	{
	}
}
