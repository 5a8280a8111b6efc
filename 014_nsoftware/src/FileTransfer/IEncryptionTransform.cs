/*
 * An ICryptoTransform that also exposes its input and output blocks directly.
 */
using System;

namespace FileTransfer {
	public interface IEncryptionTransform : System.Security.Cryptography.ICryptoTransform, IDisposable {
		byte[] GetOutputBlock();
		void SetInputBlock(byte[] data);
	}
}
