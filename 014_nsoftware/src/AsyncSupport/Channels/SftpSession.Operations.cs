using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The SftpSession members the client sessions (FileTransferClient, SftpSession2) call by
	/// name. Where a .N part already holds the operation the name forwards to it; the rest are
	/// written after the sync twin AeadCiphers.SftpSession (the Begin* starters and the request
	/// steps for file existence, attributes and file-system space).
	/// </summary>
	partial class SftpSession
	{
		internal Task<string> _BgB(bool async) { return ReadPathAsync(async); }
		internal Task<string> _1mB(bool async) { return ReadNameAsync(async); }
		internal Task<string> _g4f(bool async) { return ReadHeaderAsync(async); }
		internal Task SetPathsAsync(string directory, string file) { return SendFileAsync(directory, file); }
		internal Task CompleteAsync() { return FinalizeAsync(); }
		/// <summary>CloseCachedHandle: the cached handles of the file are closed.</summary>
		internal Task ConnectAsync(string path) { return RemoveCachedEntriesAsync(path); }
		/// <summary>ReadRangeAndWait: the bytes read into the buffer.</summary>
		internal Task<int> ReadRangeAndWaitAsync(string directory, string file, long offset, int length, byte[] buffer) { return DownloadAsync(directory, file, offset, length, buffer); }

		/// <summary>Cancels every queued request and lets each report it. (Twin: CancelAll.)</summary>
		internal async Task FlushAsync()
		{
			// Status holds the cancel error before the wait starts, so it is already in place
			// while the queued requests are still being served.
			Status = new SshException(1040, "Operation has been canceled.");
			await WaitForReplyAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Changes the remote working directory: relative to the current one, and canonicalized by
		/// the server when connected and allowed. (Twin: ChangeRemoteDirectory.)
		/// </summary>
		internal async Task ChangeRemoteDirectoryAsync(string path)
		{
			// A null or empty path becomes ".", so the change stays in the current directory.
			if (path == null || path.Length == 0)
			{
				path = ".";
			}
			// A path is taken relative to basePath only when one is set; otherwise it is used as
			// given.
			if (!StringHelper.IsNullOrEmpty(basePath))
			{
				path = FileHelpers.JoinPathForHost(isWriteBufferEnabled, basePath, path);
			}
			// Server-side canonicalization needs a connected session and allowReuse (exposed as
			// UseRealPath); otherwise the joined path is stored unresolved.
			if (GetSession() != null && GetSession().IsConnected() && allowReuse)
			{
				// The trailing slash is added before resolving, and whatever the server returns
				// becomes the new base path.
				path = await ResolvePathAsync(AppendTrailingSlash(path)).ConfigureAwait(false);
			}
			SetBasePath(path);
		}

		internal async Task<string> BeginRenameFileAsync(string newName, bool async)
		{
			// This is the pattern of the Begin* starters. With async, the request is only created
			// and its FileName is returned so the caller can track it. Without async, the request
			// is started here and "" is returned.
			TransferState state = CreateState(7);
			state.Fingerprint = newName;
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task<bool> CheckFileExistsAsync(bool async)
		{
			// Without async, the request is started here and KeepAlive carries the answer. With
			// async, false is returned before anything is sent, so that value says nothing about
			// the file.
			TransferState state = CreateState(20);
			if (async)
			{
				return false;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return state.KeepAlive;
		}

		internal async Task<FileInfoRecord> GetFileAttributesAsync(bool async)
		{
			// A cached item is returned at once without a request, even in the async case.
			if (_cachedItem != null)
			{
				return _cachedItem;
			}
			// With async, null is returned, and the attributes arrive later in the request's
			// Options.
			TransferState state = CreateState(13);
			if (async)
			{
				return null;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return state.Options;
		}

		internal async Task<string> BeginSetAttributesAsync(FileInfoRecord attributes, bool async)
		{
			TransferState state = CreateState(12);
			state.Options = attributes;
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task<string> BeginCreateDirectoriesAsync(string path, bool async)
		{
			TransferState state = CreateState(9);
			state.Label = path;
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task<string> BeginRemoveDirectoryAsync(string path, bool async)
		{
			TransferState state = CreateState(TypeTen);
			state.Label = path;
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task<string> BeginListDirectoryAsync(bool async)
		{
			TransferState state = CreateState(8);
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task<string> BeginQueryFileSystemAsync(bool async)
		{
			TransferState state = CreateState(16);
			state.Host = basePath;
			if (async)
			{
				return state.FileName;
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		internal async Task BeginOpenDirectoryAsync(string path)
		{
			TransferState state = CreateState(23);
			state.Host = path;
			await StartSessionAsync(state).ConfigureAwait(false);
		}

		internal async Task<byte[]> OpenFileHandleAsync(string directory, string file, bool forWrite)
		{
			// There is no async form, so the request is always started here; the handle comes back
			// in state.Iv.
			TransferState state = CreateState(24);
			state.Host = directory;
			state.RemotePath = file;
			state.Resume = forWrite;
			await StartSessionAsync(state).ConfigureAwait(false);
			return state.Iv;
		}

		/// <summary>The remote name of a request joined to its directory unless it starts at the root.</summary>
		private static string GetRemoteName(TransferState state)
		{
			string path = state.RemotePath;
			// A remote name that already starts with the host's root form of "\\" is used
			// unchanged, compared ignoring case. Any other name is joined to the request's
			// directory, Host.
			if (!path.StartsWith(FileHelpers.ConvertBackslashRoot(state.Append, "\\"), StringComparison.OrdinalIgnoreCase))
			{
				path = FileHelpers.JoinPathForHost(state.Append, state.Host, path);
			}
			return path;
		}

		private async Task ReportRequestErrorAsync(TransferState state, Exception ex)
		{
			// Non-SSH exceptions are wrapped, so the error event always gets a code and a message.
			state.PendingError = ex is SshException ? (SshException)ex : new SshException(ex);
			await encodingSettings.FireErrorAsync(state.FileName, state.PendingError.GetCode(), state.PendingError.GetMessage(), state.LocalPath, state.RemotePath, GetCancellationToken()).ConfigureAwait(false);
			// Marking the request finished lets the caller's cleanup remove it, so a failed
			// request is not run again.
			state.Phase = TypeEleven;
		}

		/// <summary>Stats the remote file; KeepAlive tells whether it exists. (Twin: ProcessCheckExists.)</summary>
		private async Task CheckExistsAsync(TransferState state)
		{
			try
			{
				// Phase persists between calls. Phase 0 sends the stat and moves to 2. Phase 2
				// either waits once on the session and returns, to be called again, or handles the
				// reply and reaches TypeEleven.
				bool running = true;
				while (running)
				{
					switch (state.Phase)
					{
						case 0:
							{
								// SSH_FXP_STAT (17) follows links, and the reply is ATTRS (105) or
								// STATUS (101).
								Packet request = FileHelpers.CreateRequest(17);
								request.WriteString(GetRemoteName(state), GetSession().GetEncoding());
								// From version 4 on, STAT carries an attribute-flags word. A value
								// of 0 asks for no optional attributes, which is enough to learn
								// whether the file exists.
								if (status >= 4)
								{
									request.WriteInt32(0);
								}
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 2;
								break;
							}
						case 2:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
								}
								else
								{
									int requestId = state.PeekAck();
									Packet reply = state.PeekPacket();
									await SendWithLabelAsync(reply, 105, 2, requestId, "Get file properties").ConfigureAwait(false);
									// A STATUS reply means the file exists unless its code is 2
									// (SSH_FX_NO_SUCH_FILE). The code sits at offset 5, after the
									// type byte and the 4-byte request id.
									if (ReadFirstByte(reply) == 101)
									{
										state.KeepAlive = reply.GetInt32At(5) != 2;
									}
									else
									{
										// Any other reply counts as existing only if it is ATTRS.
										state.KeepAlive = ReadFirstByte(reply) == 105;
									}
									state.RemoveAck();
									state.DequeuePacket();
									state.Phase = TypeEleven;
								}
								// The loop stops after one pass here whether or not a reply came;
								// completion is handled below.
								running = false;
								break;
							}
						default:
							running = false;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				await ReportRequestErrorAsync(state, ex).ConfigureAwait(false);
			}
			// Only a finished request, answered or failed, is moved to ModeMaximum and removed. A
			// request still waiting stays queued with its Phase.
			if (state.Phase == TypeEleven)
			{
				state.Phase = ModeMaximum;
				RemoveTask(state);
			}
		}

		/// <summary>Reads the remote file's attributes into Options (lstat when asked). (Twin: ProcessGetAttributes.)</summary>
		private async Task GetAttributesAsync(TransferState state)
		{
			try
			{
				bool running = true;
				while (running)
				{
					switch (state.Phase)
					{
						case 0:
							{
								// When Overwrite is set, SSH_FXP_LSTAT (7) is used, which reports
								// on a link itself; otherwise STAT (17) is used, which follows the
								// link.
								Packet request = FileHelpers.CreateRequest(state.Overwrite ? (byte)7 : (byte)17);
								request.WriteString(GetRemoteName(state), GetSession().GetEncoding());
								if (status >= 4)
								{
									// The value 65535 sets all sixteen low flag bits, asking for
									// every attribute that version 4 and later define there.
									request.WriteInt32(65535);
								}
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 2;
								break;
							}
						case 2:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
								}
								else
								{
									int requestId = state.PeekAck();
									Packet reply = state.PeekPacket();
									await SendWithLabelAsync(reply, 105, 0, requestId, "Get file properties").ConfigureAwait(false);
									// The reply is parsed with status because the attribute layout
									// differs by protocol version.
									state.Options = new FileInfoRecord(reply, status);
									state.RemoveAck();
									state.DequeuePacket();
									state.Phase = TypeEleven;
								}
								running = false;
								break;
							}
						default:
							running = false;
							break;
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
		/// Sets the attributes in Options on the current remote file: through an open handle from
		/// version 4 on, by path before. (Twin: ProcessSetAttributes.)
		/// </summary>
		private async Task SetAttributesAsync(TransferState state)
		{
			try
			{
				// An error left from an earlier step is rethrown here, so it goes through the
				// usual report and completion path.
				if (state.PendingError != null)
				{
					throw state.PendingError;
				}
				if (state.Phase == 0)
				{
					// From version 4 on, the file is opened first (phase 3) and changed by handle
					// with FSETSTAT. Before version 4, SETSTAT by path (phase 9) is sent directly.
					state.Phase = status >= 4 ? 3 : 9;
				}
				bool running = true;
				while (running)
				{
					switch (state.Phase)
					{
						case 3:
							{
								Packet request = FileHelpers.CreateOpenRequest(basePath, currentDirectory, 14, connectionTimeoutTicks, status, maxPacketSize, isAsyncReadEnabled, isWriteBufferEnabled, "\\", GetSession().GetEncoding());
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 4;
								break;
							}
						case 4:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
									running = false;
									break;
								}
								int requestId = state.PeekAck();
								Packet reply = state.PeekPacket();
								await SendWithLabelAsync(reply, 102, 0, requestId, "Open remote file").ConfigureAwait(false);
								// The handle from the HANDLE (102) reply makes phase 9 send
								// FSETSTAT, and phase 7 later closes it.
								state.Handle = reply.ReadBytes();
								state.RemoveAck();
								state.DequeuePacket();
								state.Phase = 9;
								break;
							}
						case 9:
							{
								Packet request = null;
								if (state.Handle != null)
								{
									request = FileHelpers.CreateRequest(10);
									request.WriteBytes(state.Handle);
								}
								else
								{
									// Without a handle, the target is currentDirectory joined to
									// basePath.
									string path = FileHelpers.JoinPathForHost(isWriteBufferEnabled, basePath, currentDirectory);
									request = FileHelpers.CreateRequest(9);
									request.WriteString(path, GetFileNameEncoding());
								}
								// The caller must set Options beforehand; it is written in the
								// layout of the negotiated version.
								state.Options.Write(request, status);
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = TypeTen;
								break;
							}
						case TypeTen:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
									running = false;
									break;
								}
								int requestId = state.PeekAck();
								Packet reply = state.PeekPacket();
								await SendWithLabelAsync(reply, 101, 0, requestId, "Set file properties").ConfigureAwait(false);
								state.RemoveAck();
								state.DequeuePacket();
								// With a handle, the close must follow or the server keeps the
								// handle open; without one, the request is done.
								if (state.Handle != null)
								{
									state.Phase = 7;
								}
								else
								{
									state.Phase = TypeEleven;
									running = false;
								}
								break;
							}
						case 7:
							{
								// SSH_FXP_CLOSE (4) is sent on the handle, and its STATUS reply
								// ends the request.
								Packet request = FileHelpers.CreateRequest(4);
								request.WriteBytes(state.Handle);
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 8;
								break;
							}
						case 8:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
								}
								else
								{
									int requestId = state.PeekAck();
									Packet reply = state.PeekPacket();
									await SendWithLabelAsync(reply, 101, 0, requestId, "Close file handle").ConfigureAwait(false);
									state.RemoveAck();
									state.DequeuePacket();
									state.Phase = TypeEleven;
								}
								running = false;
								break;
							}
						default:
							running = false;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				await ReportRequestErrorAsync(state, ex).ConfigureAwait(false);
			}
			if (state.Phase == TypeEleven)
			{
				// A successful run reports code 0 and an empty message.
				int code = state.PendingError == null ? 0 : state.PendingError.GetCode();
				string message = state.PendingError == null ? "" : state.PendingError.GetMessage();
				// The completion event is raised only for requests that have a FileName.
				if (!StringHelper.IsNullOrEmpty(state.FileName))
				{
					await encodingSettings.FireUpdateFileAttributesCompleteAsync(state.FileName, code, message, state.RemotePath, state.Host, GetCancellationToken()).ConfigureAwait(false);
				}
				state.Phase = ModeMaximum;
				RemoveTask(state);
			}
		}

		/// <summary>
		/// Asks the server for the space of the file system holding Host: statvfs@openssh.com, or
		/// space-available when that fails. (Twin: ProcessQueryFileSystem.)
		/// </summary>
		private async Task QueryFileSystemAsync(TransferState state)
		{
			try
			{
				bool running = true;
				while (running)
				{
					switch (state.Phase)
					{
						case 0:
							{
								// This is SSH_FXP_EXTENDED (200) with the OpenSSH statvfs
								// extension; the reply is EXTENDED_REPLY (201).
								Packet request = FileHelpers.CreateRequest(200);
								request.WriteString("statvfs@openssh.com");
								request.WriteString(state.Host, GetFileNameEncoding());
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 2;
								break;
							}
						case 2:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
									running = false;
									break;
								}
								int requestId = state.PeekAck();
								Packet reply = state.PeekPacket();
								bool parsed = false;
								try
								{
									await SendWithLabelAsync(reply, 201, 0, requestId, "Statvfs").ConfigureAwait(false);
									// The reply holds eleven uint64 fields. Block size, blocks,
									// free blocks and available blocks are kept. The fragment size
									// and the last six fields are read past so the reader stays
									// aligned.
									long blockSize = reply.ReadInt64();
									reply.ReadInt64();
									long blocks = reply.ReadInt64();
									long freeBlocks = reply.ReadInt64();
									long availableBlocks = reply.ReadInt64();
									for (int index = 0; index < 6; index++)
									{
										reply.ReadInt64();
									}
									// Each size is a block count times the first field. For
									// example, 1,000 available blocks of 4,096 bytes give
									// 4,096,000 bytes.
									_bytesSent = availableBlocks * blockSize;
									_bytesReceived = freeBlocks * blockSize;
									_bytesTransferred = blocks * blockSize;
									state.Phase = TypeEleven;
									parsed = true;
								}
								catch (SshException statvfsError)
								{
									// On failure the totals are zeroed and the error is stored;
									// the move to phase 3 below then tries space-available.
									_bytesReceived = _bytesTransferred = 0L;
									await encodingSettings.ReportErrorAsync(statvfsError.GetHashCode(), statvfsError.GetMessage(), GetCancellationToken()).ConfigureAwait(false);
									state.PendingError = statvfsError;
								}
								// A parsed reply goes straight to the TypeEleven case, which ends
								// the loop.
								if (parsed)
								{
									break;
								}
								state.RemoveAck();
								state.DequeuePacket();
								// Phase 3 runs only when statvfs failed.
								state.Phase = state.PendingError != null ? 3 : TypeEleven;
								break;
							}
						case 3:
							{
								Packet request = FileHelpers.CreateRequest(200);
								// The fallback is the space-available extension, which answers
								// with four uint64 sizes and a uint32 allocation unit.
								request.WriteString("space-available");
								request.WriteString(state.Host, GetFileNameEncoding());
								state.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
								state.Phase = 4;
								break;
							}
						case 4:
							{
								if (state.PacketCount() == 0)
								{
									await GetSession().WaitAsync().ConfigureAwait(false);
									running = false;
									break;
								}
								int requestId = state.PeekAck();
								Packet reply = state.PeekPacket();
								try
								{
									await SendWithLabelAsync(reply, 201, 0, requestId, "Query available space").ConfigureAwait(false);
									long bytesOnDevice = reply.ReadInt64();
									long unusedBytesOnDevice = reply.ReadInt64();
									long bytesAvailableToUser = reply.ReadInt64();
									long unusedBytesAvailableToUser = reply.ReadInt64();
									reply.ReadInt32();
									// A zero field falls back to its per-user or device
									// counterpart. For example, 0 unused bytes on the device and
									// 500 unused bytes for the user give 500 for both received and
									// sent.
									_bytesReceived = unusedBytesOnDevice > 0L ? unusedBytesOnDevice : unusedBytesAvailableToUser;
									_bytesSent = unusedBytesAvailableToUser > 0L ? unusedBytesAvailableToUser : _bytesReceived;
									_bytesTransferred = bytesOnDevice > 0L ? bytesOnDevice : bytesAvailableToUser;
									// Success clears the statvfs error, so the request completes
									// without an error event.
									state.PendingError = null;
								}
								catch (SshException spaceError)
								{
									_bytesReceived = _bytesTransferred = 0L;
									state.PendingError = spaceError;
								}
								state.RemoveAck();
								state.DequeuePacket();
								state.Phase = TypeEleven;
								break;
							}
						case TypeEleven:
							// A stored error is thrown here so the catch reports it like any other
							// failure.
							if (state.PendingError != null)
							{
								throw state.PendingError;
							}
							running = false;
							break;
						default:
							running = false;
							break;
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
	}
}
