/*
 * Runs one upload as a state machine over TransferState.Phase: open the remote file, send write
 * requests, then consume their replies until the whole buffer is sent. TryNegotiateAsync does one
 * step per call and returns false when a phase is waiting for a reply packet that has not been
 * queued yet. Each request id goes onto the state's ack queue and is paired, oldest first, with
 * the head of its packet queue. StartSessionAsync keeps awaiting FinalizeAsync until the phase
 * reaches ModeMaximum, and removes the task from the session whenever it stops with an error.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class SftpSession : UploadSession
	{
		public async Task<bool> TryNegotiateAsync(TransferState session)
		{
			bool result = true;

			// Phase 0 picks the starting point: without a handle the file must be opened first,
			// and with a handle the writes can start at once.
			if (session.Phase == 0)
			{
				// New transfer.
				if (session.Handle == null)
					session.Phase = 1;
				else
					session.Phase = 3;
			}

			switch (session.Phase)
			{
				// Sends the open request and records its id so that phase 2 can pair it with the
				// reply.
				case 1:
					{
						Packet request = FileHelpers.BuildOpenRequest(session.Host, session.RemotePath, session.Port, session.Offset, status, maxPacketSize, 2, isWriteBufferEnabled, "\\", GetSession().GetCharset());
						int requestId = await this.SendRequestIdAsync(request).ConfigureAwait(false);
						session.AddAck(requestId);
						session.Phase = 2;
						break;
					}
				case 2:
					{
						// No reply is queued yet, so false tells the caller that nothing advanced.
						if (session.PacketCount() == 0)
						{
							result = false;
							break;
						}
						int requestId = session.PeekAck();
						bool opened = true;
						Packet packet = session.PeekPacket();

						SshException caught = null;
						try
						{
							await this.SendWithLabelAsync(packet, 102, 0, requestId, "Open remote file").ConfigureAwait(false);
						}
						catch (SshException xs)
						{
							caught = xs;
						}

						// On failure the target is sent again through SendFileAsync and the phase
						// falls back to 1 to reopen; after more than five consecutive failures the
						// error is rethrown.
						if (caught != null)
						{
							opened = false;
							session.RetryCount++;

							await this.SendFileAsync(session.Host, session.RemotePath).ConfigureAwait(false);

							if (session.RetryCount > 5)
							{
								// Failed even after reconnect.
								throw caught;
							}
						}

						if (opened)
						{
							session.RetryCount = 0;
							// The handle is read from the reply packet, and every write request in
							// phase 3 uses it.
							session.Handle = packet.ReadBlob();
						}

						// The ack and the packet are removed on both paths, so a failed open does
						// not leave a stale pairing for the next attempt.
						session.RemoveAck();
						session.DequeuePacket();

						if (opened)
							session.Phase = 3;
						else
							session.Phase = 1;

						if (opened)
							this.CacheEntry(session.Host + session.RemotePath, false, session.Handle);
						break;
					}
				case 3:
					{
						// At most five write requests stay outstanding before the replies are
						// awaited.
						while (session.AckCount() < 5 && session.Position < session.Size)
						{
							try
							{
								// The chunk is the smaller of bufferSize and the bytes left. For
								// example, Size 10000, Position 8192 and bufferSize 8192 give a
								// chunk of 1808.
								int chunkSize = session.Size - (int)session.Position > bufferSize ? bufferSize : session.Size - (int)session.Position;
								// The one-element array lets CreateWriteRequest hand back an
								// updated LastAckId, which the next line copies into the state.
								int[] lastAckId = new int[] { session.LastAckId };
								Packet request = FileHelpers.CreateWriteRequest(session.Handle, session.Offset, session.Buffer, (int)session.Position, chunkSize, maxPacketSize, inputHeader, newLineBytes, lastAckId);
								session.LastAckId = lastAckId[0];
								int requestId = await this.SendRequestIdAsync(request).ConfigureAwait(false);
								this.RefreshCacheEntry(session.Host + session.RemotePath, false);
								// Offset (in the remote file) and Position (in Buffer) advance
								// together only after the send succeeds.
								session.Offset += chunkSize;
								session.Position += chunkSize;
								session.AddAck(requestId);
							}
							catch (IOException ioError)
							{
								throw new SshException(ioError);
							}
						}

						// Moves to phase 4 even when the loop stopped only at the five-request
						// limit, and an empty file goes straight to the done state.
						session.Phase = session.Size != 0 ? 4 : ModeMaximum;
						break;
					}
				case 4:
					{
						if (session.PacketCount() == 0)
						{
							result = false;
							break;
						}

						int evt = session.PeekAck();

						// If the head ack id is lower than the int at index 1 of the head packet,
						// this reply does not belong to it yet, so the step waits.
						if (evt < session.PeekPacket().GetInt32At(1))
						{
							result = false;
							break;
						}

						Packet taa = session.PeekPacket();

						await this.SendWithLabelAsync(taa, 101, 0, evt, "Write remote file").ConfigureAwait(false);

						session.RemoveAck();
						session.DequeuePacket();

						int errorCode = -1;
						bool[] cancel = new bool[1];

						try
						{
							// totalBytes and lastError hold this transfer's file size and host
							// only while the event fires, and the finally block clears them even
							// if the event throws.
							totalBytes = session.FileSize;
							lastError = session.Host;
							await encodingSettings.FireTransferAsync(session.FileName, 0, session.LocalPath, session.RemotePath, session.Host, session.Position, errorCode, session.Buffer, cancel, GetSessionCancellationToken()).ConfigureAwait(false);
						}
						finally
						{
							totalBytes = 0;
							lastError = "";
						}

						// Once every outstanding write has been answered, the transfer ends if the
						// whole buffer was sent; otherwise phase 3 sends the next batch.
						if (session.AckCount() == 0)
						{
							if (session.Position == session.Size)
							{
								session.Phase = ModeMaximum;
								RemoveTask(session);
							}
							else
							{
								session.Phase = 3;
							}
						}
						break;
					}
			}
			return result;
		}

		public async Task StartSessionAsync(TransferState session)
		{
			session.FileName = "";

			try
			{
				// Message loop - advance status.
				while (session.Phase != ModeMaximum)
				{
					// These checks run before each step, so a cancellation, a closed channel or a
					// lost connection stops the loop with an exception.
					if (GetSessionCancellationToken().IsCancellationRequested) throw new TaskCanceledException("Task canceled.");
					if (this.IsDisposed()) throw new SshException("Channel is closed.");
					if (!GetSession().IsConnected()) throw new SshException("Connection disconnected.");
					await this.FinalizeAsync().ConfigureAwait(false);
				}
			}
			catch (TaskCanceledException)
			{
				// A cancellation removes the task as well.
				RemoveTask(session);
				throw;
			}
			catch (SshException)
			{
				// Both failure paths remove the task before rethrowing, so it does not stay
				// registered.
				RemoveTask(session);
				throw;
			}

			// Here if file transfer is complete.
			if (session.PendingError != null)
			{
				// A PendingError stored on the state is raised only after the loop ends, once the
				// task has been removed.
				RemoveTask(session);
				throw session.PendingError;
			}
		}
	}
}
