/*
 * Returns raw bytes; six interfaces here inherit it as their data getter.
 */
namespace FileTransfer {
	internal interface IDataProvider {
		byte[] GetRawData();
	}
}
