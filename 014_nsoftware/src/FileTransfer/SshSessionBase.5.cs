using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		private async Task<String> ConfigPropertyAsync(OptionReader request)
		{
			if (request._FJe("X")) {
				if (request._Qdd()) { return GetPublicValueHex(); }
				SetPeerPublicHex(request._ZGB());
			} else if (request._FJe("SendLocalKeysAfterRemoteKeys")) {
				if (request._Qdd()) { return GetStrictKex().ToString() ?? ""; }
				SetStrictKex2(request._0hA());
			} else if (request._FJe("FailOnBadSSHVersion")) {
				if (request._Qdd()) { return IsServerMode.ToString() ?? ""; }
				IsServerMode = request._0hA();
			} else if (request._FJe("SSHVersion")) {
				if (request._Qdd()) { return GetRemoteVersion(); }
				SetRemoteVersion(request._ZGB());
			} else if (request._FJe("KeyRenegotiationThreshold")) {
				if (request._Qdd()) { return GetSequenceNumber().ToString() ?? ""; }
				SetSequenceNumber(request._CtB());
			} else if (request._FJe("MaxWindowSize")) {
				if (request._Qdd()) { return MaxSendBuffer.ToString() ?? ""; }
				MaxSendBuffer = request._HBC();
			} else if (request._FJe("MaxPacketSize")) {
				if (request._Qdd()) { return MaxReceiveBuffer.ToString() ?? ""; }
				MaxReceiveBuffer = request._HBC();
			} else if (request._FJe("SSHKeyRenegotiate") && request._Qdd()) {
				await ReadKexInitAsync().ConfigureAwait(false);
			} else if (request._FJe("SSHEncryptionAlgorithms")) {
				if (request._Qdd()) { return GetAlgorithmsCipher(); }
				SetCipherList(request._ZGB());
			} else if (request._FJe("SSHMacAlgorithms")) {
				if (request._Qdd()) { return GetAlgorithmsHostKey(); }
				SetHostKeyList(request._ZGB());
			} else if (request._FJe("SSHCompressionAlgorithms")) {
				if (request._Qdd()) { return GetAlgorithmsKex(); }
				SetKexList(request._ZGB());
			} else if (request._FJe("SSHKeyExchangeAlgorithms")) {
				if (request._Qdd()) { return GetAlgorithmsMac(); }
				SetMacList(request._ZGB());
			} else if (request._FJe("SSHPublicKeyAlgorithms")) {
				if (request._Qdd()) { return GetAlgorithmsCompression(); }
				SetCompressionList(request._ZGB());
			} else if (request._FJe("PuttyCompatible")) {
				if (request._Qdd()) { return UseCompression.ToString() ?? ""; }
				UseCompression = request._0hA();
			} else if (request._FJe("OpenSSHCompatible")) {
				if (request._Qdd()) { return AllowRekey.ToString() ?? ""; }
				AllowRekey = request._0hA();
			} else if (request._FJe("LogSSHPackets")) {
				if (request._Qdd()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request._0hA()) { 
					// All three packet logging flags share LogLevelThreshold, so turning one on
					// also turns on the others that read from it.
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 1 and never raises it, so a level of 0
					// stays 0.
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request._FJe("LogSSHPacketsBytes")) {
				if (request._Qdd()) { return (LogLevelThreshold > 2).ToString() ?? ""; }
				if (request._0hA()) { 
					LogLevelThreshold = 3; 
				} else {
					// Turning this off caps the level at 2, so LogSSHPackets still reads True
					// afterwards because 2 > 1. Turning it on sets 3, which enables both flags.
					LogLevelThreshold = LogLevelThreshold < (Int32) 2 ? LogLevelThreshold : (Int32) 2;
				}
			} else if (request._FJe("LogSFTPPackets")) {
				if (request._Qdd()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request._0hA()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request._FJe("LogSFTPFileData")) {
				if (request._Qdd()) { return IsPasswordAuth.ToString() ?? ""; }
				IsPasswordAuth = request._0hA();
			} else if (request._FJe("LogDebug")) {
				if (request._Qdd()) { return GetIsStrictMode().ToString() ?? ""; }
				SetIsStrictMode(request._0hA());
			} else if (request._FJe("ExpectRawSignature")) {
				if (request._Qdd()) { return IsCompressed.ToString() ?? ""; }
				IsCompressed = request._0hA();
			} else if (request._FJe("UseBugCompatibleHMAC")) {
				if (request._Qdd()) { return IsEncryptionReady.ToString() ?? ""; }
				IsEncryptionReady = request._0hA();
			} else if (request._FJe("SSHHostIP") && request._Qdd()) {
				return _MaD();
			} else if (request._FJe("SendEOFBeforeCloseChannel")) {
				if (request._Qdd()) { return IsFirstKex.ToString() ?? ""; }
				IsFirstKex = request._0hA();
			} else if (request._FJe("IgnoreInvalidPackets")) {
				if (request._Qdd()) { return IsKeepAlive.ToString() ?? ""; }
				IsKeepAlive = request._0hA();
			} else if (request._FJe("SSHKeepAliveInterval")) {
				if (request._Qdd()) { return KeepAliveInterval.ToString() ?? ""; }
				KeepAliveInterval = request._HBC();
			} else if (request._FJe("SSHKeepAliveCountMax")) {
				if (request._Qdd()) { return KeepAliveCountMax.ToString() ?? ""; }
				KeepAliveCountMax = request._HBC();
			} else if (request._FJe("MaxChannelCount")) {
				if (request._Qdd()) { return ChannelBufferSize.ToString() ?? ""; }
				ChannelBufferSize = request._HBC();
			} else if (request._FJe("DefaultChannelIdleTimeout")) {
				if (request._Qdd()) { return ConnectTimeout.ToString() ?? ""; }
				ConnectTimeout = request._HBC();
			} else if (request._FJe("LogLevel")) {
				if (request._Qdd()) { return LogLevelThreshold.ToString() ?? ""; }
				LogLevelThreshold = request._HBC();
			} else if (request._FJe("AcceptData") && !StringHelper._7BE(request._ZcC())) {
				if (request._Qdd()) { return GetChannelById(request._ZcC()).IsActive().ToString() ?? ""; }
				await GetChannelById(request._ZcC()).SetActiveStateAsync(request._0hA()).ConfigureAwait(false);
			} else if (request._FJe("SSHVersionPattern")) {
				if (request._Qdd()) { return VersionPattern; }
				VersionPattern = request._qJF();
			} else if (request._FJe("MaxChannelDataLength") && !StringHelper._7BE(request._ZcC())) {
				if (request._Qdd()) { return GetChannelById(request._ZcC()).GetMaxPacketBytes().ToString() ?? ""; }
				GetChannelById(request._ZcC()).SetMaxPacketBytes((Int32) request._HBC());
			} else if (request._FJe("ChannelDataEOL") && !StringHelper._7BE(request._ZcC())) {
				if (request._Qdd()) { return GetChannelById(request._ZcC()).GetCommand(); }
				GetChannelById(request._ZcC()).SetCommand(request._ZGB());
			} else if (request._FJe("ChannelDataEOLFound") && !StringHelper._7BE(request._ZcC()) && request._Qdd()) {
				return GetChannelById(request._ZcC()).IsLastChunk().ToString() ?? "";
			} else if (request._FJe("UseStrictKeyExchange")) {
				if (request._Qdd()) { return ProtocolMajor.ToString() ?? ""; }
				ProtocolMajor = request._HBC();
			} else if (request._FJe("NegotiatedStrictKex") && request._Qdd()) {
				return GetIsX11Forwarded().ToString() ?? "";
			} else if (request._FJe("MaskPublicKeys")) {
				if (request._Qdd()) { return IsStrictKex ? "True" : "False"; }
				IsStrictKex = request._0hA();
			} else if (request._FJe("Interrupt") && request._Qdd()) {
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
			await _EKA(false, false).ConfigureAwait(false);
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
			packet._zPD(data, offset, length);
			await SendPacketInternalAsync(packet).ConfigureAwait(false);
			// The remote window is charged only after the send returns, so a send that throws
			// leaves the window untouched.
			destination.ConsumeRemoteWindowBytes(length);
			// A positive exit status pushes the channel's position to now plus status times _H6A;
			// zero or negative leaves it unchanged. For example, status 30 with _H6A at 1000 gives
			// now + 30000.
			if (destination.GetExitStatus() > 0) {
				destination.SetPosition(Clock._xSb() + destination.GetExitStatus() * _H6A);
			}
		}
	}
}
