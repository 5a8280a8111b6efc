/*
 * Accumulates byte segments and returns the gathered bytes and their long length.
 */
namespace FileTransfer {
	internal interface IBufferCollector {
		void AppendSegment(byte[] buffer, int offset, int count);
		byte[] GetBufferedData();
		long GetBufferedLength();
	}
}
