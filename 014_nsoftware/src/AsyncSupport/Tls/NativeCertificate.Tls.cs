namespace AeadCiphers
{
	/// <summary>The TLS handshake's names (ServerHandshake) for members of NativeCertificate.</summary>
	partial class NativeCertificate
	{
		public int GetStoreType() { return _9QC(); }
		public byte[] GetStore() { return GetStoreData(); }
		public string GetStorePassword() { return _OEc(); }
	}
}
