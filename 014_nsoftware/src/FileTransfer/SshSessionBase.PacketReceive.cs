/*
 * Handles the receiving side of an SSH transport. NegotiateVersionAsync exchanges version lines,
 * keeps any lines sent before the remote version as the banner, then starts key exchange.
 * ProcessReceivedDataAsync is a resumable state machine that can be fed input in arbitrary chunks.
 * Its progress lives in fields that persist between calls, so one packet may span many calls.
 * PacketSequence holds the stage, SendSequence the packet bytes read so far, ReceiveSequence the
 * expected packet length and WindowAdjusts the MAC bytes read. Each complete packet is verified,
 * stripped of padding, optionally inflated, parsed and dispatched, and any error goes to
 * HandleError.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		private async Task NegotiateVersionAsync()
		{
			SetLocalVersion(RemoteVersion);
			await SendMessageAsync("Sending local version: \"" + RemoteVersion + "\".").ConfigureAwait(false);
			// Exchange version strings
			await WriteLineAsync(RemoteVersion).ConfigureAwait(false);
			// Lines read before the one starting with "SSH-" build up in receivedLines, joined by
			// CRLF. The version line itself is appended last with no CRLF. Reaching
			// LargeBufferSize characters also ends the loop, and then the version check below runs
			// on whatever line came last.
			string lastLine = null;
			string receivedLines = "";
			while (true)
			{
				lastLine = await ReadLineAsync(1024).ConfigureAwait(false);
				receivedLines = receivedLines + lastLine;
				if (lastLine.StartsWith("SSH-", StringComparison.Ordinal) || receivedLines.Length >= LargeBufferSize) /* string length limit */
				{
					break;
				}
				receivedLines = receivedLines + "\r\n";
			}

			// Check remote version format
			if (!IsVersionMatch(lastLine, VersionPattern))
			{
				String message = "Unrecognized remote SSH version string format: " + lastLine;
				SshException ex = new SshException(ErrorVersion, message);

				// In server mode a bad version line throws. Otherwise the error is raised and,
				// once that await returns, the handshake goes on.
				if (IsServerMode == true)
					throw ex;

				await RaiseErrorAsync(ex).ConfigureAwait(false);
			}

			await SendMessageAsync("Read remote version string: \"" + lastLine + "\".").ConfigureAwait(false);

			// The banner text includes the remote version line as its final entry.
			SetRemoteBanner(receivedLines);

			await StartKeyExchangeAsync(false).ConfigureAwait(false);

			ProcessInput(LicenseChecker.EmptyBytes);
		}


		/// <summary>
		/// Consumes one chunk of received bytes. It may finish zero, one or several packets,
		/// leaving any partial packet to be completed by later calls.
		/// </summary>
		private async Task ProcessReceivedDataAsync(byte[] buffer)
		{
			try
			{
				// PacketSequence holds one of these stage values between calls; a packet moves
				// from start to header (or EtM header), then body, then MAC.
				const int StateStart = 0, StateHeader = 1, StateBody = 2, StateMac = 3, StateEtmHeader = 4;
				// 52 is the SSH user-authentication success message number.
				const int MessageUserAuthSuccess = 52;

				int remaining;
				int offset;
				int count;
				int headerCount;

				// Display received packet metadata
				if (IsStrictMode == true)
				{
					await SendBannerAsync("Received " + buffer.Length + " bytes:" + "\r\n" + FormatHexDumpAll(buffer)).ConfigureAwait(false);
					await SendBannerAsync(
					"Parameters:" + "\r\n" +
					"  SingleLineMode:  " + IsSingleLineMode() + "\r\n" +
					"  ProcessState:    " + PacketSequence + "\r\n" +
					"  InRead:          " + SendSequence + "\r\n" +
					"  InDecrypted:     " + RekeyCounter + "\r\n" +
					"  InPacketLength:  " + ReceiveSequence + "\r\n" +
					"  BlockSize:       " + WriteOffset + "\r\n" +
					"  InMacLength:     " + ChannelIndex + "\r\n" +
					"  InMacIndex:      " + WindowAdjusts + "\r\n"
					).ConfigureAwait(false);
				}

				// In single-line mode the bytes are not parsed here; only IsDirty is set.
				if (IsSingleLineMode() == true)
				{
					IsDirty = true;
					return;
				}

				remaining = buffer.Length;
				offset = 0;

				// Repeat until remaining input length is zero
				while (remaining > 0)
				{
					count = 0;

					// Every per-packet counter is zeroed before a new packet. In EtM mode the HMAC
					// verifier is primed with the sequence number first, because the ciphertext is
					// fed to it as it arrives.
					if (PacketSequence == StateStart) // start reading next packet
					{
						ReceiveSequence = 0;
						SendSequence = 0;
						RekeyCounter = 0;
						WindowAdjusts = 0;

						if (IsReadOnly == true)
						{
							// verify packet
							if (PendingReply != null)
							{
								PendingReply.Reset();
								byte[] sequenceBytes = StringHelper.GetSequenceBytes(PacketsOut);

								PendingReply.AppendData(sequenceBytes, false);
							}

							PacketSequence = StateEtmHeader; // proceed to next stage
						}
						else
						{
							PacketSequence = StateHeader; // proceed to next stage
						}
					}

					if (PacketSequence == StateEtmHeader) // read header in EtM mode
					{
						// The 4-byte length field may arrive split across calls. For example, with
						// 2 bytes available SendSequence becomes 2 and the loop continues, and the
						// next call supplies the other 2.
						headerCount = Math.Min(4 - SendSequence, remaining);
						if (ScratchPacket != null)
						{
							ScratchPacket.Update(buffer, offset, headerCount);
							Array.Copy(buffer, offset, ReceiveBuffer, SendSequence, headerCount);
						}
						else if (PendingReply != null)
						{
							PendingReply.AppendRange(buffer, offset, headerCount, false);
							Array.Copy(buffer, offset, ReceiveBuffer, SendSequence, headerCount);
						}

						SendSequence += headerCount;
						RekeyCounter += headerCount;
						remaining -= headerCount;
						offset += headerCount;

						if (SendSequence < 4) // need more bytes for transmission length field
						{
							continue;
						}

						// got transmission length from the stream
						ReceiveSequence = StringHelper.ReadInt32(ReceiveBuffer, 0) + 4;
						if (IsStrictMode == true)
						{
							await SendBannerAsync("ETM Header Read(" + SendSequence + ") bytes, Packet Length: " + ReceiveSequence).ConfigureAwait(false);
						}

						// ReceiveSequence is the length field plus 4, so a field of 28 gives 32.
						// Negative lengths are rejected, as are lengths above 256 KiB unless
						// IsTracing and above 10 MiB in all cases.
						if (ReceiveSequence < 0 || ((IsTracing == false) && (ReceiveSequence > (1024 * 256))) || ReceiveSequence > (1024 * 1024 * 10))
						{
							// invalid transmission length
							throw (new SshException(StateDisposed, "Invalid SSH packet length."));
						}

						// resize the buffer to fit the packet, if needed
						if (ReceiveSequence > ReceiveBuffer.Length)
						{
							// The buffer grows to exactly the packet size, keeping the 4 length
							// bytes already stored.
							byte[] newBuffer = new byte[ReceiveSequence];
							Array.Copy(ReceiveBuffer, 0, newBuffer, 0, 4);
							ReceiveBuffer = newBuffer;
						}

						// proceed to next stage
						PacketSequence = StateBody;
					}
					else if (PacketSequence == StateHeader) // read header
					{
						// Here only the 4-byte length is read first and 16 tag bytes are added.
						// With a block size of 16 the length is decrypted by
						// ComputeChachaPacketLength; otherwise it is read directly, so a length of
						// 60 gives 4+60+16=80.
						if (IsOutboundEncryptionEnabled())
						{
							headerCount = Math.Min(remaining, 4 - SendSequence);
							AppendToReceiveBuffer(buffer, offset, headerCount);
							offset += headerCount;
							remaining -= headerCount;

							if (SendSequence < 4)
							{
								continue;
							}

							if (PendingPacket.GetBlockSize() == 16)
							{
								ReceiveSequence = 4 + ComputeChachaPacketLength(ReceiveBuffer, 0, IvServerToClient, null, 0, true) + 16;
							}
							else
							{
								ReceiveSequence = 4 + (int)StringHelper.ReadBigEndian(ReceiveBuffer, 0, 4) + 16;
							}
						}
						else
						{
							// Otherwise a whole cipher block (WriteOffset bytes) must arrive
							// before the first block can be decrypted to expose the length.
							headerCount = Math.Min(remaining, WriteOffset - SendSequence);
							AppendToReceiveBuffer(buffer, offset, headerCount);
							offset += headerCount;
							remaining -= headerCount;

							if (SendSequence < WriteOffset)
							{
								continue;
							}

							if (PendingPacket != null)
								DecryptReceiveBuffer();

							ReceiveSequence = StringHelper.ReadInt32(ReceiveBuffer, 0) + 4;
						}

						if (IsStrictMode == true)
						{
							await SendBannerAsync("Header Read(" + SendSequence + ") bytes, Decrypted(" + RekeyCounter + ") bytes:" + "\r\n" + FormatHexDump(ReceiveBuffer, 0, SendSequence) + "\r\nPacket Length: " + ReceiveSequence).ConfigureAwait(false);
						}

						if (ReceiveSequence < 0 || ((IsTracing == false) && (ReceiveSequence > (1024 * 256))) || ReceiveSequence > (1024 * 1024 * 10))
						{
							// invalid transmission length
							throw (new SshException(StateDisposed, "Invalid SSH packet length."));
						}

						// packet block size checks
						if (IsOutboundEncryptionEnabled() == false)
						{
							// The remainder after the header must be block-aligned. For example,
							// with block 16 and 16 bytes read, a packet of 48 leaves 32 (valid),
							// while 44 leaves 28 and throws.
							int blockSize = WriteOffset > 0 ? WriteOffset : 8;
							int bodyLength = this.ReceiveSequence - this.SendSequence;

							if (bodyLength < 0 || (bodyLength % blockSize != 0))
							{
								throw (new SshException(StateDisposed, "Invalid SSH packet alignment."));
							}
						}

						// resize the buffer to fit the packet, if needed
						if (ReceiveSequence > ReceiveBuffer.Length)
						{
							byte[] newBuffer = new byte[ReceiveSequence];
							Array.Copy(ReceiveBuffer, 0, newBuffer, 0, SendSequence);
							ReceiveBuffer = newBuffer;
						}

						// proceed to next stage
						PacketSequence = StateBody;
					}

					if (PacketSequence == StateBody) // read body
					{
						// Only the bytes still missing from this packet are taken, so bytes from
						// the next packet stay in the chunk for the next loop pass.
						count = Math.Min(remaining, ReceiveSequence - SendSequence);

						// feed the body to the verifier in EtM mode
						if (IsReadOnly == true)
						{
							if (ScratchPacket != null)
								ScratchPacket.Update(buffer, offset, count);
							else if (PendingReply != null)
								PendingReply.AppendRange(buffer, offset, count, false);
						}

						// copy and decrypt into the buffer
						AppendToReceiveBuffer(buffer, offset, count);

						if (PendingPacket != null)
							DecryptReceiveBuffer();

						offset += count;
						remaining -= count;

						// display packet body
						if (IsStrictMode == true)
						{
							await SendBannerAsync("Body Read(" + SendSequence + ") bytes, Decrypted(" + RekeyCounter + ") bytes:" + "\r\n" + FormatHexDump(ReceiveBuffer, 0, SendSequence)).ConfigureAwait(false);
						}

						// if the packet is incomplete, wait for more input
						if (SendSequence < ReceiveSequence)
						{
							continue;
						}

						// proceed to next stage
						PacketSequence = StateMac;
					}

					// read the message authentication code
					if (ChannelIndex > 0)
					{
						// ChannelIndex is the MAC length, and 0 means no MAC is read. MAC bytes
						// collect in ReceiveKeyBuffer and may also be split across calls.
						count = Math.Min(remaining, ChannelIndex - WindowAdjusts);

						Array.Copy(buffer, offset, ReceiveKeyBuffer, WindowAdjusts, count);
						WindowAdjusts += count;
						offset += count;
						remaining -= count;
					}

					// On an incomplete MAC, PacketSequence stays at StateMac, so the next call
					// skips the header and body stages and resumes here.
					if (WindowAdjusts < ChannelIndex)
					{
						continue;
					}

					// verify packet
					if (ScratchPacket != null)
					{
						// Outside EtM mode the verifier sees the whole decrypted packet only now.
						// The nonce is derived from the incoming sequence number PacketsOut.
						if (IsReadOnly == false)
						{
							ScratchPacket.Update(ReceiveBuffer, 0, ReceiveSequence);
						}
						ScratchPacket.SetNonce(StringHelper.GetNonceBytes(PacketsOut));
						if (!ByteAccumulator.AreEqual(ScratchPacket.ComputeTag(), ReceiveKeyBuffer))
						{
							String message = "SSH packet verification failed: UMAC mismatch (sequence number " + PacketsOut + ").";
							throw new SshException(ErrorDisconnect, message);
						}
					}
					else if (PendingReply != null)
					{
						if (IsReadOnly == false)
						{
							// The HMAC input is the sequence number followed by the whole packet.
							// Only the first ChannelIndex bytes of the result are compared, which
							// permits truncated MACs.
							PendingReply.Reset();
							byte[] sequenceBytes = StringHelper.GetSequenceBytes(PacketsOut);

							PendingReply.AppendData(sequenceBytes, false);
							PendingReply.AppendRange(ReceiveBuffer, 0, ReceiveSequence, false);
						}
						PendingReply.AppendData(LicenseChecker.EmptyBytes, true);
						byte[] mac = PendingReply.ComputeResult();
						for (int i = 0; i < ChannelIndex; i++)
						{
							if (mac[i] != ReceiveKeyBuffer[i])
							{
								String message = "SSH packet verification failed: HMAC mismatch (sequence number " + PacketsOut + ").";
								throw new SshException(ErrorDisconnect, message);
							}
						}
					}

					// advance incoming sequence number
					PacketsOut++;

					// The payload excludes the 4 length bytes, the padding-length byte, the
					// padding and any 16-byte tag. For example, 32 bytes with padding 10 and no
					// tag gives 32-5-10=17 payload bytes starting at offset 5.
					int payloadLength = ReceiveSequence < 5 ? -1 : ReceiveSequence - 5 - (int)ReceiveBuffer[4] - (IsOutboundEncryptionEnabled() ? 16 : 0);
					if (payloadLength < 0)
					{
						throw (new SshException(StateDisposed, "Invalid SSH packet padding length."));
					}

					byte[] payload = StringHelper.SubArray(ReceiveBuffer, 5, payloadLength);

					int payloadOffset = 0;

					// IdleTimer acts as the inflater. The 2-byte zlib header is checked once per
					// stream, after which IsDisposed is set. For example, 0x78 0x9C passes: method
					// 8, window 7, no dictionary, and 0x789C = 30876 = 31×996.
					if (IdleTimer != null)
					{
						if (IsDisposed == false)
						{
							String message = null;
							int cmf = payload[payloadOffset++] & (int)0xFF;
							int flags = payload[payloadOffset++] & (int)0xFF;

							if ((cmf & 0x0F) != 8)
								message = "Unsupported compression algorithm, or stream is not in zlib format.";
							else if (cmf > 0x7F)
								message = "Unsupported LZ77 window size.";
							else if ((flags & 0x20) == 0x20)
								message = "Dictionaries are not supported.";
							else if ((((cmf << 8) + flags) % 31) != 0)
								message = "FCHECK value is incorrect.";

							if (message != null)
								throw new SshException(ErrorUnsupported, message);

							IsDisposed = true;
						}

						IdleTimer.SetInput(payload, payloadOffset, payload.Length - payloadOffset);

						int inflatedLength = 0;
						// The output cap mirrors the packet-length limits. SendIvBuffer grows by
						// LargeBufferSize whenever it is full, and inflation repeats until all
						// input is consumed.
						int maxInflatedLength = (IsTracing == false) ? (1024 * 256) : (1024 * 1024 * 10);

						do
						{
							if (inflatedLength > maxInflatedLength)
							{
								throw (new SshException(StateDisposed, "Invalid SSH packet length."));
							}
							if (SendIvBuffer.Length == inflatedLength)
							{
								byte[] newBuffer = new byte[inflatedLength + LargeBufferSize];

								Array.Copy(SendIvBuffer, 0, newBuffer, 0, inflatedLength);
								SendIvBuffer = newBuffer;
							}

							inflatedLength += IdleTimer.Inflate(SendIvBuffer, inflatedLength, SendIvBuffer.Length - inflatedLength);
						}
						while (IdleTimer.AvailableInput() > 0);

						if (inflatedLength > maxInflatedLength)
						{
							throw (new SshException(StateDisposed, "Invalid SSH packet length."));
						}

						payload = StringHelper.SubArray(SendIvBuffer, 0, inflatedLength);
					}

					// processed, reset for new packet
					PacketSequence = StateStart;

					// read packet
					Packet packet = new Packet(payload);

					// parse message code and type
					packet.ParseHeader();

					await SendPacketInternalAsync(packet, false).ConfigureAwait(false);

					// check key exchange backlog
					if (await TryHandlePacketAsync(packet).ConfigureAwait(false) == false)
					{
						// Packets that TryHandlePacketAsync does not take are queued in
						// HostKeyCollection.
						HostKeyCollection.Add(packet);
					}

					CollectionHelper.Clear(PendingItems);

					// if need to defer inflation until after delayed compression enable
					if (HostKeyCollection.Count > 0 && HostName.Equals("zlib@openssh.com") && ReadMessageType(packet) == MessageUserAuthSuccess)
					{
						// append remaining bytes
						if (remaining > 0)
						{
							// With delayed compression, inflation starts only after authentication
							// succeeds. The rest of the chunk is therefore parked unparsed in
							// IncomingQueue and receiving stops, so those bytes are not decoded
							// with the old settings.
							IncomingQueue.Append(buffer, offset, remaining);
						}

						await SetReceivingAsync(false).ConfigureAwait(false);
						return;
					}

					// In state 4 the sizes of received packets accumulate in BytesSent. When
					// MaxSessionBytes is positive and reached, for example 1,000,000,
					// renegotiation begins. IsConnectedFlag is set first so the threshold triggers
					// only once.
					if (State == 4)
					{
						BytesSent += ReceiveSequence;

						if (BytesSent >= MaxSessionBytes && MaxSessionBytes > 0 && IsConnectedFlag == false && IsAuthenticated == false)
						{
							IsConnectedFlag = true;
							State = 4;

							await SendMessageAsync("Key renegotiation threshold exceeded. Beginning key renegotiation.").ConfigureAwait(false);

							await ReceiveKexReplyAsync().ConfigureAwait(false);
						}
					}
				}
			}
			catch (SshException sshException)
			{
				// Every failure, whether SshException or any other, ends in HandleError rather
				// than escaping the method.
				HandleError(sshException);
			}
			catch (Exception exception)
			{
				HandleError(new SshException(exception));	// wrap into SshException
			}
		}
	}
}
