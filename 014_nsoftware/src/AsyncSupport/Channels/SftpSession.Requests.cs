using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The parts of SftpSession that no SftpSession.N file holds, each written after its sync
	/// twin in AeadCiphers.SftpSession: packet assembly of incoming channel data, the request
	/// pump, path canonicalization, reading a range of a remote file, closing a cached handle
	/// by path and setting local file times.
	/// </summary>
	partial class SftpSession
	{
		/// <summary>
		/// Assembles SFTP packets (a 4-byte length, then the packet) from the channel data, which
		/// may split or join them; each whole packet is queued and, on the server side,
		/// dispatched at once. (Twin: OnDataReceived.)
		/// </summary>
		protected internal override async Task HandleMessageAsync(Packet message)
		{
			int remaining = message.ReadInt32();
			int count = 0;
			while (remaining > 0)
			{
				if (_headerBytesRead == 0)
				{
					count = Math.Min(remaining, 4 - _readState);
					message.ReadBytes(_lengthBytes, _readState, count);
					_readState += count;
					remaining -= count;
					if (_readState >= 4)
					{
						_readOffset = StringHelper.ReadInt32(_lengthBytes, 0);
						if (_readOffset <= 0 || _readOffset > 10485760)
						{
							throw new SshException(1098, "Invalid SFTP packet length.");
						}
						if (_readOffset > _receiveBuffer.Length)
						{
							_receiveBuffer = new byte[_readOffset];
						}
						_pendingCount = 0;
						_headerBytesRead = 1;
					}
				}
				else
				{
					count = Math.Min(remaining, _readOffset - _pendingCount);
					message.ReadBytes(_receiveBuffer, _pendingCount, count);
					_pendingCount += count;
					remaining -= count;
					if (_pendingCount == _readOffset)
					{
						Packet received = new Packet(_receiveBuffer, 0, _readOffset);
						received.ReadByte();
						EnqueueMessage(received);
						if (!_standalone)
						{
							await HandleControlMessagesAsync().ConfigureAwait(false);
						}
						_readState = 0;
						_headerBytesRead = 0;
					}
				}
			}
		}

		/// <summary>
		/// Moves every queued request on by one step, newest first, and closes the handles whose
		/// cache time is up; false when a range read or write is still waiting for replies.
		/// A pending cancellation (Status) is handed to every request first. (Twin: ProcessRequests.)
		/// </summary>
		private async Task<bool> WaitForReplyAsync()
		{
			bool completed = true;
			for (int index = GetTaskCount() - 1; index >= 0; index--)
			{
				if (index >= GetTaskCount())
				{
					continue;
				}
				TransferState task = GetTask(index);
				if (Status != null)
				{
					task.PendingError = Status;
				}
				switch (task.Port)
				{
					case 18:
						if (!await TryNegotiateAsync(task).ConfigureAwait(false))
						{
							completed = false;
						}
						break;
					case 17:
						if (!await ReadRangeAsync(task).ConfigureAwait(false))
						{
							completed = false;
						}
						break;
					case 4:
					case 5:
						await UploadAsync(task).ConfigureAwait(false);
						break;
					case 3:
						await DownloadFileAsync(task).ConfigureAwait(false);
						break;
					case 14:
						await ExecuteRequestAsync(task).ConfigureAwait(false);
						break;
					case 6:
						await DeleteRemoteFileAsync(task).ConfigureAwait(false);
						break;
					case 8:
						await ListDirectoryAsync(task).ConfigureAwait(false);
						break;
					case 9:
						await MakeDirectoryAsync(task).ConfigureAwait(false);
						break;
					case 10:
						await RemoveDirectoryAsync(task).ConfigureAwait(false);
						break;
					case 7:
						await RenameFileAsync(task).ConfigureAwait(false);
						break;
					case 12:
						await SetAttributesAsync(task).ConfigureAwait(false);
						break;
					case 20:
						await CheckExistsAsync(task).ConfigureAwait(false);
						break;
					case 13:
						await GetAttributesAsync(task).ConfigureAwait(false);
						break;
					case 21:
						await ReadLinkAsync(task).ConfigureAwait(false);
						break;
					case 22:
						await CanonicalizeAsync(task).ConfigureAwait(false);
						break;
					case 16:
						await QueryFileSystemAsync(task).ConfigureAwait(false);
						break;
					case 23:
						await OpenRemoteDirectoryAsync(task).ConfigureAwait(false);
						break;
					case 24:
						await OpenRemoteFileAsync(task).ConfigureAwait(false);
						break;
					case 25:
						await DispatchRequestAsync(task).ConfigureAwait(false);
						break;
				}
			}
			Status = null;
			await UploadChunksAsync().ConfigureAwait(false);
			return completed;
		}

		/// <summary>The server's absolute form of a remote path, ending in a separator. (Twin: CanonicalizePath.)</summary>
		private async Task<string> ResolvePathAsync(string path)
		{
			TransferState state = CreateState(22);
			state.Host = path;
			await StartSessionAsync(state).ConfigureAwait(false);
			return state.Host;
		}

		/// <summary>Sends a realpath request for Host and stores the answer there. (Twin: ProcessCanonicalize.)</summary>
		private async Task CanonicalizeAsync(TransferState state)
		{
			try
			{
				if (state.Phase == 0)
				{
					Packet request = FileHelpers.CreateRequest(16);
					request.WriteString(state.Host, GetSession().GetEncoding());
					if (state.MaxRetries == 2 || state.MaxRetries == 3)
					{
						request.WriteByte((byte)state.MaxRetries);
					}
					state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
					state.Phase = 2;
				}
				if (state.Phase == 2)
				{
					if (state.PacketCount() == 0)
					{
						await GetSession().WaitAsync().ConfigureAwait(false);
					}
					else
					{
						int requestId = state.PeekAck();
						Packet reply = state.PeekPacket();
						await SendWithLabelAsync(reply, 104, 2, requestId, "Canonicalize path").ConfigureAwait(false);
						state.RemoveAck();
						state.DequeuePacket();
						if (reply.GetInt32At(5) == 2)
						{
							string message = "Cannot resolve path \"" + state.Host + "\": path does not exist.";
							throw new SshException(1106, message);
						}
						reply.ReadInt32();
						state.Host = reply.ReadString(GetSession().GetEncoding());
						if (!state.Host.EndsWith(SshAlgorithmLists.PathSeparator, StringComparison.OrdinalIgnoreCase))
						{
							state.Host += SshAlgorithmLists.PathSeparator;
						}
						state.Phase = TypeEleven;
					}
				}
			}
			catch (Exception ex)
			{
				await ReportRequestErrorAsync(state, ex).ConfigureAwait(false);
			}
			if (state.Phase == TypeEleven)
			{
				state.Phase = ModeMaximum;
				RemoveTask(state);
			}
		}

		/// <summary>
		/// One step of reading Size bytes from FileSize on into Buffer: open (up to five retries,
		/// the cached handle closed between them), keep up to five reads in flight, take the
		/// replies in order. False while replies are outstanding. (Twin: ProcessReadRange.)
		/// </summary>
		private async Task<bool> ReadRangeAsync(TransferState state)
		{
			bool result = true;
			if (state.Phase == 0)
			{
				state.Phase = state.Handle == null ? 1 : 3;
			}
			switch (state.Phase)
			{
				case 1:
					{
						Packet request = FileHelpers.CreateOpenRequest(state.Host, state.RemotePath, state.Port, state.Offset, status, maxPacketSize, isAsyncReadEnabled, isWriteBufferEnabled, "\\", GetSession().GetEncoding());
						state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
						state.Phase = 2;
						break;
					}
				case 2:
					{
						if (state.PacketCount() == 0)
						{
							result = false;
							break;
						}
						int requestId = state.PeekAck();
						bool opened = true;
						Packet reply = state.PeekPacket();
						SshException caught = null;
						try
						{
							await SendWithLabelAsync(reply, 102, 0, requestId, "Open remote file").ConfigureAwait(false);
						}
						catch (SshException ex)
						{
							caught = ex;
						}
						if (caught != null)
						{
							opened = false;
							await SendFileAsync(state.Host, state.RemotePath).ConfigureAwait(false);
							state.RetryCount++;
							if (state.RetryCount > 5)
							{
								throw caught;
							}
						}
						if (opened)
						{
							state.RetryCount = 0;
							state.Handle = reply.ReadBytes();
						}
						state.RemoveAck();
						state.DequeuePacket();
						state.Phase = opened ? 3 : 1;
						if (opened)
						{
							CacheEntry(state.Host + state.RemotePath, true, state.Handle);
						}
						break;
					}
				case 3:
					{
						while (state.AckCount() < 5 && state.Offset - state.FileSize < (long)state.Size)
						{
							int count = (int)((bufferSize < state.Size + state.FileSize - state.Offset) ? bufferSize : (state.Size + state.FileSize - state.Offset));
							Packet request = FileHelpers.CreateReadRequest(state.Handle, state.Offset, count);
							int requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
							RefreshCacheEntry(state.Host + state.RemotePath, true);
							state.Offset += (long)count;
							state.AddAck(requestId);
						}
						state.Phase = 4;
						break;
					}
				case 4:
					{
						if (state.PacketCount() == 0)
						{
							result = false;
							break;
						}
						int requestId = state.PeekAck();
						if (requestId < state.PeekPacket().GetInt32At(1))
						{
							result = false;
							break;
						}
						Packet reply = state.PeekPacket();
						await SendWithLabelAsync(reply, 103, 1, requestId, "Read remote file").ConfigureAwait(false);
						if (reply.GetByteAt(0) == 103)
						{
							int length = reply.ReadInt32();
							reply.ReadBytes(state.Buffer, state.Flags, length);
							state.Flags += length;
						}
						state.DequeuePacket();
						state.RemoveAck();
						if (state.AckCount() == 0)
						{
							if (state.Flags == state.Size || state.Offset - state.FileSize == (long)state.Size)
							{
								state.Phase = ModeMaximum;
								RemoveTask(state);
							}
							else
							{
								state.Phase = 3;
							}
						}
						break;
					}
			}
			return result;
		}

		/// <summary>Closes the cached handles of a remote file given as directory and name. (Twin: CloseCachedHandleForPath.)</summary>
		private async Task SendFileAsync(string directory, string file)
		{
			string path = file;
			if (!path.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteBufferEnabled, "\\"), StringComparison.Ordinal))
			{
				path = FileHelpers.JoinPathForHost(isWriteBufferEnabled, directory, file);
			}
			await RemoveCachedEntriesAsync(path).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the times of a downloaded local file (milliseconds; 0 leaves a time as it is); a
		/// failure is reported as error 1100 and the next time is still tried. (Twin: SetLocalFileTimes.)
		/// </summary>
		private Task WriteChunkAsync(string path, long modifiedTime, long accessedTime, long creationTime)
		{
			return FileHelpers.SetLocalFileTimesAsync(path, modifiedTime, accessedTime, creationTime, (code, message) => encodingSettings.ReportErrorAsync(code, message, GetCancellationToken()));
		}
	}
}
