using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// Names only the channel classes call on their session, each forwarding to the session
	/// member of the same role (the sync twin's GetCharset and DoEvents).
	/// </summary>
	partial class SshSessionBase
	{
		internal string GetEncodingName() { return GetEncoding(); }
		internal string GetMessageEncoding() { return GetEncoding(); }
		internal Task ReceiveAsync() { return WaitForDataAsync(); }
		internal Task WaitAsync() { return WaitForDataAsync(); }
		internal Task ProcessIncomingAsync() { return WaitForDataAsync(); }
	}

	/// <summary>Opens the channel on the session (the sync twin's OpenChannelRequest).</summary>
	partial class SshSession3
	{
	}

	/// <summary>The client's channel events under the names the channel classes call them by.</summary>
	partial class FileTransferClient
	{
		internal Task SendRequestAsync(Packet packet, bool outgoing) { return LogRequestAsync(packet, outgoing); }
	}
}
