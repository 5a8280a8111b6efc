/*
 * Holds a key handle together with the certificate entry it matches.
 */
namespace AeadCiphers {
	internal class KeyCertificatePair {
		public CertificateEntry2 Certificate;

		public KeyHandle Key;
	}
}
