namespace AeadCiphers
{
	/// <summary>
	/// Pairs a parsed certificate with a key handle built from its public key.
	/// </summary>
	internal partial class CertificateEntry2
	{
		public CertificateParser Structure;
		public KeyHandle Certificate;

		public CertificateEntry2(CertificateParser parser)
		{
			Structure = parser;
			Certificate = new KeyHandle();
			PkcsCertificates.LoadCertificateKey(Certificate, Structure._JxE._auF._9Lc);
		}

		public CertificateEntry2(byte[] data)
		{
			Structure = new CertificateParser();
			Certificate = new KeyHandle();
			Structure._5k(data);
			PkcsCertificates.LoadCertificateKey(Certificate, Structure._JxE._auF._9Lc);
		}

		public byte[] GetEncoded()
		{
			if (Structure != null)
				return Structure._AIf();

			// An entry without a structure encodes as an empty array.
			return EmptyBytes._jxF;
		}
	}
}
