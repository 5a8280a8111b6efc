/*
 * Synchronous reporting hooks for status, host key, window size, key exchange and signature data;
 * ReportSignature takes the signature by ref, so a handler can replace the array the caller holds.
 */
using System.Collections;

namespace FileTransfer {
	public interface ISshDataReporter {
		void ReportStatus(int code, string message);
		void ReportHostKey(int code, string hostKey, string fingerprint, bool accepted, string keyAlgorithm, string certSubject, string certIssuer);
		void ReportWindowSize(int width, int height);
		void ReportKeyExchange(byte[] data, string algorithm, byte[] key, string name, int offset, int length);
		void ReportSignature(byte[] data, string algorithm, byte[] key, int flags, Hashtable properties, ref byte[] signature);
	}
}
