/*
 * Describes an asynchronous read and write endpoint that can also append buffered bytes, take an
 * SshException as status, flush, switch blocking mode and complete.
 */
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer {
	internal interface IAsyncStreamWriter {
		Task<int> ReadChunkAsync(byte[] buffer, int offset, int count);
		Task WriteChunkAsync(byte[] buffer, int offset, int count, int timeout, int flags);
		void AppendBuffer(byte[] buffer);
		Task ApplyStatusAsync(SshException status);
		Task FlushAsync();
		void SetBlocking(bool blocking);
		Task CompleteAsync();
	}
}
