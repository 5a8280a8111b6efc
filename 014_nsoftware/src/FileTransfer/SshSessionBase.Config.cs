/*
 * Handles named option requests against the SSH session and holds small helpers for its channels.
 * ConfigPropertyAsync tests the request name against each branch in order. On a query it returns
 * the current value as text; otherwise it applies the parsed value and returns an empty string.
 * Names that match no branch go to CallBaseRequestAsync. Several branches resolve a channel
 * through GetChannelById from the request index. The helpers open channels by type string,
 * disconnect and close the session, adjust or remove channels, and send channel data while
 * debiting the channel's remote window.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		/// <summary>
		/// The first matching branch wins. A branch guarded by IsQuery() does not match a set
		/// request with the same name, so that request is tested against the later branches and,
		/// finding no match, reaches CallBaseRequestAsync. Set requests and the action-only queries
		/// all fall out to the final return of an empty string.
		/// </summary>
		private async Task<String> ConfigPropertyAsync(OptionReader request)
		{
			if (request.Is("X")) {
				if (request.IsQuery()) { return GetPublicValueHex(); }
				SetPeerPublicHex(request.GetValue());
			} else if (request.Is("SendLocalKeysAfterRemoteKeys")) {
				if (request.IsQuery()) { return GetStrictKex().ToString() ?? ""; }
				SetStrictKex2(request.GetBool());
			} else if (request.Is("FailOnBadSSHVersion")) {
				if (request.IsQuery()) { return IsServerMode.ToString() ?? ""; }
				IsServerMode = request.GetBool();
			} else if (request.Is("SSHVersion")) {
				if (request.IsQuery()) { return GetRemoteVersion(); }
				SetRemoteVersion(request.GetValue());
			} else if (request.Is("KeyRenegotiationThreshold")) {
				if (request.IsQuery()) { return GetSequenceNumber().ToString() ?? ""; }
				SetSequenceNumber(request.GetLong());
			} else if (request.Is("MaxWindowSize")) {
				if (request.IsQuery()) { return MaxSendBuffer.ToString() ?? ""; }
				MaxSendBuffer = request.GetInt();
			} else if (request.Is("MaxPacketSize")) {
				if (request.IsQuery()) { return MaxReceiveBuffer.ToString() ?? ""; }
				MaxReceiveBuffer = request.GetInt();
			} else if (request.Is("SSHKeyRenegotiate") && request.IsQuery()) {
				// This query triggers ReadKexInitAsync and waits for it to finish, then returns an
				// empty string rather than a value.
				await ReadKexInitAsync().ConfigureAwait(false);
			} else if (request.Is("SSHEncryptionAlgorithms")) {
				if (request.IsQuery()) { return GetAlgorithmsCipher(); }
				SetCipherList(request.GetValue());
			} else if (request.Is("SSHMacAlgorithms")) {
				if (request.IsQuery()) { return GetAlgorithmsHostKey(); }
				SetHostKeyList(request.GetValue());
			} else if (request.Is("SSHCompressionAlgorithms")) {
				if (request.IsQuery()) { return GetAlgorithmsKex(); }
				SetKexList(request.GetValue());
			} else if (request.Is("SSHKeyExchangeAlgorithms")) {
				if (request.IsQuery()) { return GetAlgorithmsMac(); }
				SetMacList(request.GetValue());
			} else if (request.Is("SSHPublicKeyAlgorithms")) {
				if (request.IsQuery()) { return GetAlgorithmsCompression(); }
				SetCompressionList(request.GetValue());
			} else if (request.Is("PuttyCompatible")) {
				if (request.IsQuery()) { return UseCompression.ToString() ?? ""; }
				UseCompression = request.GetBool();
			} else if (request.Is("OpenSSHCompatible")) {
				if (request.IsQuery()) { return OpenSshCompatible.ToString() ?? ""; }
				OpenSshCompatible = request.GetBool();
			} else if (request.Is("LogSSHPackets")) {
				// A query reports true when the threshold is above 1. Setting true raises the
				// threshold to 3. Setting false caps it at 1, so 3 becomes 1 and 0 stays 0.
				if (request.IsQuery()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request.GetBool()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request.Is("LogSSHPacketsBytes")) {
				// A query reports true above 2. Setting false caps the threshold at 2, so 3
				// becomes 2 and 1 stays 1.
				if (request.IsQuery()) { return (LogLevelThreshold > 2).ToString() ?? ""; }
				if (request.GetBool()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 2 ? LogLevelThreshold : (Int32) 2;
				}
			} else if (request.Is("LogSFTPPackets")) {
				// Shares its threshold and limits with LogSSHPackets, so changing either option
				// moves the value the other one reports.
				if (request.IsQuery()) { return (LogLevelThreshold > 1).ToString() ?? ""; }
				if (request.GetBool()) { 
					LogLevelThreshold = 3; 
				} else {
					LogLevelThreshold = LogLevelThreshold < (Int32) 1 ? LogLevelThreshold : (Int32) 1;
				}
			} else if (request.Is("LogSFTPFileData")) {
				if (request.IsQuery()) { return IsPasswordAuth.ToString() ?? ""; }
				IsPasswordAuth = request.GetBool();
			} else if (request.Is("LogDebug")) {
				if (request.IsQuery()) { return GetIsStrictMode().ToString() ?? ""; }
				SetIsStrictMode(request.GetBool());
			} else if (request.Is("ExpectRawSignature")) {
				if (request.IsQuery()) { return IsCompressed.ToString() ?? ""; }
				IsCompressed = request.GetBool();
			} else if (request.Is("UseBugCompatibleHMAC")) {
				if (request.IsQuery()) { return IsEncryptionReady.ToString() ?? ""; }
				IsEncryptionReady = request.GetBool();
			} else if (request.Is("SSHHostIP") && request.IsQuery()) {
				return GetRemoteAddress();
			} else if (request.Is("SendEOFBeforeCloseChannel")) {
				if (request.IsQuery()) { return IsFirstKex.ToString() ?? ""; }
				IsFirstKex = request.GetBool();
			} else if (request.Is("IgnoreInvalidPackets")) {
				if (request.IsQuery()) { return IsKeepAlive.ToString() ?? ""; }
				IsKeepAlive = request.GetBool();
			} else if (request.Is("SSHKeepAliveInterval")) {
				if (request.IsQuery()) { return KeepAliveInterval.ToString() ?? ""; }
				KeepAliveInterval = request.GetInt();
			} else if (request.Is("SSHKeepAliveCountMax")) {
				if (request.IsQuery()) { return KeepAliveCountMax.ToString() ?? ""; }
				KeepAliveCountMax = request.GetInt();
			} else if (request.Is("MaxChannelCount")) {
				if (request.IsQuery()) { return ChannelBufferSize.ToString() ?? ""; }
				ChannelBufferSize = request.GetInt();
			} else if (request.Is("DefaultChannelIdleTimeout")) {
				if (request.IsQuery()) { return ConnectTimeout.ToString() ?? ""; }
				ConnectTimeout = request.GetInt();
			} else if (request.Is("LogLevel")) {
				// Setting this stores the integer directly and does no range check. The three
				// boolean logging options above read and clamp the same value.
				if (request.IsQuery()) { return LogLevelThreshold.ToString() ?? ""; }
				LogLevelThreshold = request.GetInt();
			} else if (request.Is("AcceptData") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request.IsQuery()) { return GetChannelById(request.GetIndex()).IsActive().ToString() ?? ""; }
				// Setting this awaits the channel's own SetActiveStateAsync with the parsed flag,
				// so any work that call does finishes before the empty reply.
				await GetChannelById(request.GetIndex()).SetActiveStateAsync(request.GetBool()).ConfigureAwait(false);
			} else if (request.Is("SSHVersionPattern")) {
				if (request.IsQuery()) { return VersionPattern; }
				VersionPattern = request.GetValue();
			} else if (request.Is("MaxChannelDataLength") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request.IsQuery()) { return GetChannelById(request.GetIndex()).GetMaxPacketBytes().ToString() ?? ""; }
				GetChannelById(request.GetIndex()).SetMaxPacketBytes((Int32) request.GetInt());
			} else if (request.Is("ChannelDataEOL") && !StringHelper.IsEmpty(request.GetIndex())) {
				if (request.IsQuery()) { return GetChannelById(request.GetIndex()).GetCommand(); }
				GetChannelById(request.GetIndex()).SetCommand(request.GetValue());
			} else if (request.Is("ChannelDataEOLFound") && !StringHelper.IsEmpty(request.GetIndex()) && request.IsQuery()) {
				return GetChannelById(request.GetIndex()).IsLastChunk().ToString() ?? "";
			} else if (request.Is("UseStrictKeyExchange")) {
				if (request.IsQuery()) { return ProtocolMajor.ToString() ?? ""; }
				ProtocolMajor = request.GetInt();
			} else if (request.Is("NegotiatedStrictKex") && request.IsQuery()) {
				return GetIsX11Forwarded().ToString() ?? "";
			} else if (request.Is("MaskPublicKeys")) {
				// The literal text matches what bool.ToString() returns, so the reply has the same
				// form as the other boolean options.
				if (request.IsQuery()) { return IsStrictKex ? "True" : "False"; }
				IsStrictKex = request.GetBool();
			} else if (request.Is("Interrupt") && request.IsQuery()) {
				// This query awaits ReceiveLoopAsync until it completes. Only then is the empty
				// reply returned.
				await ReceiveLoopAsync().ConfigureAwait(false);
			} else {
				// Unmatched names land here, as do query-only names sent as sets and indexed names
				// with an empty index. The base result is passed through unchanged.
				return await CallBaseRequestAsync(request).ConfigureAwait(false);
			}
			return "";
		}

		/// <summary>
		/// Both open helpers differ only in the channel type string given to RequestServiceAsync,
		/// and each returns the channel it produces.
		/// </summary>
		private protected async Task<SshChannel2> OpenDirectTcpipAsync()
		{
			return await RequestServiceAsync("direct-tcpip").ConfigureAwait(false);
		}

		private protected async Task<SshChannel2> OpenStreamLocalAsync()
		{
			return await RequestServiceAsync("direct-streamlocal@openssh.com").ConfigureAwait(false);
		}

		private protected async Task SendThenFlushAsync(int index, string name)
		{
			// The disconnect is awaited before CloseAsync runs, so it is sent before the flush.
			await DisconnectWithReasonAsync(index, name).ConfigureAwait(false);
			await CloseAsync(false, false).ConfigureAwait(false);
		}

		/// <summary>
		/// The channel key is resolved through the same GetChannelById lookup the indexed options
		/// use.
		/// </summary>
		private protected async Task SetChannelPacketSizeAsync(string channelType, int mode)
		{
			await GetChannelById(channelType).SetPacketSizeAsync(mode).ConfigureAwait(false);
		}

		private protected async Task RemoveChannelByKeyAsync(string channelKey)
		{
			// The lookup runs before removal, so the channel object handed to RemoveChannelAsync
			// is the one currently registered under the key.
			await RemoveChannelAsync(GetChannelById(channelKey)).ConfigureAwait(false);
		}

		private protected async Task StartChannelAsync(int channelNumber)
		{
			await CallBaseStartAsync(channelNumber).ConfigureAwait(false);
		}

		private protected async Task SendChannelDataAsync(SshChannel2 destination, byte[] data, Int32 offset, Int32 length)
		{
			// The packet body is the recipient channel number taken from the destination, followed
			// by the chosen slice of data written as a blob.
			Packet packet = ToPacket(94);
			packet.WriteInt(destination.GetRecipientChannel());
			packet.WriteBlobRange(data, offset, length);
			await SendPacketInternalAsync(packet).ConfigureAwait(false);
			// The window is debited by the payload length only after the send has been awaited. If
			// SendPacketInternalAsync throws, the window count stays unchanged.
			destination.ConsumeRemoteWindowBytes(length);
			// A positive exit status pushes the channel's position to now plus status times TimeoutScale;
			// zero or negative leaves it unchanged. For example, status 30 with TimeoutScale at 1000 gives
			// now + 30000.
			if (destination.GetExitStatus() > 0) {
				destination.SetPosition(Clock.Now() + destination.GetExitStatus() * TimeoutScale);
			}
		}
	}
}
