/*
 * Supplies a default BigNumber; inherited by the connection handle and directory providers.
 */
using CertificateModel;

namespace FileTransfer {
	internal interface IEntryProvider {
		BigNumber GetDefaultChannel();
	}
}
