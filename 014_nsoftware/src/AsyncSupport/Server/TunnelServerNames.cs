using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The names the SSH tunnel server engine (SshSession, the sync twin's SshTunnelClient) calls
	/// on its SSH client session (ServiceProxy), each the session call the sync twin makes in the
	/// same place: the SSH host and port, the certificates, the algorithm lists, the channels it
	/// opens for each local connection, and the packet helpers of its public methods.
	/// </summary>
	partial class SshSessionBase
	{
		public void _rXb(string host) { SetHost(host); }
		public string _G7() { return GetHost(); }
		public void _RpD(int port) { SetPort(port); }
		public int _tHb() { return GetPort(); }
		/// <summary>The client key for public-key authentication (the sync twin's SetHostKey(cert)).</summary>
		public void _cNE(CertificateHandle value) { SetClientCertificate(value); }
		public CertificateHandle _bCb() { return GetClientCertificate(); }
		public void _dfB(string value) { SetCompressionAlgorithms(value); }
		public string _9AD() { return GetCompressionAlgorithms(); }
		public void _aRd(string value) { SetEncryptionAlgorithms(value); }
		public string _WqD() { return GetEncryptionAlgorithms(); }
		public void _jRA(string value) { SetKeyExchangeAlgorithms(value); }
		public string _2vC() { return GetKeyExchangeAlgorithms(); }
		public void _4hB(string value) { SetMacAlgorithms(value); }
		public string _8bB() { return GetMacAlgorithms(); }
		public void _eLd(string value) { SetPublicKeyAlgorithms(value); }
		public string _hKB() { return GetPublicKeyAlgorithms(); }
		public FirewallSettings _oiF() { return GetFirewall(); }
		public void _3B(FirewallSettings value) { SetFirewall(value); }
		/// <summary>Process: the session's events are pumped.</summary>
		public Task _xfD() { return DoEventsAsync(); }

		// The packet helpers (the sync twin's EncryptBytes, DecryptToString, HashBytes, ToHexString
		// and FromHexString, which are the GetSSHParamBytes, GetSSHParam, SetSSHParam,
		// EncodePacket and DecodePacket of the component).
		public Task<byte[]> _VXE(byte[] payload, string field) { return GetSshParamBytesAsync(payload, field); }
		public Task<string> _jSD(byte[] payload, string field) { return GetSshParamAsync(payload, field); }
		public Task<byte[]> _16(byte[] payload, string fieldType, string fieldValue) { return SetSshParamAsync(payload, fieldType, fieldValue); }

		// A local connection's channel: created, then opened to the forward target.
		/// <summary>A direct-streamlocal channel (CreateDirectStreamChannel).</summary>
		public Task<SshChannel2> _G7E() { return OpenStreamLocalAsync(); }
		/// <summary>A direct-tcpip channel (CreateDirectTcpChannel).</summary>
		public Task<SshChannel2> _4lb() { return OpenDirectTcpipAsync(); }
		/// <summary>Opens a direct-streamlocal channel to the socket path (FillChannelArgs).</summary>
		public Task OpenStreamLocalChannelAsync(SshChannel2 channel, string socketPath, string originHost, int originPort) { return SendChannelMessageAsync(channel, new object[] { socketPath, originHost, originPort }); }
		/// <summary>Opens a direct-tcpip channel to host:port for the origin (FillOpenChannelArgs).</summary>
		public Task _WaC(SshChannel2 channel, string host, int port, string originHost, int originPort) { return SendChannelDataAsync(channel, host, port, originHost, originPort); }
		/// <summary>A channel by id (GetChannel).</summary>
		public SshChannel2 _E8d(string channelId) { return GetChannelById(channelId); }
		/// <summary>SendChannelDataWindowed.</summary>
		public Task _UkE(string channelId, byte[] data) { return SendChannelDataAsync(channelId, data); }
		/// <summary>CloseChannel.</summary>
		public Task _DPe(string channelId) { return CloseChannelAsync(channelId); }
	}

	partial class SshSession3
	{
		public Task<string> _Zic(byte[] packet) { return EncodePacketAsync(packet); }
		public Task<byte[]> _eSd(string packet) { return DecodePacketAsync(packet); }
	}
}
