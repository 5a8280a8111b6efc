/*
 * Holds one store slot's contents as optional fields. CertificateBundle tests these fields in
 * fixed priority orders, so several may be set at once.
 */
namespace AeadCiphers {
	internal class StoreEntry {
		public KeyHandle Key;

		public CertificateEntry2 Certificate;

		public Pkcs12Archive Archive;

		public KeyCertificatePair Pair;

		public Pkcs7Store2 Bundle;

		public byte[] Payload = EmptyBytes.Empty;

		public Pkcs11Store SingleEntry;

		public BcfksKeyStore CertSet;
	}
}
