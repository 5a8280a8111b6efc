/*
 * Writes a byte array asynchronously with an explicit length and a direction code.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IByteWriterAsync {
		Task WriteBytesAsync(byte[] data, int dataLength, int direction, CancellationToken cancellationToken);
	}
}
