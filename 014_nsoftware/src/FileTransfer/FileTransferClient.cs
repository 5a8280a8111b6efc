using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.Web;



using System.Threading.Tasks;
using System.Diagnostics;





using CertificateModel;
using FileTransfer;
using ByteAnnotations;

namespace FileTransfer
{
internal partial class FileTransferClient : SshSession3, ISftpRequestSender
{
    /// <summary>
    /// Hand-built async method: the state machine struct is filled with the arguments and started
    /// in state -1, and the returned task completes when its MoveNext reaches a final state.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ConnectStateMachine2))]
    public override Task ConnectAsync(int code, string message, CancellationToken cancelToken)
    {
        // The struct starts from default, so any field not assigned here begins as null or zero in
        // MoveNext.
        ConnectStateMachine2 stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Code = code;
        stateMachine.Message = message;
        stateMachine.CancelToken = cancelToken;
        // -1 means not yet started or currently running; MoveNext treats any state other than a
        // resume point as a fresh start.
        stateMachine.State = -1;
        // Start runs MoveNext synchronously on this thread up to the first await that does not
        // finish at once.
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

	/// <summary>
	/// Errors are forwarded to the reporter only when one is set; with no reporter the error is
	/// dropped here.
	/// </summary>
	public override void OnError(int code, string message)
	{
		if (errorReporter != null)
		{
			// RunSync blocks until the reporter finishes, so this override does not return before
			// the listener has handled the error.
			CertificateModel.TaskHelper.RunSync(errorReporter.FireError("", code, message, "", "", GetConnectionId()));
		}
	}

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ErrorWithStatusStateMachine))]
    public Task OpenSessionAsync(string message, int code, string detail)
    {
        ErrorWithStatusStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Message = message;
        stateMachine.Code = code;
        stateMachine.Detail = detail;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ErrorFullStateMachine))]
    public Task SendOpenRequest(string message, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        ErrorFullStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Message = message;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// Only the text and data are copied into the state machine; the channel argument is not
    /// assigned to any field here.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(SendBytesStateMachine))]
    public Task SendBytesAsync(string text, SshChannel2 channel, byte[] data)
    {
        SendBytesStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Text = text;
        stateMachine.Data = data;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// Set up the same way as SendBytesAsync: text and data go into the state machine, and the
    /// channel argument is not assigned.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(SendPayloadStateMachine))]
    public Task SendPayloadAsync(string text, SshChannel2 channel, byte[] data)
    {
        SendPayloadStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Text = text;
        stateMachine.Data = data;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(DirListStateMachine))]
    public Task SendSetStatRequest(string path, FileEntry entry, CancellationToken cancelToken)
    {
        DirListStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Entry = entry;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(EndTransferStateMachine))]
    public Task SendReadRequest(string name, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        EndTransferStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Name = name;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(InvokeWithArgumentsStateMachine))]
    public Task SendBatchRequest(string path, int chunkSize, string fileName, string destination, string checksum, string[] options, CancellationToken cancelToken)
    {
        InvokeWithArgumentsStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.ChunkSize = chunkSize;
        stateMachine.FileName = fileName;
        stateMachine.Destination = destination;
        stateMachine.Checksum = checksum;
        stateMachine.Options = options;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// Offset is a long so positions beyond 2 GB in a file can be expressed, while a single chunk
    /// length is an int.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(TransferChunkState))]
    public Task WriteRecordAsync(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data)
    {
        TransferChunkState stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Id = id;
        stateMachine.FileName = fileName;
        stateMachine.Destination = destination;
        stateMachine.Checksum = checksum;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.Data = data;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// The results array is passed by reference into the state machine, so outcomes written to it
    /// are visible to the caller after the task completes.
    /// </summary>
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(TransferState))]
    public Task SendWriteRequest(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data, bool[] results, CancellationToken cancelToken)
    {
        TransferState stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Id = id;
        stateMachine.FileName = fileName;
        stateMachine.Destination = destination;
        stateMachine.Checksum = checksum;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.Data = data;
        stateMachine.Results = results;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ExecuteCompleteStateMachine))]
    public Task ResolveAddressAsync(string fileName, int code, string status, int flags)
    {
        ExecuteCompleteStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.FileName = fileName;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.Flags = flags;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(DownloadCompleteStateMachine))]
    public Task SendRenameRequest(string fileName, int code, string status, string remotePath, string localPath, string detail, CancellationToken cancelToken)
    {
        DownloadCompleteStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.FileName = fileName;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.Detail = detail;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(QueryRecordsStateMachine))]
    public Task SendSymlinkRequest(string uploadKey, int length, string fileName, string contentType, string hash, string location, CancellationToken cancelToken)
    {
        QueryRecordsStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.UploadKey = uploadKey;
        stateMachine.Length = length;
        stateMachine.FileName = fileName;
        stateMachine.ContentType = contentType;
        stateMachine.Hash = hash;
        stateMachine.Location = location;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(AppendCompleteStateMachine))]
    public Task SendHardLinkRequest(string fileName, int code, string name, string remotePath, string localPath, string description, CancellationToken cancelToken)
    {
        AppendCompleteStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.FileName = fileName;
        stateMachine.Code = code;
        stateMachine.Name = name;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.Description = description;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(CreateFileCompleteStateMachine))]
    public Task SendCloseRequest(string fileName, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        CreateFileCompleteStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.FileName = fileName;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(DeleteFileCompleteStateMachine))]
    public Task SendStatRequest(string fileName, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        DeleteFileCompleteStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.FileName = fileName;
        stateMachine.Code = code;
        stateMachine.Status = status;
        stateMachine.RemotePath = remotePath;
        stateMachine.LocalPath = localPath;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ListDirectoryCompleteState))]
    public Task SendRemoveRequest(string path, int depth, string filter, string sortOrder, CancellationToken cancelToken)
    {
        ListDirectoryCompleteState stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Depth = depth;
        stateMachine.Filter = filter;
        stateMachine.SortOrder = sortOrder;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(FetchItemsStateMachine))]
    public Task SendMkdirRequest(string path, int mode, string description, string label, CancellationToken cancelToken)
    {
        FetchItemsStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Mode = mode;
        stateMachine.Description = description;
        stateMachine.Label = label;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(RemoveDirectoryCompleteState))]
    public Task SendRmdirRequest(string path, int depth, string pattern, string option, string context, CancellationToken cancelToken)
    {
        RemoveDirectoryCompleteState stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Depth = depth;
        stateMachine.Pattern = pattern;
        stateMachine.Option = option;
        stateMachine.Context = context;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(RenameFileCompleteState))]
    public Task SendOpenDirRequest(string sourcePath, int flags, string sourceName, string targetPath, string targetName, string context, CancellationToken cancelToken)
    {
        RenameFileCompleteState stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.SourcePath = sourcePath;
        stateMachine.Flags = flags;
        stateMachine.SourceName = sourceName;
        stateMachine.TargetPath = targetPath;
        stateMachine.TargetName = targetName;
        stateMachine.Context = context;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(PublishEventStateMachine))]
    public Task SendReadDirRequest(string path, int attributes, string modifiedTime, string createdTime, string accessedTime, CancellationToken cancelToken)
    {
        PublishEventStateMachine stateMachine = default;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Path = path;
        stateMachine.Attributes = attributes;
        stateMachine.ModifiedTime = modifiedTime;
        stateMachine.CreatedTime = createdTime;
        stateMachine.AccessedTime = accessedTime;
        stateMachine.CancelToken = cancelToken;
        stateMachine.State = -1;
        stateMachine.Builder.Start(ref stateMachine);
        return stateMachine.Builder.Task;
    }


    /// <summary>
    /// Waiting for readiness delegates to ResetAsync2, so whatever that reset does runs each time
    /// this is awaited.
    /// </summary>
    public override Task WaitForReady()
	{
		return ResetAsync2();
	}

	/// <summary>
	/// These wrappers let state machine structs call base-class members, which they cannot reach
	/// through base themselves; DebuggerHidden keeps the debugger from stepping into them.
	/// </summary>
	[DebuggerHidden()]
	private Task BaseInitAsync()
	{
		return base.LoginAsync();
	}

	[DebuggerHidden()]
	private Task<string> BaseResolveAsync(OptionReader reader)
	{
		return base.ReadHostIdentityAsync(reader);
	}

	[DebuggerHidden()]
	private Task BaseFlushAsync()
	{
		return base.CloseAsync();
	}

	[DebuggerHidden()]
	private Task BaseCloseAsync()
	{
		return base.ShutdownAsync();
	}


    /// <summary>
    /// Auto layout lets the runtime order the fields, which is fine because this struct is only
    /// reached through the builder and never marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct OpenChannelStateMachine : IAsyncStateMachine
    {
        public int state;

        /// <summary>
        /// Completes with the registered session, or faults with error 1020 when every index up to
        /// the channel limit is taken.
        /// </summary>
        public AsyncTaskMethodBuilder<UploadSession> builder;

        public FileTransferClient owner;

        public int channelKind;

        /// <summary>
        /// Kept as a field rather than a local because it must survive the suspension while the log
        /// call is awaited.
        /// </summary>
        private int channelIndex;

        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int currentState = state;
            FileTransferClient client = owner;
            UploadSession result;
            try
            {
                ConfiguredTaskAwaitable.ConfiguredTaskAwaiter logAwaiter;
                if (currentState != 0)
                {
                    channelIndex = client.nextChannelIndex;
                    // Search starts at the last index handed out and stops at the first index with
                    // no entry in the channel table; the index is used as a string key, so the
                    // table lookup and the later add must format it the same way.
                    while (CollectionHelper.Get(client.channels, channelIndex.ToString() ?? "") != null)
                    {
                        // Wraps around modulo the channel limit, so with a limit of 4 and a start
                        // of 2 the probe order is 2, 3, 0, 1.
                        channelIndex = (channelIndex + 1) % client.GetMaxChannels();
                        // Coming back to the starting index means every slot from 0 to the limit
                        // minus one is taken, so the search gives up instead of looping forever.
                        if (channelIndex == client.nextChannelIndex)
                        {
                            throw new SshException(1020, "No channels available.");
                        }
                    }
                    // The next open starts probing at this index; it stays occupied until removed,
                    // so the next search moves past it.
                    client.nextChannelIndex = channelIndex;
                    // The log call is awaited before the session exists, so a failure while
                    // logging leaves no entry in the channel table for this index.
                    logAwaiter = client.LogAsync("Attempting to open \"session\" channel [" + channelIndex + "].").ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                    if (!logAwaiter.IsCompleted)
                    {
                        // State 0 marks the suspension after logging; on resume, MoveNext takes
                        // the else branch and picks up the stored awaiter.
                        int awaitingState = 0;
                        currentState = awaitingState;
                        state = awaitingState;
                        awaiter = logAwaiter;
                        // AwaitUnsafeOnCompleted boxes this struct on first suspension, so fields
                        // set before this point, such as the channel index, travel with it.
                        builder.AwaitUnsafeOnCompleted(ref logAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    logAwaiter = awaiter;
                    // The stored awaiter is cleared once taken back so the state machine does not
                    // keep the finished task alive.
                    awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                    int runningState = -1;
                    currentState = runningState;
                    state = runningState;
                }
                logAwaiter.GetResult();
                UploadSession session = null;
                // The channel kind selects the session type: 0 terminal, 1 command, 2 copy, 3 file
                // transfer. Any other value leaves the session null.
                switch (channelKind)
                {
                    case 0:
                        session = new TerminalSession($"{channelIndex}");
                        break;
                    case 1:
                        session = new CommandSession($"{channelIndex}");
                        break;
                    case 2:
                        session = new ScpSession($"{channelIndex}");
                        break;
                    case 3:
                        session = new SftpSession($"{channelIndex}");
                        break;
                }
                // Window and packet limits are set before the session is added to the table, so
                // any code that finds the session by its index sees it configured.
                session.SetLocalWindow(channelIndex, client.GetWindowSize(), client.GetMaxPacketSize());
                // The index is the key in the channel table, which is what reserves the slot
                // against later searches.
                CollectionHelper.Add(client.channels, $"{channelIndex}", session);
                result = session;
            }
            catch (System.Exception exception)
            {
                // State -2 marks completion; the builder then carries the exception to whoever
                // awaits the returned task.
                state = -2;
                builder.SetException(exception);
                return;
            }
            // Success also ends in state -2, so MoveNext does nothing if called again.
            state = -2;
            builder.SetResult(result);
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine([ByteAnnotations.ByteArrayAttribute((byte)1)] IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }


    [StructLayout(LayoutKind.Auto)]
    private partial struct ForwardStringStateMachine : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder<string> Builder;

        public FileTransferClient owner;

        /// <summary>
        /// The resume point and the awaited object are kept in fields so the method can continue
        /// after a suspension.
        /// </summary>
        public int resumePoint;

        public object awaitedObject;

        private string requestId;

        private TerminalSession sessionChannel;

        private CommandSession receiverChannel;

        private ScpSession senderChannel;

        private SftpSession controlChannel;

        private UploadSession channel;

        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter channelAwaiter;

        private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter stringAwaiter;

        private ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter channelResultAwaiter;

        private ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter boolAwaiter;

        private ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter responseAwaiter;
    }

}

}
