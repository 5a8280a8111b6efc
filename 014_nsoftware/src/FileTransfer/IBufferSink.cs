/*
 * Sink for an IV-tagged entry and byte blocks, flushed and read back as one buffer.
 */
using System.Security.Cryptography;

namespace FileTransfer {
	public interface IBufferSink {
		void WriteEntry(string str, byte[] iv);
		void WriteBlock(byte[] buffer, int offset, int count, bool encrypting);
		void Flush();
		byte[] ReadBuffer();
	}
}
