using System;
using System.IO;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The SFTP client's steps whose bodies are not in the tree, written after the sync twin
	/// (SftpClient): sending a packet, the one-request-at-a-time download and upload (used when
	/// AsyncTransfer is off), and setting the local file times after a download.
	/// </summary>
	internal partial class SftpSession2
	{
		/// <summary>Whether this session has been closed (its connection may still be open).</summary>
		private bool isClosed;
		/// <summary>Whether the component's download and upload streams are closed when a transfer ends.</summary>
		private bool ownsLocalStream { get { return closeStreams; } }
		private bool closeDataStream { get { return closeStreams; } }
		/// <summary>The object the client's wait for its turn is made on.</summary>
		private object channel { get { return stateLock; } }

		private void SetFirstOption(bool value) { SetBlocking(value); }
		private void SetSecondOption(bool value) { SetSingleChannel(value); }
		private void SetMaxQueueSize(int value) { SetReceiveBufferSize(value); }
		/// <summary>BeginOperation.</summary>
		private void PrepareTransfer() { BeginOperation(); }
		/// <summary>DoEvents: the client waits for a packet by pumping the session's events.</summary>
		private Task WaitForPacketAsync() { return WaitForDataAsync(); }
		/// <summary>FinishTransfers.</summary>
		private Task DeleteAsync(AlgorithmList transfers) { return CloseTransfersAsync(transfers); }
		/// <summary>BuildSetTimesPacket.</summary>
		private Task<Packet> WrapStreamAsync(TransferRequest transfer) { return SetRemoteFileTimesAsync(transfer); }
		/// <summary>OpenRemoteFile: the handle of a remote file opened for reading or appending.</summary>
		private Task<byte[]> DownloadAsync(string directoryPath, string fileName, bool append) { return OpenFileAsync(directoryPath, fileName, append); }

		/// <summary>The component's DoEvents: pumps the session's events; true while still connected.</summary>
		private async Task<bool> IsAvailableAsync()
		{
			await base.DoEventsAsync().ConfigureAwait(false);
			return IsConnected();
		}

		/// <summary>The component's Connect: connects and logs on to SSHHost:SSHPort.</summary>
		public new Task ConnectAsync() { return ConnectPortAsync(GetRemoteHost(), GetRemotePort()); }
		// The component's settings (the sync ClientEngine's names).
		public void SetSSHHost(string host) { SetRemoteHost(host); }
		public string GetSSHHost() { return GetRemoteHost(); }
		public void SetSSHPort(int port) { SetRemotePort(port); }
		public int GetSSHPort() { return GetRemotePort(); }
		public void SetSSHUser(string user) { SetUsername(user); }
		public string GetSSHUser() { return GetUsername(); }
		public void SetSSHPassword(string password) { SetPassword(password); }
		public string GetSSHPassword() { return GetPassword(); }
		public void SetSSHAuthMode(int mode) { SetAuthMode(mode); }
		public int GetSSHAuthMode() { return GetAuthMode(); }
		public void SetSSHCompressionAlgorithms(string value) { SetKexList(value); }
		public string GetSSHCompressionAlgorithms() { return GetAlgorithmsKex(); }
		public void SetSSHEncryptionAlgorithms(string value) { SetCipherList(value); }
		public string GetSSHEncryptionAlgorithms() { return GetAlgorithmsCipher(); }
		/// <summary>The host key to accept (instead of asking through SSHServerAuthentication).</summary>
		public void SetSSHAcceptServerHostKey(CertificateHandle key) { SetTrustedHostKey(key); }
		public CertificateHandle GetSSHAcceptServerHostKey() { return GetTrustedHostKey(); }
		/// <summary>The client key for public-key authentication.</summary>
		public void SetSSHCert(CertificateHandle certificate) { SetHostCertificate(certificate); }
		public CertificateHandle GetSSHCert() { return GetHostCertificate(); }

		/// <summary>The component's SSHLogon.</summary>
		public Task SSHLogonAsync(string host, int port) { return ConnectPortAsync(host, port); }

		/// <summary>
		/// SendPacket: only one packet is written at a time, and never while a key exchange runs.
		/// The length is set, and every message but INIT gets a new request id (requestId then holds
		/// the id of the last request sent); the packet is logged even when the write fails.
		/// </summary>
		private async Task WriteEntryAsync(Packet packet)
		{
			while (isAborted)
			{
				await WaitForDataAsync().ConfigureAwait(false);
			}
			while (!IsKeyExchangeComplete())
			{
				await WaitForDataAsync().ConfigureAwait(false);
			}
			isAborted = true;
			try
			{
				packet.SetInt32At(0, packet.GetLength() - 4);
				if (packet.GetByte(4) != 1)
				{
					packet.SetInt32At(5, ++requestId);
				}
				await currentTransfer.WriteAsync(packet.GetBuffer(), 0, packet.GetLength()).ConfigureAwait(false);
			}
			finally
			{
				await ProcessPacketAsync(packet, true).ConfigureAwait(false);
				isAborted = false;
				SignalStateChanged();
			}
		}

		/// <summary>
		/// SetLocalFileTimes: the times of a downloaded local file (0 leaves a time as it is); a
		/// failure is reported as error 1100 and the next time is still tried.
		/// </summary>
		private Task CopyRangeAsync(string path, long modifiedTime, long accessedTime, long creationTime)
		{
			return FileHelpers.SetLocalFileTimesAsync(path, modifiedTime, accessedTime, creationTime, (code, message) => OnErrorWithTokenAsync(code, message, GetCancellationToken()));
		}

		/// <summary>
		/// DownloadSync: one READ at a time per file, the files of the queue taken in turn. A single
		/// download (empty queue) throws its error; queued files report theirs and go on.
		/// </summary>
		private async Task DownloadSequentialAsync()
		{
			AlgorithmList tasks = new AlgorithmList();
			bool throwErrors = false;
			bool primaryOnly = false;

			if (scratchPacket.Count > 0)
			{
				await ProcessUploadQueueAsync(tasks).ConfigureAwait(false);
			}
			else
			{
				primaryOnly = true;
				throwErrors = true;
				TransferRequest primary = await CreateEntryAsync(localDirectory, bytesDone).ConfigureAwait(false);
				primary.ResumeOffset = bytesTotal;
				try
				{
					if (controlStream != null)
					{
						primary.SetLocalStream(controlStream, ownsLocalStream);
					}
					else
					{
						primary.BeginDownload(currentFileName, isTracing);
					}
				}
				catch (SshException ex)
				{
					try
					{
						await primary.CloseAsync().ConfigureAwait(false);
						await AppendAsync(primary.GetBuffer()).ConfigureAwait(false);
					}
					catch (SshException)
					{
					}
					throw ex;
				}
				tasks.Add(primary);
				await RenameAsync(1, primary.GetFilePath(), primary.GetLocalFile()).ConfigureAwait(false);
				bytesDone = 0;
			}

			if (!IsConnected())
			{
				throw new SshException(32000, "Connection closed unexpectedly.");
			}

			try
			{
				while (true)
				{
					bool anyFinished = false;
					for (int t = 0; t < tasks.Count; t++)
					{
						if (!IsConnected())
						{
							throw new SshException(32000, "Connection closed unexpectedly.");
						}
						await ShutdownAsync().ConfigureAwait(false);
						SignalStateChanged();

						TransferRequest task = (TransferRequest)tasks[t];
						if (task.IsDone())
						{
							anyFinished = true;
							continue;
						}
						SshException error = null;
						bool finished = false;
						try
						{
							Packet read = FileHelpers.CreateRequest(5);
							read.WriteBytes(task.GetBuffer());
							read.WriteLong(task.GetStartByte());
							// A READ never asks for more than the channel limit or the packet
							// size, whichever is smaller.
							if (currentTransfer.GetLimit() < maxPacketSize)
							{
								read.WriteInt32((int)currentTransfer.GetLimit());
							}
							else
							{
								read.WriteInt32(maxPacketSize);
							}
							Packet reply = await ReadBlockAsync(read, 103, 1, "Read remote file").ConfigureAwait(false);
							if (SshSessionBase.ReadMessageType(reply) == 103)
							{
								bool limitReached = false;
								byte[] chunk = reply.ReadBytes();
								if (task.ResumeOffset > 0 && chunk.Length + task.GetBytesReceived() > task.ResumeOffset)
								{
									// Truncated to the transfer limit.
									chunk = StringHelper.SubArray(chunk, 0, (int)(task.ResumeOffset - task.GetBytesReceived()));
									limitReached = true;
								}
								task.SetStartByte(task.GetStartByte() + chunk.Length);
								task.AddBytesReceived(chunk.Length);
								LocalFileStream output = task.GetLocalStream();
								if (output != null)
								{
									if (transferMode == 1 && FileHelpers.IsDifferentBytes(localEncodedPath, remoteEncodedPath))
									{
										int[] state = new int[] { task.GetSequence() };
										await FileHelpers.CopyWithLineEndingsAsync(output, chunk, remoteEncodedPath, localEncodedPath, state).ConfigureAwait(false);
										task.SetSequence(state[0]);
									}
									else
									{
										output.Write(chunk);
									}
								}
								int percent = task.GetOffset() != 0 ? (int)((double)task.GetStartByte() / task.GetOffset() * 100) : -1;
								bool[] cancel = new bool[] { limitReached };
								await WriteBlockAsync(1, task.GetFilePath(), task.GetLocalFile(), task.GetStartByte(), percent, chunk, cancel).ConfigureAwait(false);
								finished = cancel[0];
							}
							else if (SshSessionBase.ReadMessageType(reply) == 101)
							{
								// Only EOF (status 1) ends the file; other accepted statuses loop again.
								finished = pendingRequests == 1;
							}
						}
						catch (SshException ex)
						{
							error = ex;
						}
						catch (IOException ex)
						{
							error = new SshException(304, "Cannot write LocalFile: " + SshException.GetErrorMessage(ex));
						}

						if (finished || error != null)
						{
							anyFinished = true;
							await task.CloseAsync().ConfigureAwait(false);
							// Error code 201 skips closing the remote handle; the task then stays
							// in the list until the closed-task sweep below.
							if (error == null || error.GetCode() != 201)
							{
								try
								{
									await AppendAsync(task.GetBuffer()).ConfigureAwait(false);
									tasks.RemoveAt(t);
								}
								catch (SshException ex)
								{
									if (error == null)
									{
										error = ex;
									}
									else
									{
										await ExecuteCommandAsync(ex.GetCode(), "Failed to close remote file: " + ex.GetMessageText(), task.GetFilePath(), task.GetLocalFile()).ConfigureAwait(false);
									}
								}
							}
						}

						if (error != null)
						{
							if (throwErrors)
							{
								throw error;
							}
							await ExecuteCommandAsync(error.GetCode(), error.GetMessageText(), task.GetFilePath(), task.GetLocalFile()).ConfigureAwait(false);
						}
						else if (finished)
						{
							await ChangeModeAsync(1, task.GetFilePath(), task.GetLocalFile()).ConfigureAwait(false);
							if (isReadingAhead)
							{
								await CopyRangeAsync(task.GetFilePath(), task.GetTotalLength(), task.GetChunkSize(), task.GetMaxChunk()).ConfigureAwait(false);
							}
						}
					}

					// Completed entries are removed from the list.
					int r = 0;
					while (anyFinished && r < tasks.Count)
					{
						if (((TransferRequest)tasks[r]).IsDone())
						{
							tasks.RemoveAt(r);
						}
						else
						{
							r++;
						}
					}

					if (!primaryOnly)
					{
						await ReadAsync(0).ConfigureAwait(false);
						await ProcessUploadQueueAsync(tasks).ConfigureAwait(false);
					}
					if (tasks.Count <= 0)
					{
						break;
					}
					// Once more than one file is in the list, later errors go to events instead of
					// being thrown.
					throwErrors = throwErrors && !(tasks.Count > 1);
				}
			}
			finally
			{
				await DeleteAsync(tasks).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// UploadSync: one WRITE after the other per file, the files of the queue taken in turn. A
		/// single upload (empty queue) sends its writes without waiting for each reply (at most 200
		/// unconfirmed) and throws its error; queued files report theirs and go on.
		/// </summary>
		private async Task UploadSequentialAsync()
		{
			AlgorithmList tasks = new AlgorithmList();
			bool throwErrors = false;
			AlgorithmList pendingWrites = null;

			PrepareTransfer();
			if (scratchPacket.Count > 0)
			{
				await ProcessUploadQueueAsync(tasks).ConfigureAwait(false);
			}
			else
			{
				pendingWrites = new AlgorithmList();
				throwErrors = true;
				long[] size = new long[1];
				LocalFileStream stream = null;
				if (dataStream == null)
				{
					stream = TransferRequest.OpenForUpload(currentFileName, size, bytesDone);
				}

				TransferRequest primary = null;
				// If the remote open fails, the local stream is closed here: the request that
				// would own it does not exist yet.
				try
				{
					primary = await CreateEntryAsync(localDirectory, bytesDone).ConfigureAwait(false);
				}
				catch (SshException ex)
				{
					if (stream != null)
					{
						try
						{
							stream.Close();
						}
						catch (IOException)
						{
						}
					}
					if (dataStream != null && closeDataStream)
					{
						try
						{
							dataStream.Close();
						}
						catch (IOException)
						{
						}
					}
					throw ex;
				}

				try
				{
					if (dataStream != null)
					{
						try
						{
							if (bytesDone > 0)
							{
								dataStream.Skip(bytesDone);
							}
						}
						catch (IOException)
						{
							await OnErrorWithTokenAsync(305, "Failed to skip '" + bytesDone + "' bytes for upload stream.", GetCancellationToken()).ConfigureAwait(false);
						}
						primary.SetTransferTarget("", dataStream, closeDataStream);
						try
						{
							primary.SetOffset(dataStream.GetLength() + (connectionState == 4 ? bytesDone : 0));
						}
						catch (IOException)
						{
						}
					}
					else
					{
						primary.SetTransferTarget(currentFileName, stream, true);
						primary.SetOffset(size[0] - (connectionState == 4 ? 0 : bytesDone));
					}
					if (connectionState == 4)
					{
						primary.AddBytesSent(bytesDone);
					}
				}
				catch (SshException ex)
				{
					try
					{
						await primary.CloseAsync().ConfigureAwait(false);
						await AppendAsync(primary.GetBuffer()).ConfigureAwait(false);
					}
					catch (SshException)
					{
					}
					throw ex;
				}
				tasks.Add(primary);
				await RenameAsync(0, primary.GetFilePath(), primary.GetLocalFile()).ConfigureAwait(false);
				bytesDone = 0;
			}

			if (!IsConnected())
			{
				throw new SshException(32000, "Connection closed unexpectedly.");
			}

			try
			{
				byte[] buffer = new byte[maxPacketSize];
				while (true)
				{
					bool anyFinished = false;
					for (int t = 0; t < tasks.Count; t++)
					{
						if (!IsConnected())
						{
							throw new SshException(32000, "Connection closed unexpectedly.");
						}
						await ShutdownAsync().ConfigureAwait(false);
						SignalStateChanged();

						TransferRequest task = (TransferRequest)tasks[t];
						if (task.IsDone())
						{
							anyFinished = true;
							continue;
						}
						if (isCompressed && task.GetHandler() == null)
						{
							task.SetHandler(new ChunkInfo().Init(connectionCount));
						}
						SshException error = null;
						bool finished = false;
						byte[] chunk = null;
						try
						{
							int read = await task.GetUploadStream().ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
							if (read <= 0)
							{
								if (isCompressed && task.GetHandler().GetRemainingDelayAsInt(ChunkInfo.EmptyBuffer()) > 0)
								{
									// Waits for more data.
									continue;
								}
								finished = true;
							}
							if (!finished)
							{
								Packet write = FileHelpers.CreateRequest(6);
								write.WriteHandle(task.GetBuffer());
								write.WriteLong(task.GetStartByte());
								if (transferMode == 1 && FileHelpers.IsDifferentBytes(localEncodedPath, remoteEncodedPath))
								{
									int originalLength = read;
									int[] state = new int[] { task.GetSequence() };
									chunk = FileHelpers.ConvertLineEndings(buffer, localEncodedPath, remoteEncodedPath, read, state);
									task.SetSequence(state[0]);
									read = chunk.Length;
									write.WriteData(chunk, 0, read);
									if (!isCompressed)
									{
										// The total follows the converted line endings.
										task.SetOffset(task.GetOffset() + (read - originalLength));
									}
								}
								else
								{
									write.WriteData(buffer, 0, read);
									chunk = new byte[read];
									Array.Copy(buffer, 0, chunk, 0, read);
								}

								pendingRequests = 0;
								if (pendingWrites != null)
								{
									await WriteEntryAsync(write).ConfigureAwait(false);
									pendingWrites.Add(requestId);
									// The number of unconfirmed writes is limited.
									if (pendingWrites.Count > 200)
									{
										await ReadAsync(0).ConfigureAwait(false);
									}
									// The replies that have arrived are collected.
									while (outgoingPacket.Count > 0)
									{
										try
										{
											await ReadChunkAsync(101, 0, (int)pendingWrites[0], "Write remote file").ConfigureAwait(false);
										}
										catch (SshException ex)
										{
											if (error == null)
											{
												error = ex;
											}
										}
										finally
										{
											pendingWrites.RemoveAt(0);
										}
									}
								}
								else
								{
									await ReadBlockAsync(write, 101, 0, "Write remote file").ConfigureAwait(false);
								}

								task.SetStartByte(task.GetStartByte() + read);
								task.AddBytesSent(read);
								int percent = (task.GetOffset() != 0 && !isCompressed) ? (int)((double)task.GetBytesSent() / task.GetOffset() * 100) : -1;
								bool[] cancel = new bool[1];
								await WriteBlockAsync(0, task.GetFilePath(), task.GetLocalFile(), task.GetBytesSent(), percent, chunk, cancel).ConfigureAwait(false);
								finished = cancel[0];
								if (isCompressed)
								{
									task.SetHandler(new ChunkInfo().Init(connectionCount));
								}
							}
						}
						catch (SshException ex)
						{
							error = ex;
						}
						catch (IOException ex)
						{
							error = new SshException(305, "Cannot read LocalFile: " + SshException.Describe(ex));
						}

						Packet setTimes = null;
						if (finished || error != null)
						{
							anyFinished = true;
							// The file times are set after the last write when asked.
							if (error == null && finished && isReadingAhead)
							{
								setTimes = await WrapStreamAsync(task).ConfigureAwait(false);
							}
							await task.CloseAsync().ConfigureAwait(false);
							try
							{
								// The remaining write replies are received.
								while (pendingWrites != null && pendingWrites.Count > 0)
								{
									try
									{
										await ReadChunkAsync(101, 0, (int)pendingWrites[0], "Write remote file").ConfigureAwait(false);
									}
									catch (SshException ex)
									{
										if (error == null)
										{
											error = ex;
										}
									}
									finally
									{
										pendingWrites.RemoveAt(0);
									}
								}
								pendingWrites = null;
								await AppendAsync(task.GetBuffer()).ConfigureAwait(false);
								tasks.RemoveAt(t);
							}
							catch (SshException ex)
							{
								error = ex;
							}
						}

						if (error != null)
						{
							if (throwErrors)
							{
								throw error;
							}
							await ExecuteCommandAsync(error.GetCode(), error.GetMessageText(), task.GetFilePath(), task.GetLocalFile()).ConfigureAwait(false);
						}
						else if (finished)
						{
							if (setTimes != null)
							{
								try
								{
									await ReadBlockAsync(setTimes, 101, 0, "Set file properties").ConfigureAwait(false);
								}
								catch (Exception ex)
								{
									await OnErrorWithTokenAsync(1100, "Failed to set remote file times. (" + SshException.Describe(ex) + ")", GetCancellationToken()).ConfigureAwait(false);
								}
							}
							await ChangeModeAsync(0, task.GetFilePath(), task.GetLocalFile()).ConfigureAwait(false);
						}
					}

					// Completed entries are removed from the list.
					int r = 0;
					while (anyFinished && r < tasks.Count)
					{
						if (((TransferRequest)tasks[r]).IsDone())
						{
							tasks.RemoveAt(r);
						}
						else
						{
							r++;
						}
					}

					// Queued transfers start only in batch mode: a single file keeps pendingWrites
					// until its request ends.
					if (pendingWrites == null)
					{
						await ReadAsync(0).ConfigureAwait(false);
						await ProcessUploadQueueAsync(tasks).ConfigureAwait(false);
					}
					if (tasks.Count <= 0)
					{
						break;
					}
					throwErrors = throwErrors && !(tasks.Count > 1);
				}
			}
			finally
			{
				await DeleteAsync(tasks).ConfigureAwait(false);
			}
		}
	}
}
