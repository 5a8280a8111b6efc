using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>The names the server's SSH sessions use for the server's connection notifications.</summary>
	internal partial class SshServer
	{
		/// <summary>A session is connected: counted for the shutdown, then the server's Connected event.</summary>
		internal Task OnWarningAsync(string connectionId, int code, string description) { return RemoveClientAsync(connectionId, code, description); }

		/// <summary>A session is disconnected: the server's Disconnected event, then the session leaves the table.</summary>
		internal Task OnErrorAsync(string connectionId, int code, string description) { return RemoveSocketAsync(connectionId, code, description); }

		/// <summary>The line ending an SFTP server starts with (the sync ServerBase's DefaultServerEol).</summary>
		public const string DefaultEol = "\r\n";
		/// <summary>The channel buffer size an SFTP server starts with (the sync ServerBase's DefaultWindowSize).</summary>
		public const int DefaultBufferSize = 2097152;

		private int inBufferSize = DefaultBufferSize;
		private int outBufferSize = DefaultBufferSize;
		/// <summary>The server's receive and send buffer sizes (the sync ServerBase's window sizes; kept, as there).</summary>
		public void SetInBufferSize(int value) { inBufferSize = value; }
		public int GetInBufferSize() { return inBufferSize; }
		public void SetOutBufferSize(int value) { outBufferSize = value; }
		public int GetOutBufferSize() { return outBufferSize; }

		/// <summary>The token the server's events are raised with: the current call's.</summary>
		protected internal System.Threading.CancellationToken GetEventOwner() { return GetCancellationToken(); }
	}
}
