/*
 * Forwards file-transfer, directory, error and channel-output notifications from the SSH session
 * to the Raise* and On* methods of its base types. Most of these methods await with
 * ConfigureAwait(false), so their continuations do not resume on a captured context. The class
 * also reaches a few base-class operations through private wrappers and declares two structs that
 * implement IAsyncStateMachine directly. The first claims a free channel slot by probing the
 * channels collection from nextChannelIndex, logs the attempt, builds a session of the requested
 * kind and registers it under the slot number as a string key. The second only declares the fields
 * that carry a string-returning operation across its awaits.
 */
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
    /// Passes only the code, message and token to RaiseErrorAsync; no connection work happens here.
    /// </summary>
    public override async Task ConnectAsync(int code, string message, CancellationToken cancelToken)
    {
        await RaiseErrorAsync(code, message, cancelToken).ConfigureAwait(false);
    }

	/// <summary>
	/// Nothing is reported unless an errorReporter is set. This synchronous override hands the
	/// FireError task to TaskHelper.RunSync, fills the unused text fields with empty strings and
	/// tags the report with GetConnectionId().
	/// </summary>
	public override void OnError(int code, string message)
	{
		if (errorReporter != null)
		{
			CertificateModel.TaskHelper.RunSync(errorReporter.FireError("", code, message, "", "", GetConnectionId()));
		}
	}

    /// <summary>
    /// Uses the three-argument RaiseErrorAsync overload with message, code and detail in that
    /// order; it takes no cancellation token.
    /// </summary>
    public async Task OpenSessionAsync(string message, int code, string detail)
    {
        await RaiseErrorAsync(message, code, detail).ConfigureAwait(false);
    }

    public async Task FireErrorAsync(string message, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        await RaiseErrorAsync(message, code, status, remotePath, localPath, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The channel's stderr data goes to the listener; the channel argument is not used.
    /// </summary>
    public async Task SendBytesAsync(string text, SshChannel2 channel, byte[] data)
    {
        await RaiseStderrAsync(text, data).ConfigureAwait(false);
    }

    /// <summary>
    /// The channel's stdout data, the same way as SendBytesAsync; the channel argument is not
    /// used.
    /// </summary>
    public async Task SendPayloadAsync(string text, SshChannel2 channel, byte[] data)
    {
        await RaiseStdoutAsync(text, data).ConfigureAwait(false);
    }

    /// <summary>
    /// The argument order flips here: RaiseDirListAsync receives the entry first and the path
    /// second.
    /// </summary>
    public async Task FireDirListAsync(string path, FileEntry entry, CancellationToken cancelToken)
    {
        await RaiseDirListAsync(entry, path, cancelToken).ConfigureAwait(false);
    }

    public async Task FireEndTransferAsync(string name, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        await RaiseEndTransferAsync(name, code, status, remotePath, localPath, cancelToken).ConfigureAwait(false);
    }

    public async Task FireStartTransferAsync(string path, int chunkSize, string fileName, string destination, string checksum, string[] options, CancellationToken cancelToken)
    {
        await RaiseStartTransferAsync(path, chunkSize, fileName, destination, checksum, options, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the RaiseTransferAsync overload that has no results array or token, so the caller
    /// cannot read listener outcomes or cancel. FireTransferAsync below passes both.
    /// </summary>
    public async Task WriteRecordAsync(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data)
    {
        await RaiseTransferAsync(path, id, fileName, destination, checksum, offset, length, data).ConfigureAwait(false);
    }

    /// <summary>
    /// The results array is handed to the listener, so outcomes written to it are visible to the
    /// caller after the task completes.
    /// </summary>
    public async Task FireTransferAsync(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data, bool[] results, CancellationToken cancelToken)
    {
        await RaiseTransferAsync(path, id, fileName, destination, checksum, offset, length, data, results, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Raises an execute-complete notification through RaiseExecuteCompleteAsync and does no
    /// lookup; no cancellation token is passed.
    /// </summary>
    public async Task ResolveAddressAsync(string fileName, int code, string status, int flags)
    {
        await RaiseExecuteCompleteAsync(fileName, code, status, flags).ConfigureAwait(false);
    }

    public async Task FireDownloadCompleteAsync(string fileName, int code, string status, string remotePath, string localPath, string detail, CancellationToken cancelToken)
    {
        await RaiseDownloadCompleteAsync(fileName, code, status, remotePath, localPath, detail, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the arguments unchanged to OnUploadCompleteAsync; nothing is sent from here.
    /// </summary>
    public async Task SendSymlinkRequest(string uploadKey, int length, string fileName, string contentType, string hash, string location, CancellationToken cancelToken)
    {
        await OnUploadCompleteAsync(uploadKey, length, fileName, contentType, hash, location, cancelToken).ConfigureAwait(false);
    }

    public async Task FireAppendResultAsync(string fileName, int code, string name, string remotePath, string localPath, string description, CancellationToken cancelToken)
    {
        await RaiseAppendCompleteAsync(fileName, code, name, remotePath, localPath, description, cancelToken).ConfigureAwait(false);
    }

    public async Task FireCreateFileCompleteAsync(string fileName, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        await RaiseCreateFileCompleteAsync(fileName, code, status, remotePath, localPath, cancelToken).ConfigureAwait(false);
    }

    public async Task FireDeleteFileCompleteAsync(string fileName, int code, string status, string remotePath, string localPath, CancellationToken cancelToken)
    {
        await RaiseDeleteFileCompleteAsync(fileName, code, status, remotePath, localPath, cancelToken).ConfigureAwait(false);
    }

    public async Task FireDirListCompleteAsync(string path, int depth, string filter, string sortOrder, CancellationToken cancelToken)
    {
        await RaiseListDirectoryCompleteAsync(path, depth, filter, sortOrder, cancelToken).ConfigureAwait(false);
    }

    public async Task FireMakeDirectoryCompleteAsync(string path, int mode, string description, string label, CancellationToken cancelToken)
    {
        await RaiseMakeDirectoryCompleteAsync(path, mode, description, label, cancelToken).ConfigureAwait(false);
    }

    public async Task FireRemoveDirectoryCompleteAsync(string path, int depth, string pattern, string option, string context, CancellationToken cancelToken)
    {
        await RaiseRemoveDirectoryCompleteAsync(path, depth, pattern, option, context, cancelToken).ConfigureAwait(false);
    }

    public async Task FireRenameFileCompleteAsync(string sourcePath, int flags, string sourceName, string targetPath, string targetName, string context, CancellationToken cancelToken)
    {
        await RaiseRenameFileCompleteAsync(sourcePath, flags, sourceName, targetPath, targetName, context, cancelToken).ConfigureAwait(false);
    }

    public async Task FireUpdateFileAttributesCompleteAsync(string path, int attributes, string modifiedTime, string createdTime, string accessedTime, CancellationToken cancelToken)
    {
        await RaiseUpdateFileAttributesCompleteAsync(path, attributes, modifiedTime, createdTime, accessedTime, cancelToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Returns the ResetAsync2 task directly, without async, so any failure surfaces through that
    /// returned task.
    /// </summary>
    public override Task WaitForReady()
	{
		return ResetAsync2();
	}

	/// <summary>
	/// A nested struct cannot write base.X on its owner. These wrappers therefore let code that
	/// holds only a FileTransferClient reach the base LoginAsync, ReadHostIdentityAsync, CloseAsync
	/// and ShutdownAsync. DebuggerHidden keeps the debugger from stepping into them.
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


    [StructLayout(LayoutKind.Auto)]
    private struct OpenChannelStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// -1 while running, 0 while suspended on the log write, -2 once finished.
        /// </summary>
        public int state;

        public AsyncTaskMethodBuilder<UploadSession> builder;

        public FileTransferClient owner;

        /// <summary>
        /// Selects the session type in MoveNext: 0 terminal, 1 command, 2 SCP, 3 SFTP.
        /// </summary>
        public int channelKind;

        /// <summary>
        /// Kept as a field rather than a local, so the claimed slot survives the suspension on the
        /// log write and is still known when the session is built.
        /// </summary>
        private int channelIndex;

        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            // Any state other than 0 starts from the beginning: find a slot and begin logging.
            // State 0 resumes after the log task has finished.
            int currentState = state;
            FileTransferClient client = owner;
            UploadSession result;
            try
            {
                ConfiguredTaskAwaitable.ConfiguredTaskAwaiter logAwaiter;
                if (currentState != 0)
                {
                    channelIndex = client.nextChannelIndex;
                    // Probes slots from nextChannelIndex and wraps with modulo GetMaxChannels.
                    // Example with a maximum of 4 and nextChannelIndex 3: slots 3 and 0 are taken
                    // and 1 is free, so the loop stops at 1. Coming back to the starting slot
                    // means every slot was tried, and error 1020 is thrown.
                    while (CollectionHelper.Get(client.channels, channelIndex.ToString() ?? "") != null)
                    {
                        channelIndex = (channelIndex + 1) % client.GetMaxChannels();
                        if (channelIndex == client.nextChannelIndex)
                        {
                            throw new SshException(1020, "No channels available.");
                        }
                    }
                    // Stores the claimed slot itself, not the one after it. The next open
                    // therefore starts on this occupied slot and steps past it in the loop.
                    client.nextChannelIndex = channelIndex;
                    logAwaiter = client.LogAsync("Attempting to open \"session\" channel [" + channelIndex + "].").ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                    // If the log write is still pending, state 0 and the awaiter are saved in
                    // fields and MoveNext returns. The builder calls MoveNext again when the write
                    // completes.
                    if (!logAwaiter.IsCompleted)
                    {
                        int awaitingState = 0;
                        currentState = awaitingState;
                        state = awaitingState;
                        awaiter = logAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref logAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    logAwaiter = awaiter;
                    awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                    // Back to -1 (running) after resuming. The stored awaiter is cleared so the
                    // struct no longer holds the finished task.
                    int runningState = -1;
                    currentState = runningState;
                    state = runningState;
                }
                // Rethrows any exception from the log write, which the catch below hands to the
                // builder.
                logAwaiter.GetResult();
                UploadSession session = null;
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
                // The window size and maximum packet size come from the client and are applied
                // before the session is added to channels, so the session only appears there once
                // it is set up.
                session.SetLocalWindow(channelIndex, client.GetWindowSize(), client.GetMaxPacketSize());
                // The slot number as a string is the key the probe loop checks, so this marks the
                // slot as occupied for later opens.
                CollectionHelper.Add(client.channels, $"{channelIndex}", session);
                result = session;
            }
            catch (System.Exception exception)
            {
                // -2 marks completion on the failure path and on the success path alike, so the
                // machine is never resumed again.
                state = -2;
                builder.SetException(exception);
                return;
            }
            state = -2;
            builder.SetResult(result);
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine([ByteAnnotations.ByteArrayAttribute((byte)1)] IAsyncStateMachine stateMachine)
        {
            // Passes the boxed machine to the builder so that later continuations run on that
            // copy.
            builder.SetStateMachine(stateMachine);
        }
    }


    [StructLayout(LayoutKind.Auto)]
    private partial struct ForwardStringStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Besides state, resumePoint and awaitedObject, there is one field for each session kind
        /// plus a generic channel. There is also a separate awaiter for each awaited result type:
        /// none, string, UploadSession, bool and FileInfoRecord.
        /// </summary>
        public int state;

        public AsyncTaskMethodBuilder<string> Builder;

        public FileTransferClient owner;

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
