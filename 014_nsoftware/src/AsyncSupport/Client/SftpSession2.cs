using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of the SFTP client (the sync half's SftpClient) that is not in the tree: the
	/// notifications it takes from its channel and sessions (the sync IServerEvents members and
	/// overrides), the starters of the event state machines of SftpSession2.StateMachines (their MoveNext is
	/// in the tree), and the names the component and the .N parts call the client's own steps by.
	/// </summary>
	internal partial class SftpSession2
	{
		#region component events (RaiseError, RaiseStartTransfer, RaiseEndTransfer, RaiseTransfer)
		/// <summary>RaiseError: the Error event.</summary>
		private Task ExecuteCommandAsync(int errorCode, string source, string detail, string context)
		{
			ErrorDispatchState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.ErrorCode = errorCode;
			machine.Source = source;
			machine.Detail = detail;
			machine.Context = context;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>RaiseStartTransfer: the StartTransfer event.</summary>
		private Task RenameAsync(int id, string remotePath, string localPath)
		{
			StartTransferDispatchState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Id = id;
			machine.RemotePath = remotePath;
			machine.LocalPath = localPath;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>RaiseEndTransfer: the EndTransfer event.</summary>
		private Task ChangeModeAsync(int channelId, string remotePath, string localPath)
		{
			EndTransferDispatchState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.ChannelId = channelId;
			machine.RemotePath = remotePath;
			machine.LocalPath = localPath;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>RaiseTransfer: the Transfer event; the listener may set flags[0] to cancel.</summary>
		private Task WriteBlockAsync(int channelId, string remotePath, string localPath, long length, int count, byte[] data, bool[] flags)
		{
			TransferDispatchState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.ChannelId = channelId;
			machine.RemotePath = remotePath;
			machine.LocalPath = localPath;
			machine.Length = length;
			machine.Count = count;
			machine.Data = data;
			machine.Flags = flags;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>
		/// AddDirectoryEntry: entries whose name equals an IgnoreEntries value in lower case are
		/// dropped; the rest are kept in the listing and reported.
		/// </summary>
		private async Task ApplyOptionsAsync(FileEntry entry)
		{
			for (int i = 0; i < supportedExtensions.Length; i++)
			{
				if (entry.GetName().Equals(supportedExtensions[i].ToLower(CultureInfo.InvariantCulture)))
				{
					return;
				}
			}
			responsePacket.Add(entry);
			if (channelHost != null)
			{
				await channelHost.FireDirList(entry.GetRawText(), entry.GetName(), entry.GetIsDir(), entry.GetSize(), entry.GetTime(), entry.GetIsLink(), GetCancellationToken()).ConfigureAwait(false);
			}
		}
		#endregion

		#region the SFTP channel's notifications (ISftpRequestSender; the sync IServerEvents)
		/// <summary>NotifyAuthPrompt: an error of a channel operation.</summary>
		public Task FireErrorAsync(string connectionId, int code, string message, string localFile, string remoteFile, CancellationToken cancellationToken)
		{
			ExecuteWithPathsState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Id = code;
			machine.FirstPath = message;
			machine.SecondPath = localFile;
			machine.ThirdPath = remoteFile;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>NotifyAuthData: transfer progress of a channel operation.</summary>
		public async Task FireTransferAsync(string connectionId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] data, bool[] cancel, CancellationToken cancellationToken)
		{
			await WriteChunkAsync(direction, localFile, remoteFile, bytesTransferred, percentDone, data, cancel).ConfigureAwait(false);
		}

		/// <summary>NotifyAuthList: a channel transfer starts.</summary>
		public Task FireStartTransferAsync(string connectionId, int direction, string localFile, string remoteFile, string remotePath, string[] permissions, CancellationToken cancellationToken)
		{
			QueuedRequestState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Id = direction;
			machine.RemotePath = localFile;
			machine.LocalPath = remoteFile;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>NotifyAuthResult: a channel transfer ends.</summary>
		public Task FireEndTransferAsync(string connectionId, int direction, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken)
		{
			ForwardRequestState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Id = direction;
			machine.FirstPath = localFile;
			machine.SecondPath = remoteFile;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>NotifyProxy: a directory entry of a channel listing.</summary>
		public async Task FireDirListAsync(string connectionId, FileEntry entry, CancellationToken cancellationToken)
		{
			await ApplyOptionsAsync(entry).ConfigureAwait(false);
		}

		// The completion notifications of the other channel operations raise nothing on the SFTP
		// client (the sync twin's are empty too).
		public Task FireDownloadCompleteAsync(string connectionId, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task SendSymlinkRequest(string connectionId, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireAppendResultAsync(string connectionId, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireCreateFileCompleteAsync(string connectionId, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireDeleteFileCompleteAsync(string connectionId, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireDirListCompleteAsync(string connectionId, int code, string message, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireMakeDirectoryCompleteAsync(string connectionId, int code, string message, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireRemoveDirectoryCompleteAsync(string connectionId, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireRenameFileCompleteAsync(string connectionId, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		public Task FireUpdateFileAttributesCompleteAsync(string connectionId, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return EmptyAsync(); }
		#endregion

		#region the session's notifications (the sync SftpClient's overrides)
		/// <summary>NotifyChannelRequest: the SFTP packets reassembled from the channel's data.</summary>
		protected internal override Task InvokeWithResultAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
			PacketReceiveState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Buffer = packet;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>NotifyChannelClosed: a channel closed by the server, outside a logoff, shuts the session down.</summary>
		protected internal override Task DispatchCoreAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			RunLoopState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Request = channel;
			machine.CancelToken = cancellationToken;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>OnErrorReceived: the Error event with no file names.</summary>
		public override Task OnErrorWithTokenAsync(int code, string description, CancellationToken cancellationToken)
		{
			ExecuteRequestState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.Id = code;
			machine.Path = description;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>OnDisconnectReceived: the Disconnected event.</summary>
		public override Task OnErrorAsync(int code, string description)
		{
			DisconnectedDispatchState machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.ChannelId = code;
			machine.Reason = description;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>OnCloseReceived: the Connected event.</summary>
		public override async Task SendDisconnectAsync(int code, string description)
		{
			if (channelHost != null)
			{
				await channelHost.FireConnected(code, description, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		/// <summary>OnConnectionStatus: the ConnectionStatus event.</summary>
		public override async Task ConnectAsync(string connectionEvent, int code, string description, string detail, CancellationToken cancellationToken)
		{
			if (channelHost != null)
			{
				await channelHost.FireConnectionStatus(connectionEvent, code, description, cancellationToken).ConfigureAwait(false);
			}
		}
		#endregion

		#region names of the client's own steps (the sync twin's, as the .N parts call them)
		/// <summary>Whether a logoff is running (a closed channel then does not shut the session down).</summary>
		private bool debugEnabled { get { return loggingOff; } }
		private object syncRoot { get { return stateLock; } }
		private object actionLock { get { return stateLock; } }
		private string GetPathEncoding() { return GetCharset(); }
		private string GetFilenameEncoding() { return GetCharset(); }
		/// <summary>BeginOperation.</summary>
		private void ClearState() { BeginOperation(); }
		/// <summary>EndOperation.</summary>
		private void EndAction() { EndOperation(); }
		/// <summary>SignalStateChanged.</summary>
		private void FireStateChanged() { SignalStateChanged(); }
		private bool IsConnectionReady() { return IsConnected(); }
		/// <summary>Waits for the action's state to change (the operation pumps the session's events).</summary>
		private Task WaitForStateChangeAsync() { return WaitForDataAsync(); }
		/// <summary>The session's InterruptSession.</summary>
		private Task ReadBaseAsync() { return base.ProcessQueueAsync(); }
		/// <summary>Close.</summary>
		private Task CompleteReadAsync(bool serve, bool abort) { return CloseAsync(serve, abort); }
		/// <summary>The session's ResetKeyState (a new connection, key exchange and authentication).</summary>
		private Task ConnectBaseAsync() { return base.CloseAsync(); }
		/// <summary>The session's Logoff.</summary>
		private Task WriteBaseAsync() { return base.ResetAsync(); }
		/// <summary>The session's NotifyChannelClosed.</summary>
		private Task DispatchAsync(SshChannel2 channel, CancellationToken cancellationToken) { return base.DispatchCoreAsync(channel, cancellationToken); }
		/// <summary>The session's GetOrSetConfig.</summary>
		private Task<string> ResolveBaseAsync(OptionReader option) { return base.ReadHostIdentityAsync(option); }
		/// <summary>CheckInterrupted.</summary>
		private Task ShutdownAsync() { return CheckPendingAsync(); }
		/// <summary>OpenRemoteDirectory.</summary>
		private Task CreateDirectoryAsync2(string path) { return OpenDirectoryAsync(path); }
		/// <summary>CloseHandleAsync: the SFTP close of a handle (not a write to the connection).</summary>
		private new Task WriteBytesAsync(byte[] handle) { return CloseHandleAsync(handle); }
		/// <summary>CloseFileHandle.</summary>
		private Task AppendAsync(byte[] handle) { return SendDataAsync(handle); }
		/// <summary>QueryAttributes.</summary>
		private Task<FileInfoRecord> GetItemAsync(string path, bool followLinks) { return GetRemoteFileAsync(path, followLinks); }
		/// <summary>The actions RunAction dispatches.</summary>
		private Task RefreshAsync() { return DownloadAsync(); }
		private Task ReleaseAsync() { return DownloadSequentialAsync(); }
		private Task ValidateAsync() { return UploadFilesAsync(); }
		private Task SyncAsync() { return ListDirectoryAsync(); }
		private Task InitializeAsync2() { return CheckRemoteHashAsync(); }
		private Task CloseAsync2() { return QuerySpaceAsync(); }
		private Task ReloadAsync2() { return CopyRemoteDataAsync(); }
		#endregion

		#region the component's calls (the sync ClientEngine's names)
		/// <summary>Reset (ResetSessionState).</summary>
		public Task OpenChannelAsync() { return LoginAsync(); }
		/// <summary>SSHLogoff (Logoff).</summary>
		public Task KeepAliveAsync() { return ResetAsync(); }
		/// <summary>QueryFileAttributes.</summary>
		public Task SaveChangesAsync() { return ReadChunkAsync(13); }
		#endregion
	}
}
