/*
 * Three BigNumber getters, for public key, private key and certificate info.
 */
using CertificateModel;

namespace FileTransfer {
	internal interface IKeyInfo {
		BigNumber GetPublicKeyInfo();
		BigNumber GetPrivateKeyInfo();
		BigNumber GetCertificateInfo();
	}
}
