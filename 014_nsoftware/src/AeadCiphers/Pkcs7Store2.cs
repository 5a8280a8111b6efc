/*
 * Reads a PKCS#7 signed-data blob, collects its certificates, orders them with
 * PkcsCertificates.SortCertificates and exposes the last one after sorting as Certificate.
 */
namespace AeadCiphers
{
	internal class Pkcs7Store2
	{
		public CertificateEntry2 Certificate;

		// ParsePKCSKeyStore
		public void Load(byte[] data)
		{
			ContentInfo contentInfo = new ContentInfo();
			contentInfo.DecodeExact(data);
			// Any content other than signed data is rejected with error 271.
			if (!(contentInfo.Content.Inner is SignedDataStructure))
				throw new EngineException(271, "Blob is not a correct PKCS7 structure.");

			SignedDataStructure signedData = (SignedDataStructure) contentInfo.Content.Inner;

			for (int index = 0; index < signedData.Certificates.GetChildCount(); ++index)
			{
				Certificates.Add(signedData.Certificates.GetChild(index));
			}

			PkcsCertificates.SortCertificates(Certificates);
			content = data;

			// Null when the blob holds no certificates.
			Certificate = Certificates.Count == 0 ? null : new CertificateEntry2((CertificateParser) Certificates[Certificates.Count - 1]);
		} // ParsePKCSKeyStore

		public ScpIO.ObjectList Certificates = new ScpIO.ObjectList();

		public byte[] content = EmptyBytes.Empty;
	}
}
