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
		internal Task ReceiveAsync() { return _GFe(); }
		internal Task WaitAsync() { return _GFe(); }
		internal Task ProcessIncomingAsync() { return _GFe(); }
	}

	/// <summary>Opens the channel on the session (the sync twin's OpenChannelRequest).</summary>
	partial class SshSession3
	{
		internal Task _ArE(SshChannel2 channel, object[] data) { return SendChannelMessageAsync(channel, data); }
	}

	/// <summary>The client's channel events under the names the channel classes call them by.</summary>
	partial class FileTransferClient
	{
		internal Task _Ekd(string label, int code, string message) { return OpenSessionAsync(label, code, message); }
		internal Task _zBd(string label, SshChannel2 channel, byte[] data) { return SendBytesAsync(label, channel, data); }
		internal Task _FuC(string label, SshChannel2 channel, byte[] data) { return SendPayloadAsync(label, channel, data); }
		internal Task SendRequestAsync(Packet packet, bool outgoing) { return LogRequestAsync(packet, outgoing); }
	}
}
