using System.Collections;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The names the client components (SSHClient, SCP, SExec, SShell, SSHReverseTunnel) call on
	/// their session, each the session member of the same role (the sync SshClientSession's and
	/// the settings of its GetOrSetConfig).
	/// </summary>
	partial class SshSessionBase
	{
		/// <summary>The channels of the session by id (GetChannels).</summary>
		public Hashtable GetChannels() { return Properties; }
		public string GetHost() { return GetRemoteHost(); }
		public void SetHost(string host) { SetRemoteHost(host); }
		public int GetPort() { return GetRemotePort(); }
		public void SetPort(int port) { SetRemotePort(port); }
		// The algorithm lists of SSHEncryptionAlgorithms, SSHCompressionAlgorithms,
		// SSHKeyExchangeAlgorithms, SSHMacAlgorithms and SSHPublicKeyAlgorithms, as
		// GetOrSetConfig reads and writes them.
		public string GetEncryptionAlgorithms() { return GetAlgorithmsCipher(); }
		public void SetEncryptionAlgorithms(string value) { SetCipherList(value); }
		public string GetCompressionAlgorithms() { return GetAlgorithmsKex(); }
		public void SetCompressionAlgorithms(string value) { SetKexList(value); }
		public string GetKeyExchangeAlgorithms() { return GetAlgorithmsMac(); }
		public void SetKeyExchangeAlgorithms(string value) { SetMacList(value); }
		public string GetMacAlgorithms() { return GetAlgorithmsHostKey(); }
		public void SetMacAlgorithms(string value) { SetHostKeyList(value); }
		public string GetPublicKeyAlgorithms() { return GetAlgorithmsCompression(); }
		public void SetPublicKeyAlgorithms(string value) { SetCompressionList(value); }
		/// <summary>The client key for public-key authentication (SSHCert).</summary>
		public CertificateHandle GetClientCertificate() { return GetHostCertificate(); }
		public void SetClientCertificate(CertificateHandle value) { SetHostCertificate(value); }

		// The channel operations of SSHClient and SSHReverseTunnel, by channel id.
		/// <summary>SetChannelRemoteId (ChangeRecordLength).</summary>
		public Task ChangeRecordLengthAsync(string channelId, int recordLength) { return SendChannelDataAsync(channelId, recordLength); }
		/// <summary>SendChannelData.</summary>
		public Task SendBytesAsync(string channelId, byte[] data) { return SendFileAsync(channelId, data); }
		public Task SendBytesRangeAsync(string channelId, byte[] data, int offset, int length) { return SendBlockAsync(channelId, data, offset, length); }
		/// <summary>SendChannelDataWindowed.</summary>
		public Task SendChannelDataAsync(string channelId, byte[] data) { return SendBinaryAsync(channelId, data); }
		/// <summary>SendRequest: a message of the type on the channel (or on the session for "").</summary>
		public Task SendSshPacketAsync(string channelId, int messageType, byte[] payload) { return SendKeyAsync(channelId, messageType, payload); }
		/// <summary>CloseChannel.</summary>
		public Task CloseChannelAsync(string channelId) { return RemoveChannelAsync(GetChannelById(channelId)); }

		// The packet helpers under the names SSHClient, SCP and SExec (GetSSHParam ...) and
		// SSHReverseTunnel (GetParam ...) use.
		public Task<string> GetSshParamAsync(byte[] payload, string field) { return Task.FromResult(AeadCiphers.CryptoHelper.GetParameterString(payload, field)); }
		public Task<byte[]> GetSshParamBytesAsync(byte[] payload, string field) { return Task.FromResult(AeadCiphers.CryptoHelper.GetParameter(payload, field)); }
		public Task<byte[]> SetSshParamAsync(byte[] payload, string fieldType, string fieldValue) { return Task.FromResult(AeadCiphers.CryptoHelper.AppendParameter(payload, fieldType, fieldValue)); }
		public Task<string> GetParamAsync(byte[] payload, string field) { return GetSshParamAsync(payload, field); }
		public Task<byte[]> GetParamBytesAsync(byte[] payload, string field) { return GetSshParamBytesAsync(payload, field); }
		public Task<byte[]> SetParamAsync(byte[] payload, string fieldType, string fieldValue) { return SetSshParamAsync(payload, fieldType, fieldValue); }
	}

	partial class SshSession3
	{
		/// <summary>The host key to accept (SSHAcceptServerHostKey).</summary>
		public CertificateHandle GetCertificate() { return GetTrustedHostKey(); }
		public void SetCertificate(CertificateHandle value) { SetTrustedHostKey(value); }
		/// <summary>SSHAuthMode.</summary>
		public int GetGssapiMode() { return GetAuthMode(); }
		public void SetGssapiMode(int value) { SetAuthMode(value); }
		/// <summary>StartService: a service request on the channel of the id.</summary>
		public Task SendAuthAsync(string channelId, string service, string parameter) { return StartServiceAsync(service, parameter, GetChannelById(channelId)); }
		/// <summary>SendHeartbeat (ExchangeKeys): a new key exchange.</summary>
		public Task DisconnectAsync() { return SendHeartbeatAsync(); }
	}

	partial class SshChannel
	{
		/// <summary>The shell and command components' Disconnect (SetConnected false).</summary>
		public new Task DisconnectAsync() { return CloseConnectionAsync(); }
	}
}
