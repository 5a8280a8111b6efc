using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		private async Task<String> ConfigPropertyAsync(OptionReader request)
		{
			if (request.Is("X")) {
				if (request._L6c()) { return GetPublicValueHex(); }
				SetPeerPublicHex(request.GetValue());
			} else if (request.Is("SendLocalKeysAfterRemoteKeys")) {
				if (request._L6c()) { return GetStrictKex().ToString() ?? ""; }
				SetStrictKex2(request.GetBool());
			} else if (request.Is("FailOnBadSSHVersion")) {
				if (request._L6c()) { return IsServerMode.ToString() ?? ""; }
				IsServerMode = request.GetBool();
			} else if (request.Is("SSHVersion")) {
				if (request._L6c()) { return GetRemoteVersion(); }
				SetRemoteVersion(request.GetValue());
			} else if (request.Is("KeyRenegotiationThreshold")) {
				if (request._L6c()) { return GetSequenceNumber().ToString() ?? ""; }
				SetSequenceNumber(request.GetLong());
			} else if (request.Is("MaxWindowSize")) {
				if (request._L6c()) { return MaxSendBuffer.ToString() ?? ""; }
				MaxSendBuffer = request.GetInt();
			} else if (request.Is("MaxPacketSize")) {
				if (request._L6c()) { return MaxReceiveBuffer.ToString() ?? ""; }
				MaxReceiveBuffer = request.GetInt();
			} else if (request.Is("SSHKeyRenegotiate") && request._L6c()) {
				await ReadKexInitAsync().ConfigureAwait(false);
			} else if (request.Is("SSHEncryptionAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsCipher(); }
				SetCipherList(request.GetValue());
			} else if (request.Is("SSHMacAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsHostKey(); }
				SetHostKeyList(request.GetValue());
			} else if (request.Is("SSHCompressionAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsKex(); }
				SetKexList(request.GetValue());
			} else if (request.Is("SSHKeyExchangeAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsMac(); }
				SetMacList(request.GetValue());
			} else if (request.Is("SSHPublicKeyAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsCompression(); }
				SetCompressionList(request.GetValue());
			} else if (request.Is("PuttyCompatible")) {
				if (request._L6c()) { return UseCompression.ToString() ?? ""; }
				UseCompression = request.GetBool();
			} else if (request.Is("OpenSSHCompatible")) {
				if (request._L6c()) { return OpenSshCompatible.ToString() ?? ""; }
				OpenSshCompatible = request.GetBool();
			} else if (request.Is("LogSSHPackets")) {
				if (request._L6c()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request.GetBool()) { 
					// All three packet logging flags share LogLevelThreshold, so turning one on
					// also turns on the others that read from it.
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 1 and never raises it, so a level of 0
					// stays 0.
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request.Is("LogSSHPacketsBytes")) {
				if (request._L6c()) { return (LogLevelThreshold > 2).ToString() ?? ""; }
				if (request.GetBool()) { 
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 2, so LogSSHPackets still reads True
					// afterwards because 2 > 1. Turning it on sets 3, which enables both flags.
					LogLevelThreshold = LogLevelThreshold < (Int32) 2 ? LogLevelThreshold : (Int32) 2;
				}
			} else if (request.Is("LogSFTPPackets")) {
				if (request._L6c()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request.GetBool()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request.Is("LogSFTPFileData")) {
				if (request._L6c()) { return IsPasswordAuth.ToString() ?? ""; }
				IsPasswordAuth = request.GetBool();
			} else if (request.Is("LogDebug")) {
				if (request._L6c()) { return GetIsStrictMode().ToString() ?? ""; }
				SetIsStrictMode(request.GetBool());
			} else if (request.Is("ExpectRawSignature")) {
				if (request._L6c()) { return IsCompressed.ToString() ?? ""; }
				IsCompressed = request.GetBool();
			} else if (request.Is("UseBugCompatibleHMAC")) {
				if (request._L6c()) { return IsEncryptionReady.ToString() ?? ""; }
				IsEncryptionReady = request.GetBool();
			} else if (request.Is("SSHHostIP") && request._L6c()) {
				return GetRemoteAddress();
			} else if (request.Is("SendEOFBeforeCloseChannel")) {
				if (request._L6c()) { return IsFirstKex.ToString() ?? ""; }
				IsFirstKex = request.GetBool();
			} else if (request.Is("IgnoreInvalidPackets")) {
				if (request._L6c()) { return IsKeepAlive.ToString() ?? ""; }
				IsKeepAlive = request.GetBool();
			} else if (request.Is("SSHKeepAliveInterval")) {
				if (request._L6c()) { return KeepAliveInterval.ToString() ?? ""; }
				KeepAliveInterval = request.GetInt();
			} else if (request.Is("SSHKeepAliveCountMax")) {
				if (request._L6c()) { return KeepAliveCountMax.ToString() ?? ""; }
				KeepAliveCountMax = request.GetInt();
			} else if (request.Is("MaxChannelCount")) {
				if (request._L6c()) { return ChannelBufferSize.ToString() ?? ""; }
				ChannelBufferSize = request.GetInt();
			} else if (request.Is("DefaultChannelIdleTimeout")) {
				if (request._L6c()) { return ConnectTimeout.ToString() ?? ""; }
				ConnectTimeout = request.GetInt();
			} else if (request.Is("LogLevel")) {
				if (request._L6c()) { return LogLevelThreshold.ToString() ?? ""; }
				LogLevelThreshold = request.GetInt();
			} else if (request.Is("AcceptData") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).IsActive().ToString() ?? ""; }
				await GetChannelById(request.GetIndex()).SetActiveStateAsync(request.GetBool()).ConfigureAwait(false);
			} else if (request.Is("SSHVersionPattern")) {
				if (request._L6c()) { return VersionPattern; }
				VersionPattern = request.GetValue();
			} else if (request.Is("MaxChannelDataLength") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).GetMaxPacketBytes().ToString() ?? ""; }
				GetChannelById(request.GetIndex()).SetMaxPacketBytes((Int32) request.GetInt());
			} else if (request.Is("ChannelDataEOL") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).GetCommand(); }
				GetChannelById(request.GetIndex()).SetCommand(request.GetValue());
			} else if (request.Is("ChannelDataEOLFound") && !StringHelper.IsEmpty(request.GetIndex()) && request._L6c()) {
				return GetChannelById(request.GetIndex()).IsLastChunk().ToString() ?? "";
			} else if (request.Is("UseStrictKeyExchange")) {
				if (request._L6c()) { return ProtocolMajor.ToString() ?? ""; }
				ProtocolMajor = request.GetInt();
			} else if (request.Is("NegotiatedStrictKex") && request._L6c()) {
				return GetIsX11Forwarded().ToString() ?? "";
			} else if (request.Is("MaskPublicKeys")) {
				if (request._L6c()) { return IsStrictKex ? "True" : "False"; }
				IsStrictKex = request.GetBool();
			} else if (request.Is("Interrupt") && request._L6c()) {
				await ReceiveLoopAsync().ConfigureAwait(false);
			} else {
				// Names not matched above are passed to the base handler, and its result is
				// returned as is.
				return await CallBaseRequestAsync(request).ConfigureAwait(false);
			}
			// Setters and actions return an empty string rather than the value they set.
			return "";
		}

		private protected async Task<SshChannel2> OpenDirectTcpipAsync()
		{
			// This is the standard channel type for forwarding to a remote TCP host and port.
			return await RequestServiceAsync("direct-tcpip").ConfigureAwait(false);
		}

		private protected async Task<SshChannel2> OpenStreamLocalAsync()
		{
			// This is the OpenSSH extension channel type for forwarding to a Unix domain socket.
			return await RequestServiceAsync("direct-streamlocal@openssh.com").ConfigureAwait(false);
		}

		private protected async Task SendThenFlushAsync(int index, string name)
		{
			// The disconnect is awaited before _EKA runs, so it is sent before the flush.
			await DisconnectWithReasonAsync(index, name).ConfigureAwait(false);
			await CloseAsync(false, false).ConfigureAwait(false);
		}

		private protected async Task SetChannelPacketSizeAsync(string channelType, int mode)
		{
			await GetChannelById(channelType).SetPacketSizeAsync(mode).ConfigureAwait(false);
		}

		private protected async Task RemoveChannelByKeyAsync(string channelKey)
		{
			await RemoveChannelAsync(GetChannelById(channelKey)).ConfigureAwait(false);
		}

		private protected async Task StartChannelAsync(int channelNumber)
		{
			await CallBaseStartAsync(channelNumber).ConfigureAwait(false);
		}

		private protected async Task SendChannelDataAsync(SshChannel2 destination, byte[] data, Int32 offset, Int32 length)
		{
			// 94 is the SSH channel data message number; the recipient channel must be written
			// before the payload to match that message layout.
			Packet packet = ToPacket(94);
			packet._bpD(destination.GetRecipientChannel());
			packet.WriteBlobRange(data, offset, length);
			await SendPacketInternalAsync(packet).ConfigureAwait(false);
			// The remote window is charged only after the send returns, so a send that throws
			// leaves the window untouched.
			destination.ConsumeRemoteWindowBytes(length);
			// A positive exit status pushes the channel's position to now plus status times _H6A;
			// zero or negative leaves it unchanged. For example, status 30 with _H6A at 1000 gives
			// now + 30000.
			if (destination.GetExitStatus() > 0) {
				destination.SetPosition(Clock.Now() + destination.GetExitStatus() * TimeoutScale);
			}
		}
	}
}
