/*
 * Buffers text and byte segments, marking the last block, and can be reset, read whole or cloned.
 */
using System.Security.Cryptography;

namespace FileTransfer {
	public interface IBufferedStream {
		void WriteText(string hashOID);
		void WriteSegment(byte[] data, int offset, int count, bool lastBlock);
		void ResetBuffer();
		byte[] ReadAll();
		IBufferedStream Clone();
	}
}
