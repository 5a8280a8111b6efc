/*
 * Internal SSH session contract: an authentication check, synchronous reads and async sends,
 * session data and state, setters for connection options, attaching an IAsyncStreamWriter, and an
 * async disconnect.
 */
using System.Collections;
using System.Threading.Tasks;

namespace FileTransfer {
	internal interface ISshSession {
		bool IsAuthenticated();
		int ReadBytes(byte[] data, int offset, int count);
		Task SendBytesAsync(byte[] buffer, int offset, int count);
		/// <summary>
		/// SendPacketAsync takes SendBytesAsync's arguments plus a timeout.
		/// </summary>
		Task SendPacketAsync(byte[] buffer, int offset, int count, int timeout);
		object GetSessionData();
		object GetSessionState();
		Hashtable GetSessionProperties();
		Task AttachStreamAsync(IAsyncStreamWriter context);
		void SetUserName(string value);
		void SetHostName(string value);
		void SetCompression(bool value);
		void SetDefaultFile(CertificateHandle value);
		void SetSessionData(object value);
		void SetTimeout(int value);
		void ApplyOptions(SecurityOptions value);
		void SetKeepAlive(bool value);
		void SetStrictMode(bool value);
		void SetPassphrase(string value);
		void SetContext(object value);
		Task DisconnectAsync();
		void SetAgentForwarding(bool value);
	}
}
