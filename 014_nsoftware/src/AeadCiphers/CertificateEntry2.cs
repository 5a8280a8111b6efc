/*
 * Pairs a parsed certificate with a KeyHandle loaded from its subject public key, built either
 * from an already parsed certificate or from raw DER bytes.
 */
namespace AeadCiphers
{
	internal partial class CertificateEntry2
	{
		public CertificateParser Structure;
		public KeyHandle Certificate;

		public CertificateEntry2(CertificateParser parser)
		{
			Structure = parser;
			Certificate = new KeyHandle();
			PkcsCertificates.LoadCertificateKey(Certificate, Structure.Structure.TbsCertificate.SubjectPublicKeyInfo);
		}

		public CertificateEntry2(byte[] data)
		{
			Structure = new CertificateParser();
			Certificate = new KeyHandle();
			Structure.DecodeExact(data);
			PkcsCertificates.LoadCertificateKey(Certificate, Structure.Structure.TbsCertificate.SubjectPublicKeyInfo);
		}

		public byte[] GetEncoded()
		{
			// Returns an empty array when no certificate structure is held.
			if (Structure != null)
				return Structure.GetEncoded();

			return EmptyBytes.Empty;
		}
	}
}
