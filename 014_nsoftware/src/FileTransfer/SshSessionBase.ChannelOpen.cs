/*
 * Derives key material by repeated hashing, and opens and closes SSH channels for the session.
 * ReadUntilAsync hashes read data, a type character and the exchange hash, then keeps hashing over
 * the output so far until the requested length is filled. Opening a channel goes through
 * SendGlobalRequestAsync or OpenDirectChannelAsync into SendChannelMessageAsync. That method sends
 * a channel-open packet, waits for a confirmation or failure reply and, on confirmation, runs
 * receiving and then close handling. CloseChannelsAsync clears close-state flags under
 * ReceiveLock, then closes channels that are fully closed under each channel's writeLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase {
		/// <summary>
		/// Returns exactly length bytes. useEngine picks between hashing with DhEngine and
		/// CryptoAlgorithm.DeriveHash. Only the engine path writes the ExchangeHash2 prefix first.
		/// A CryptographicException is rethrown as SshException with ErrorMac, naming kind in the
		/// message.
		/// </summary>
		private async Task<byte[]> ReadUntilAsync(char kind, int length) {
			bool useEngine = (ExchangeHash2 != null);
			byte[] prefix = null;
			Packet keyPacket = new Packet();
			try {
				byte[] result = new byte[length];
				byte[] data = await ReadDataAsync();
				Packet hashInput = new Packet();
				if (useEngine) {
					prefix = ExchangeHash2.ToByteArray();
					hashInput.WriteBinaryString(prefix);
				}
				else {
					// keyPacket is passed only on the DeriveHash path. It holds RetryDelay, plus
					// one extra zero byte when RetryDelay % 8 is 1.
					keyPacket.WriteInt(RetryDelay);
					if (RetryDelay % 8 == 1) {
						keyPacket.WriteByte(0);
					}
				}
				hashInput.WriteBytes(data);
				hashInput.WriteByte((byte)kind);
				hashInput.WriteBytes(ExchangeHash);
				byte[] digest = null;
				if (useEngine) {
					digest = DhEngine.ComputeHash(hashInput.ToArray());
				}
				else if (IsClient()) {
					digest = CryptoAlgorithm.DeriveHash(ReceiveMacKey, SendMacKey, PublicValue, Prime, Generator, ChecksumTypes.DhAlgorithmId, GetHashName(DhEngine), keyPacket.ToArray(), hashInput.ToArray());
				}
				else {
					digest = CryptoAlgorithm.DeriveHash(SendMacKey, ReceiveMacKey, PublicValue, Prime, Generator, ChecksumTypes.DhAlgorithmId, GetHashName(DhEngine), keyPacket.ToArray(), hashInput.ToArray());
				}
				// copied is capped at length. For example, with a 32-byte digest and length 16,
				// copied is 16 and the loop below is skipped.
				int copied = Math.Min(digest.Length, length);
				CertificateModel.Clock.Copy(digest, 0, result, 0, copied);
				// Each round hashes the prefix (engine path only), data and the first copied bytes
				// of result, then appends part of the new digest. For example, with length 40 and
				// a 32-byte digest, round two hashes 32 result bytes and copies 8 more. copied
				// becomes 64 and the loop stops.
				while (copied < result.Length) {
					hashInput = new Packet();
					if (useEngine) {
						hashInput.WriteBinaryString(prefix);
					}
					hashInput.WriteBytes(data);
					hashInput.WriteRaw(result, 0, copied);
					if (useEngine) {
						digest = DhEngine.ComputeHash(hashInput.ToArray());
					}
					else if (IsClient()) {
						digest = CryptoAlgorithm.DeriveHash(ReceiveMacKey, SendMacKey, PublicValue, Prime, Generator, ChecksumTypes.DhAlgorithmId, GetHashName(DhEngine), keyPacket.ToArray(), hashInput.ToArray());
					}
					else {
						digest = CryptoAlgorithm.DeriveHash(SendMacKey, ReceiveMacKey, PublicValue, Prime, Generator, ChecksumTypes.DhAlgorithmId, GetHashName(DhEngine), keyPacket.ToArray(), hashInput.ToArray());
					}
					CertificateModel.Clock.Copy(digest, 0, result, copied, Math.Min(length - copied, digest.Length));
					// This adds the full digest length even when fewer bytes were copied; the loop
					// only needs copied to reach length.
					copied += digest.Length;
				}
				return result;
			} catch (CryptographicException ex) {
				string message = "Failed to calculate key '" + kind.ToString() + "': " + SshException.GetMessage(ex);
				throw new SshException(ErrorMac, message);
			}
		}
		/// <summary>
		/// Mode 1 clears close-state flag 4 and mode 2 clears flag 2; any other mode only collects
		/// channels. ReceiveLock is released before SendIgnoreAsync runs.
		/// </summary>
		private async Task CloseChannelsAsync(int mode) {
			await ReceiveLock.WaitAsync();
			List<SshChannel2> closing = new List<SshChannel2>();
			try {
				IEnumerator keys = CollectionHelper.Keys(Properties);
				while (keys.MoveNext()) {
					SshChannel2 channel = (SshChannel2)CollectionHelper.Get(Properties, keys.Current);
					if (mode == 1)
					{
						channel.SetCloseState(channel.GetCloseState() & ~4);
					}
					else if (mode == 2) {
						channel.SetCloseState(channel.GetCloseState() & ~2);
					}
					if (channel.IsFullyClosed()) {
						closing.Add(channel);
					}
				}
			} finally {
				ReceiveLock.Release();
			}
			try {
				await SendIgnoreAsync(true).ConfigureAwait(false);
			} catch (SshException ex) {
				// Errors with code 135 or MsgDisconnect are ignored here; any other is passed to
				// SetPendingEventError and closing continues.
				if (ex.GetCode() != 135 && ex.GetCode() != MsgDisconnect) {
					ReportException(ex);
				}
			}
			foreach (SshChannel2 channel in closing) {
				await channel.writeLock.WaitAsync();
				try {
					// IsFullyClosed is checked again under writeLock, because the state may change
					// after ReceiveLock is released.
					if (channel.IsFullyClosed()) {
						await OnChannelClosedAsync(channel, GetCancellationToken()).ConfigureAwait(false);
					}
				} finally {
					channel.writeLock.Release();
				}
			}
		}
		protected internal async Task<SshChannel2> OpenChannelAsync(string channelType) {
			SshChannel2 channel = await SendGlobalRequestAsync(channelType, null).ConfigureAwait(false);
			return channel;
		}
		private async Task<SshChannel2> OpenDirectChannelAsync(string host, int port, string originHost, int originPort) {
			// The channel comes from ReceiveChannelAsync and is then opened as a TCP channel with
			// the given endpoints.
			SshChannel2 channel = await ReceiveChannelAsync().ConfigureAwait(false);
			await OpenTcpChannelAsync(channel, host, port, originHost, originPort).ConfigureAwait(false);
			return channel;
		}
		protected internal async Task<SshChannel2> SendGlobalRequestAsync(string channelType, object[] args) {
			SshChannel2 channel = await RequestServiceAsync(channelType).ConfigureAwait(false);
			await SendChannelMessageAsync(channel, args).ConfigureAwait(false);
			return channel;
		}
		internal async Task OpenTcpChannelAsync(SshChannel2 channel, string host, int port, string originHost, int originPort) {
			await SendChannelMessageAsync(channel, new object[] { host, port, originHost, originPort }).ConfigureAwait(false);
		}
		/// <summary>
		/// Throws ErrorKeyExchange when not connected. args layouts: tcpip types take host, port,
		/// origin host and origin port; direct-streamlocal takes two strings and an int. Other
		/// types never read args, so OpenChannelAsync can pass null.
		/// </summary>
		protected internal async Task SendChannelMessageAsync(SshChannel2 channel, object[] args) {
			if (!IsConnected()) {
				throw new SshException(ErrorKeyExchange, "Action impossible while not connected.");
			}
			string channelType = channel.GetChannelType();
			Packet request = ToPacket(90);
			request.WriteString(channelType);
			request.WriteInt(channel.GetLocalWindow());
			request.WriteInt(channel.GetRemoteWindow());
			request.WriteInt(channel.GetLocalPacketSize());
			if (StringHelper.EqualsIgnoreCase(channelType, "direct-tcpip") || StringHelper.EqualsIgnoreCase(channelType, "forwarded-tcpip")) {
				request.WriteString((string)(args[0]));
				request.WriteInt((int)(args[1]));
				request.WriteString((string)(args[2]));
				request.WriteInt((int)(args[3]));
			}
			if (StringHelper.EqualsIgnoreCase(channelType, "direct-streamlocal@openssh.com")) {
				request.WriteString((string)(args[0]));
				request.WriteString((string)(args[1]));
				request.WriteInt((int)(args[2]));
			}
			// 90, 91 and 92 are the SSH channel open, open confirmation and open failure message
			// types.
			Packet reply = await ReadPayloadAsync(request, new byte[] { 91, 92 }).ConfigureAwait(false);
			switch (ReadMessageType(reply)) {
				case 91:
					// A null channel from ProcessPacketAsync means nothing more is done for this
					// reply. On confirmation, the remote window values are read from the reply.
					// ReceiveMessageAsync and OnChannelClosedAsync are then awaited in that order.
					channel = await ProcessPacketAsync(reply, false).ConfigureAwait(false);
					if (channel != null)
					{
						channel.SetRemoteWindow(reply.ReadInt32(), reply.ReadUnsigned(4), reply.ReadInt32());
						await SendMessageAsync("Successfully opened \"" + channel.GetChannelType() + "\" channel [" + channel.GetLabel() + "].").ConfigureAwait(false);
						await ReceiveMessageAsync(channel, GetCancellationToken()).ConfigureAwait(false);
						await OnChannelClosedAsync(channel, GetCancellationToken()).ConfigureAwait(false);
					}
					break;
				case 92:
					channel = await ProcessPacketAsync(reply, false).ConfigureAwait(false);
					if (channel != null) {
						// On failure, the channel is removed from Properties by its label before
						// StateIdle is thrown.
						Properties.Remove(channel.GetLabel());
						throw new SshException(StateIdle, "Could not open channel.");
					}
					break;
			}
		}
	}
}
