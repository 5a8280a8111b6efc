using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		private async Task<String> ConfigPropertyAsync(OptionReader request)
		{
			if (request._CO("X")) {
				if (request._L6c()) { return GetPublicValueHex(); }
				SetPeerPublicHex(request._KWC());
			} else if (request._CO("SendLocalKeysAfterRemoteKeys")) {
				if (request._L6c()) { return GetStrictKex().ToString() ?? ""; }
				SetStrictKex2(request._IUF());
			} else if (request._CO("FailOnBadSSHVersion")) {
				if (request._L6c()) { return IsServerMode.ToString() ?? ""; }
				IsServerMode = request._IUF();
			} else if (request._CO("SSHVersion")) {
				if (request._L6c()) { return GetRemoteVersion(); }
				SetRemoteVersion(request._KWC());
			} else if (request._CO("KeyRenegotiationThreshold")) {
				if (request._L6c()) { return GetSequenceNumber().ToString() ?? ""; }
				SetSequenceNumber(request._7V());
			} else if (request._CO("MaxWindowSize")) {
				if (request._L6c()) { return MaxSendBuffer.ToString() ?? ""; }
				MaxSendBuffer = request._pT();
			} else if (request._CO("MaxPacketSize")) {
				if (request._L6c()) { return MaxReceiveBuffer.ToString() ?? ""; }
				MaxReceiveBuffer = request._pT();
			} else if (request._CO("SSHKeyRenegotiate") && request._L6c()) {
				await ReadKexInitAsync().ConfigureAwait(false);
			} else if (request._CO("SSHEncryptionAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsCipher(); }
				SetCipherList(request._KWC());
			} else if (request._CO("SSHMacAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsHostKey(); }
				SetHostKeyList(request._KWC());
			} else if (request._CO("SSHCompressionAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsKex(); }
				SetKexList(request._KWC());
			} else if (request._CO("SSHKeyExchangeAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsMac(); }
				SetMacList(request._KWC());
			} else if (request._CO("SSHPublicKeyAlgorithms")) {
				if (request._L6c()) { return GetAlgorithmsCompression(); }
				SetCompressionList(request._KWC());
			} else if (request._CO("PuttyCompatible")) {
				if (request._L6c()) { return UseCompression.ToString() ?? ""; }
				UseCompression = request._IUF();
			} else if (request._CO("OpenSSHCompatible")) {
				if (request._L6c()) { return AllowRekey.ToString() ?? ""; }
				AllowRekey = request._IUF();
			} else if (request._CO("LogSSHPackets")) {
				if (request._L6c()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request._IUF()) { 
					// All three packet logging flags share LogLevelThreshold, so turning one on
					// also turns on the others that read from it.
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 1 and never raises it, so a level of 0
					// stays 0.
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request._CO("LogSSHPacketsBytes")) {
				if (request._L6c()) { return (LogLevelThreshold > 2).ToString() ?? ""; }
				if (request._IUF()) { 
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 2, so LogSSHPackets still reads True
					// afterwards because 2 > 1. Turning it on sets 3, which enables both flags.
					LogLevelThreshold = LogLevelThreshold < (Int32) 2 ? LogLevelThreshold : (Int32) 2;
				}
			} else if (request._CO("LogSFTPPackets")) {
				if (request._L6c()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request._IUF()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request._CO("LogSFTPFileData")) {
				if (request._L6c()) { return IsPasswordAuth.ToString() ?? ""; }
				IsPasswordAuth = request._IUF();
			} else if (request._CO("LogDebug")) {
				if (request._L6c()) { return GetIsStrictMode().ToString() ?? ""; }
				SetIsStrictMode(request._IUF());
			} else if (request._CO("ExpectRawSignature")) {
				if (request._L6c()) { return IsCompressed.ToString() ?? ""; }
				IsCompressed = request._IUF();
			} else if (request._CO("UseBugCompatibleHMAC")) {
				if (request._L6c()) { return IsEncryptionReady.ToString() ?? ""; }
				IsEncryptionReady = request._IUF();
			} else if (request._CO("SSHHostIP") && request._L6c()) {
				return GetRemoteAddress();
			} else if (request._CO("SendEOFBeforeCloseChannel")) {
				if (request._L6c()) { return IsFirstKex.ToString() ?? ""; }
				IsFirstKex = request._IUF();
			} else if (request._CO("IgnoreInvalidPackets")) {
				if (request._L6c()) { return IsKeepAlive.ToString() ?? ""; }
				IsKeepAlive = request._IUF();
			} else if (request._CO("SSHKeepAliveInterval")) {
				if (request._L6c()) { return KeepAliveInterval.ToString() ?? ""; }
				KeepAliveInterval = request._pT();
			} else if (request._CO("SSHKeepAliveCountMax")) {
				if (request._L6c()) { return KeepAliveCountMax.ToString() ?? ""; }
				KeepAliveCountMax = request._pT();
			} else if (request._CO("MaxChannelCount")) {
				if (request._L6c()) { return ChannelBufferSize.ToString() ?? ""; }
				ChannelBufferSize = request._pT();
			} else if (request._CO("DefaultChannelIdleTimeout")) {
				if (request._L6c()) { return ConnectTimeout.ToString() ?? ""; }
				ConnectTimeout = request._pT();
			} else if (request._CO("LogLevel")) {
				if (request._L6c()) { return LogLevelThreshold.ToString() ?? ""; }
				LogLevelThreshold = request._pT();
			} else if (request._CO("AcceptData") && !StringHelper._7BE(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).IsActive().ToString() ?? ""; }
				await GetChannelById(request.GetIndex()).SetActiveStateAsync(request._IUF()).ConfigureAwait(false);
			} else if (request._CO("SSHVersionPattern")) {
				if (request._L6c()) { return VersionPattern; }
				VersionPattern = request._5lc();
			} else if (request._CO("MaxChannelDataLength") && !StringHelper._7BE(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).GetMaxPacketBytes().ToString() ?? ""; }
				GetChannelById(request.GetIndex()).SetMaxPacketBytes((Int32) request._pT());
			} else if (request._CO("ChannelDataEOL") && !StringHelper._7BE(request.GetIndex())) {
				if (request._L6c()) { return GetChannelById(request.GetIndex()).GetCommand(); }
				GetChannelById(request.GetIndex()).SetCommand(request._KWC());
			} else if (request._CO("ChannelDataEOLFound") && !StringHelper._7BE(request.GetIndex()) && request._L6c()) {
				return GetChannelById(request.GetIndex()).IsLastChunk().ToString() ?? "";
			} else if (request._CO("UseStrictKeyExchange")) {
				if (request._L6c()) { return ProtocolMajor.ToString() ?? ""; }
				ProtocolMajor = request._pT();
			} else if (request._CO("NegotiatedStrictKex") && request._L6c()) {
				return GetIsX11Forwarded().ToString() ?? "";
			} else if (request._CO("MaskPublicKeys")) {
				if (request._L6c()) { return IsStrictKex ? "True" : "False"; }
				IsStrictKex = request._IUF();
			} else if (request._CO("Interrupt") && request._L6c()) {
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
				destination.SetPosition(Clock.Now() + destination.GetExitStatus() * _H6A);
			}
		}
	}
}
