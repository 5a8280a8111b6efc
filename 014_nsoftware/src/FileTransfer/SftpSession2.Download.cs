/*
 * Downloads one or more files by driving a request/reply state machine for each transfer. Work
 * comes either from pairs of strings queued in scratchPacket, or, when that queue is empty, from a
 * single transfer built from the session's current file fields. Each pass of the main loop starts
 * new transfers up to retryLimit, sends each active transfer's next request, and then routes
 * queued replies to the transfer with the lowest outstanding request id. In state order, a
 * transfer asks for file properties, opens the file, reads chunks, closes the handle and is
 * finished. Requests are matched to replies through the request ids stored in each transfer's
 * PendingParts.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal partial class SftpSession2
	{
		public async Task DownloadAsync()
		{
			// Holds the active transfers; the finally block closes any left in it and passes the
			// list to DeleteAsync.
			AlgorithmList pendingTasks = new AlgorithmList();
			bool isAborted = false;
			// An empty queue means single-transfer mode, and isAborted makes a transfer error
			// throw instead of being reported through ExecuteCommandAsync.
			if (scratchPacket.Count <= 0)
			{
				isAborted = true;
				var singleTask = new TransferRequest(localDirectory, null);
				// Read data is cut off at this offset (see the payload check further down).
				singleTask.ResumeOffset = bytesTotal;
				singleTask.SetStartByte(bytesDone);
				singleTask.SetFileLength(bytesDone);
				singleTask.SetFilePath(currentFileName);
				singleTask.SetLocalFile(localDirectory);
				singleTask.PendingParts.SetMaxOutstanding(maxOutstanding);
				// With checksums enabled the transfer starts at state 0, which asks for file
				// properties first; otherwise state 3 goes straight to the open request.
				if (isChecksumEnabled) { singleTask.PendingParts.SetState(0); } else { singleTask.PendingParts.SetState(3); }
				try
				{
					if (controlStream != null) singleTask.SetLocalStream(controlStream, ownsLocalStream); else singleTask.BeginDownload(currentFileName, isTracing);
				}
				catch (SshException failure)
				{
					// Close errors are swallowed so the caller receives the original failure.
					try { await singleTask.CloseAsync().ConfigureAwait(false); }
					catch (SshException) { }
					throw failure;
				}
				pendingTasks.Add(singleTask);
				await RenameAsync(1, singleTask.GetFilePath(), singleTask.GetLocalFile()).ConfigureAwait(false);
				// Reset before the loop, so the open request built later passes zero for this
				// value.
				bytesDone = 0;
			}
			if (!IsConnected()) {throw new SshException(32000, "Connection closed unexpectedly.");}
			try
			{
				while (scratchPacket.Count > 0 || pendingTasks.Count > 0)
				{
					if (scratchPacket.Count > 0)
					{
						// When paused with nothing in flight, the loop ends and leaves the
						// remaining pairs queued.
						if (isPaused && pendingTasks.Count == 0)
							break;
						while (!isPaused && scratchPacket.Count >= 2 && pendingTasks.Count < retryLimit)
						{
							if (!IsConnected()) throw new SshException(32000, "Connection closed unexpectedly.");
							string localPath = (string)(scratchPacket[0]);
							string remotePath = (string)(scratchPacket[1]);
							// Removing index 0 twice drops both strings of the pair.
							scratchPacket.RemoveAt(0);
							scratchPacket.RemoveAt(0);
							try
							{
								var activeTask = new TransferRequest(localPath, null);
								activeTask.SetFilePath(remotePath);
								activeTask.SetLocalFile(localPath);
								activeTask.PendingParts.SetMaxOutstanding(maxOutstanding);
								if (isChecksumEnabled) { activeTask.PendingParts.SetState(0); } else { activeTask.PendingParts.SetState(3); }
								activeTask.BeginDownload(remotePath, isTracing);
								await RenameAsync(1, activeTask.GetFilePath(), activeTask.GetLocalFile()).ConfigureAwait(false);
								if(activeTask != null)pendingTasks.Add(activeTask);
							}
							catch (SshException thrown)
							{
								// A transfer that fails to start is reported, and the loop moves
								// on to the next pair.
								await ExecuteCommandAsync(thrown.GetCode(), thrown.GetMessageText(), remotePath, localPath).ConfigureAwait(false);
							}
						}
					}
					for (int index = 0; index < pendingTasks.Count; index++)
					{
						if (!IsConnected()) throw new SshException(32000, "Connection closed unexpectedly.");
						var activeTask = (TransferRequest)(pendingTasks[index]);
						// State 1 marks the transfer for removal in the sweep below.
						if (activeTask.IsDone()) { activeTask.PendingParts.SetState(1); continue; }
						// When paused or failed, and once no replies are outstanding, a transfer
						// in state 4 or 5 that holds a handle moves to state 6 so it gets closed,
						// while one at state 3 or below is aborted directly.
						if (isPaused || activeTask.PendingParts.Error != null)
						{
							if (!activeTask.PendingParts.IsBusy())
							{
								if (3 < activeTask.PendingParts.GetState() && activeTask.PendingParts.GetState() < 6)
								{
									if (activeTask.GetBuffer() != null)
										activeTask.PendingParts.SetState(6);
								}
								else if (activeTask.PendingParts.GetState() <= 3)
									activeTask.PendingParts.SetState(Aborted);
							}
						}
						if (activeTask.PendingParts.GetState() == 0 && activeTask.PendingParts.IsBusy() == false)
						{
							if (activeTask.GetLocalFile().Length == 0) throw new SshException(1107, "You must set RemoteFile before attempting a download or upload.");
							string path = activeTask.GetLocalFile();
							// Paths that do not already start with the root are joined with the
							// directory separator.
							if (!path.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.PathRoot), StringComparison.Ordinal))
								path = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, activeTask.GetLocalFile());
							var statRequest = FileHelpers.CreateRequest(17); statRequest.WriteString(path, GetPathEncoding());
							if (RequestCounter >= 4) statRequest.WriteInt(65535);
							await WriteEntryAsync(statRequest).ConfigureAwait(false);
							// requestId now holds the id of the request just written, and replies
							// are later matched against it.
							activeTask.PendingParts.AddRequest(requestId);
							activeTask.PendingParts.SetState(2);
						}
						else if (activeTask.PendingParts.GetState() == 3 && activeTask.PendingParts.IsBusy() == false)
						{
							var openRequest = FileHelpers.CreateOpenRequest(directorySeparator, activeTask.GetLocalFile(), connectionState, bytesDone, RequestCounter, transferMode, isTracing, isWriteEnabled, LicenseChecker.PathRoot, GetPathEncoding());
							await WriteEntryAsync(openRequest).ConfigureAwait(false);
							activeTask.PendingParts.AddRequest(requestId);
							activeTask.PendingParts.SetState(4);
						}
						else if (activeTask.PendingParts.GetState() == 5 && activeTask.PendingParts.IsBusy() == false)
						{
							// remaining is bytes requested but not yet received; lastOffset is
							// where the next read starts, and GetOffset holds the file size taken
							// from the attributes.
							long remaining = activeTask.GetFileLength() - activeTask.GetStartByte();
							long lastOffset = activeTask.GetFileLength();
							// Within the file size, reads are pipelined while in-flight bytes stay
							// under the limit; when the size is unknown or already passed, a new
							// read goes out only once nothing is pending. Example: limit 65536,
							// packet 32768: the reads go out at 0 and then 32768, and the next
							// read waits until in-flight bytes drop below 65536.
							if ((activeTask.GetOffset() == 0 || lastOffset > activeTask.GetOffset()) && activeTask.PendingParts.GetPendingCount() == 0 || (lastOffset <= activeTask.GetOffset() && remaining < currentTransfer.GetLimit()))
							{
								var readRequest = FileHelpers.CreateRequest(5);
								readRequest.WriteBytes(activeTask.GetBuffer());
								readRequest.WriteLong(lastOffset);
								// Example: limit 65536, 40000 bytes in flight, packet 32768: 65536
								// < 72768, so only 25536 bytes are requested.
								if (currentTransfer.GetLimit() < (remaining + maxPacketSize) && remaining < currentTransfer.GetLimit())
								{
									readRequest.WriteLength(currentTransfer.GetLimit() - remaining);
									activeTask.SetFileLength(lastOffset + currentTransfer.GetLimit() - remaining);
								}
								else
								{
									readRequest.WriteInt(maxPacketSize);
									activeTask.SetFileLength(lastOffset + maxPacketSize);
								}
								await WriteEntryAsync(readRequest).ConfigureAwait(false);
								activeTask.PendingParts.AddRequest(requestId);
							}
						}
						else if (activeTask.PendingParts.GetState() == 6 && activeTask.PendingParts.IsBusy() == false)
						{
							var closeRequest = FileHelpers.CreateRequest(4);
							closeRequest.WriteBytes(activeTask.GetBuffer());
							await WriteEntryAsync(closeRequest).ConfigureAwait(false);
							activeTask.PendingParts.AddRequest(requestId);
							activeTask.PendingParts.SetState(7);
						}
						int replyCode = 0;
						// Waits for one packet only when none are already queued.
						if (outgoingPacket.Count == 0)
							await ProcessPacketAsync(1).ConfigureAwait(false);
						try
						{
							while (outgoingPacket.Count > 0)
							{
								// Picks the transfer whose first outstanding id is the lowest at
								// or below requestId, and rebinds activeTask to it, so replies for
								// other transfers are handled in this pass too.
								replyCode = requestId;
								for (int candidateIndex = 0; candidateIndex < pendingTasks.Count; candidateIndex++)
								{
									var candidate = (TransferRequest)(pendingTasks[candidateIndex]);
									if (candidate.PendingParts.GetPendingCount() > 0 && (candidate.PendingParts.GetFirstRequestId() <= replyCode))
									{
										activeTask = candidate;
										replyCode = candidate.PendingParts.GetFirstRequestId();
									}
								}
								// The id is read at position 1 of the first queued packet. A
								// higher id belongs to a later request, so that packet is left for
								// a later pass.
								if (((Packet)(outgoingPacket[0])).ReadIntAt(1) > replyCode)
									break;
								if (activeTask.PendingParts.GetState() == 2)
								{
									var attributes = await ReadChunkAsync(105, 0, replyCode, "Get file properties").ConfigureAwait(false);
									activeTask.PendingParts.Attributes = new FileInfoRecord(attributes, RequestCounter);
									activeTask.PendingParts.RemoveRequest(replyCode);
									activeTask.PendingParts.SetState(3);
								}
								else if (activeTask.PendingParts.GetState() == 4)
								{
									var handle = await ReadChunkAsync(102, 0, replyCode, "Open remote file").ConfigureAwait(false);
									activeTask.SetBuffer(handle.ReadBytes());
									if (activeTask.PendingParts.Attributes != null)
									{
										// The file size drives progress and read stopping; the
										// other three values are later passed to CopyRangeAsync.
										activeTask.SetOffset(activeTask.PendingParts.Attributes.FileSize);
										activeTask.SetTotalLength(activeTask.PendingParts.Attributes.ChangeTime);
										activeTask.SetChunkSize(activeTask.PendingParts.Attributes.ModifiedTime);
										activeTask.SetMaxChunk(activeTask.PendingParts.Attributes.AccessTime);
									}
									activeTask.PendingParts.RemoveRequest(replyCode);
									activeTask.PendingParts.SetState(5);
								}
								else if (activeTask.PendingParts.GetState() == 5)
								{
									Packet reply = null;
									try
									{
										reply = await ReadChunkAsync(103, 1, replyCode, "Read remote file").ConfigureAwait(false);
									}
									catch (SshException readError)
									{
										// When pendingRequests is 23 and reading has gone past the
										// size, the error is turned into a type 101 reply, which
										// ends the reading.
										if (pendingRequests == 23 && activeTask.GetFileLength() > activeTask.GetOffset())
										{
											reply = new Packet();
											reply.SetType(101);
										}
										else throw readError;
									}
									activeTask.PendingParts.RemoveRequest(replyCode);
									if (SshSessionBase.ReadMessageType(reply) == 103)
									{
										bool truncated = false;
										byte[] payload = reply.ReadBytes();
										// Example: resume offset 1000, 900 bytes already received,
										// payload of 200 bytes: only 100 bytes are kept and the
										// transfer is marked truncated.
										if (activeTask.ResumeOffset > 0 && payload.Length + activeTask.GetBytesReceived() > activeTask.ResumeOffset)
										{
											payload = StringHelper.SubArray(payload, 0, (int)(activeTask.ResumeOffset - activeTask.GetBytesReceived()));
											truncated = true;
										}
										activeTask.SetStartByte(activeTask.GetStartByte() + payload.Length);
										if (activeTask.GetStartByte() == activeTask.GetOffset())
											activeTask.SetFileLength(activeTask.GetOffset());

										activeTask.AddBytesReceived(payload.Length);
										LocalFileStream localStream = activeTask.GetLocalStream();
										if (localStream != null)
										{
											// In transfer mode 1 with differing encoded paths,
											// line endings are converted, and the one-element
											// array carries the sequence value across chunks.
											if (transferMode == 1 && FileHelpers.IsDifferentBytes(localEncodedPath, remoteEncodedPath))
											{
												var offsets = new int[] { activeTask.GetSequence() };
												await FileHelpers.CopyWithLineEndingsAsync(localStream, payload, remoteEncodedPath, localEncodedPath, offsets).ConfigureAwait(false);
												activeTask.SetSequence(offsets[0]);
											}
											else
												localStream.Write(payload);
										}
										// Example: 500 of 2000 bytes gives 25; -1 means the size
										// is unknown.
										int percent = activeTask.GetOffset() != 0 ? (int)(((double)activeTask.GetStartByte() / (double)(activeTask.GetOffset())) * 100.0) : -1;
										// Passed as an array so WriteBlockAsync can set it; if it
										// is set after the call, the transfer moves to closing.
										var truncatedFlag = new bool[] { truncated };
										await WriteBlockAsync(1, activeTask.GetFilePath(), activeTask.GetLocalFile(), activeTask.GetStartByte(), percent, payload, truncatedFlag).ConfigureAwait(false);
										if (truncatedFlag[0]) activeTask.PendingParts.SetState(6);
									}
									else if (SshSessionBase.ReadMessageType(reply) == 101 && (pendingRequests == 1 || (pendingRequests == 23 && activeTask.GetFileLength() > activeTask.GetOffset())))
									{
										activeTask.PendingParts.SetState(6);
									}
								}
								else if (activeTask.PendingParts.GetState() == 7) //close the remote file.
								{
									Packet reply = null;
									try
									{
										reply = await ReadChunkAsync(103, 1, replyCode, "Close file handle(" + StringHelper.ToHex(activeTask.GetBuffer()) + ")").
											ConfigureAwait(false);
									}
									catch (SshException closeError)
									{
										// A close failure is reported but treated as a type 101
										// reply, so the transfer can still finish.
										await OnErrorWithTokenAsync(closeError.GetCode(), SshException.GetErrorMessage(closeError), GetCancellationToken()).ConfigureAwait(false);
										reply = new Packet();
										reply.SetType(101);
									}
									activeTask.PendingParts.RemoveRequest(replyCode);
									// The transfer ends only when no other replies are still
									// outstanding.
									if (SshSessionBase.ReadMessageType(reply) == 101 && activeTask.PendingParts.GetPendingCount() == 0)
										activeTask.PendingParts.SetState(Aborted);
								}
								else if (activeTask.PendingParts.GetState() == 6)
								{
									// Read replies that arrive after closing has begun are
									// consumed and discarded.
									await ReadChunkAsync(103, 1, replyCode, "Read remote file").ConfigureAwait(false);
									activeTask.PendingParts.RemoveRequest(replyCode);
								}
								else if (activeTask.PendingParts.GetState() == Aborted)
									break;
							}
						}
						catch (SshException error)
						{
							// Errors are stored on the transfer instead of propagating, so other
							// transfers keep running.
							activeTask.PendingParts.Error = error;
							activeTask.PendingParts.RemoveRequest(replyCode);
						}
						catch (System.IO.IOException ioError)
						{
							activeTask.PendingParts.Error = new SshException(304, "Cannot write LocalFile: " + SshException.GetErrorMessage(ioError));
							activeTask.PendingParts.RemoveRequest(replyCode);
						}
						// A failed transfer waits until its outstanding replies are drained before
						// it is closed.
						if (activeTask.PendingParts.Error != null && activeTask.PendingParts.GetPendingCount() > 0)
							continue;
						bool closed = false;
						if (activeTask.PendingParts.GetState() == Aborted || activeTask.PendingParts.Error != null)
						{
							await activeTask.CloseAsync().ConfigureAwait(false);
							// Error code 1103 deletes the path set through SetFilePath.
							if (activeTask.PendingParts.Error != null && activeTask.PendingParts.Error.GetCode() == 1103)
								new FilePath(activeTask.GetFilePath()).Delete();
							closed = true;
						}
						if (activeTask.PendingParts.Error != null)
						{
							// Single-transfer mode rethrows; queued mode reports the error and
							// continues with the other transfers.
							if (isAborted)
								throw activeTask.PendingParts.Error;
							await ExecuteCommandAsync(activeTask.PendingParts.Error.GetCode(), activeTask.PendingParts.Error.GetMessageText(), activeTask.GetFilePath(), activeTask.GetLocalFile()).ConfigureAwait(false);
						}
						else if (closed)
						{
							// After a clean close, ChangeModeAsync runs, and CopyRangeAsync runs
							// too when isReadingAhead is set.
							await ChangeModeAsync(1, activeTask.GetFilePath(), activeTask.GetLocalFile()).ConfigureAwait(false);
							if (isReadingAhead)
								await CopyRangeAsync(activeTask.GetFilePath(), activeTask.GetTotalLength(), activeTask.GetChunkSize(), activeTask.GetMaxChunk()).ConfigureAwait(false);
						}
					}
					// Removes transfers that are done, aborted or in state 1; the index advances
					// only past transfers that are kept.
					for (int index = 0; index < pendingTasks.Count; )
					{
						var activeTask = (TransferRequest)(pendingTasks[index]);
						if (!activeTask.IsDone() && activeTask.PendingParts.GetState() != Aborted && activeTask.PendingParts.GetState() != 1)
						{
							index++;
							continue;
						}
						if (!activeTask.IsDone())
						{
							await activeTask.CloseAsync().ConfigureAwait(false);
							await ChangeModeAsync(1, activeTask.GetFilePath(), activeTask.GetLocalFile()).ConfigureAwait(false);
							if (isReadingAhead)
								await CopyRangeAsync(activeTask.GetFilePath(), activeTask.GetTotalLength(), activeTask.GetChunkSize(), activeTask.GetMaxChunk()).ConfigureAwait(false);
						}
						pendingTasks.RemoveAt(index);
					}
				}
			}
			finally
			{
				// Runs on normal exit and on exceptions; close errors are ignored so that
				// ShutdownAsync and DeleteAsync still run.
				for (int index = 0; index < pendingTasks.Count; index++)
				{
					var transfer = (TransferRequest)(pendingTasks[index]);
					if (!transfer.IsDone())
					{
						try { await transfer.CloseAsync().ConfigureAwait(false); }
						catch (System.Exception) { }
					}
				}
				await ShutdownAsync().ConfigureAwait(false);
				await DeleteAsync(pendingTasks).ConfigureAwait(false);
			}
		}
	}
}
