/*
 * Adds a BigNumber getter to key material, raw data and default entry access.
 */
using CertificateModel;

namespace FileTransfer {
	internal interface IDirectoryProvider : KeyMaterial, IDataProvider, IEntryProvider {
		BigNumber GetDirectoryChannel();
	}
}
