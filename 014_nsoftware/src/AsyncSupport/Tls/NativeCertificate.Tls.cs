namespace AeadCiphers
{
	/// <summary>The TLS handshake's names (ServerHandshake) for members of NativeCertificate.</summary>
	partial class NativeCertificate
	{
		/// <summary>The key type: 1 RSA, 2 DSA, 3 EC, 4 EdDSA, 0 none.</summary>
		public int _FCc() { return GetKeyType(); }
		public int GetStoreType() { return _9QC(); }
		public int _5UF() { return _9QC(); }
		public byte[] GetStore() { return GetStoreData(); }
		public byte[] _KZD() { return GetStoreData(); }
		public string GetStorePassword() { return _OEc(); }
		public string _PLb() { return _OEc(); }
	}
}
