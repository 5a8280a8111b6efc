using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of the multiplexing client (the sync half's SshTransferClient) that is not in the
	/// tree: its state, its construction, the starters of its hand-written state machines, the
	/// session notifications it overrides, and the names its .N parts and the channels call it by.
	/// </summary>
	internal partial class FileTransferClient
	{
		#region operation codes (the sync twin's StartOperation numbers)
		private const int CreateFileOp = 10;     // create file
		private const int CreateFileQueryOp = 11;       // create file, reply kept
		private const int DeleteFileOp = 12;     // delete file
		private const int DeleteFileQueryOp = 13;       // delete file, reply kept
		private const int RenameFileOp = 14;      // rename file
		private const int RenameFileQueryOp = 15;
		private const int CheckFileExistsOp = 16;   // check file exists
		private const int GetAttributesOp = 17;               // get attributes
		private const int UpdateAttributesOp = 18;                    // update attributes
		private const int UpdateAttributesQueryOp = 19;
		private const int MakeDirectoryOp = 20;              // make directory
		private const int MakeDirectoryQueryOp = 21;
		private const int RemoveDirectoryOp = 22;      // remove directory
		private const int RemoveDirectoryQueryOp = 23;
		private const int ListDirectoryVoidOp = 24;
		private const int ListDirectoryOp = 25;
		private const int SftpDownloadOp = 26;
		private const int SftpDownloadQueryOp = 27;
		private const int UploadOp = 28;                    // upload
		private const int UploadQueryOp = 29;
		private const int AppendOp = 30;       // append
		/// <summary>The status of an operation ended by a cancel.</summary>
		public const int OperationCanceledCode = 1040;
		#endregion

		#region state
		/// <summary>The channel the component works with: 0 shell, 1 command, 2 SCP, 3 SFTP.</summary>
		private int channelType;
		private ISftpEvents errorReporter;
		private TerminalSession execChannel;
		private CommandSession shellChannel;
		private ScpSession scpChannel;
		private SftpSession sftpChannel;
		/// <summary>The pending operations by id (each a Fragment naming its channel).</summary>
		private Hashtable operations = new Hashtable();
		/// <summary>The entries of the last SFTP listing.</summary>
		private AlgorithmList sessionInfo = new AlgorithmList();
		/// <summary>The IgnoreEntries names.</summary>
		private string[] args = new string[0];
		/// <summary>The answer of the last file-exists check.</summary>
		private bool isRunning;
		/// <summary>The attributes of the SFTP file (read or to be written).</summary>
		private FileInfoRecord handler;
		/// <summary>Whether the SCP transfer is being closed (a second close does nothing).</summary>
		private bool isOpen;
		/// <summary>Whether the SFTP channel is being interrupted (a second interrupt does nothing).</summary>
		private bool disconnectDone;
		private int operationCounter;
		#endregion

		public FileTransferClient(object owner, object context) : base(owner, context)
		{
			if (owner is ISftpEvents)
			{
				errorReporter = (ISftpEvents)owner;
			}
			// The four persistent channels take the first free channel indexes before any channel
			// an operation opens.
			execChannel = (TerminalSession)TaskHelper.RunSync(OpenChannelAsync(0));
			shellChannel = (CommandSession)TaskHelper.RunSync(OpenChannelAsync(1));
			scpChannel = (ScpSession)TaskHelper.RunSync(OpenChannelAsync(2));
			sftpChannel = (SftpSession)TaskHelper.RunSync(OpenChannelAsync(3));
		}

		#region names of the session's members
		/// <summary>The channel table of the session.</summary>
		private Hashtable channels { get { return Properties; } }
		private Hashtable activeSessions { get { return Properties; } }
		private Hashtable GetSessionTable() { return Properties; }
		/// <summary>The channel index the next channel search starts at.</summary>
		private int nextChannelIndex { get { return ReadTimeout; } set { ReadTimeout = value; } }
		private int GetWindowSize() { return GetMaxSendBuffer(); }
		private int GetMaxPacketSize() { return GetMaxReceiveBuffer(); }
		private CancellationToken CurrentCancellationToken() { return GetCancellationToken(); }
		private CancellationToken GetConnectionId() { return GetCancellationToken(); }
		private bool CanClose() { return IsConnected(); }
		/// <summary>CompleteWait.</summary>
		private void ReleaseStdIn() { SignalStateChanged(); }
		#endregion

		#region operations
		/// <summary>
		/// A new operation id on each call, made of the instance hash and a running counter, e.g.
		/// hash 1234 and third call give "1234.3" (GetServerBanner).
		/// </summary>
		public string GetCurrentPath()
		{
			operationCounter++;
			return GetHashCode().ToString() + "." + operationCounter.ToString();
		}

		/// <summary>IsClosing: whether the SCP transfer is being closed.</summary>
		public bool IsOpen() { return isOpen; }

		/// <summary>
		/// StartOperation: runs the operation of the code on its channel (the MoveNext of the
		/// machine is in FileTransferClient.ForwardStringStateMachine) and returns the id of an operation that goes on in
		/// the background, or "".
		/// </summary>
		private Task<string> WaitForOperationAsync(int operation, object argument)
		{
			ForwardStringStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder<string>.Create();
			machine.owner = this;
			machine.resumePoint = operation;
			machine.awaitedObject = argument;
			machine.state = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>CreateChannel: a new channel of the kind (0 shell, 1 command, 2 SCP, 3 SFTP) in the first free index.</summary>
		private Task<UploadSession> OpenChannelAsync(int channelKind)
		{
			OpenChannelStateMachine machine = default;
			machine.builder = AsyncTaskMethodBuilder<UploadSession>.Create();
			machine.owner = this;
			machine.channelKind = channelKind;
			machine.state = -1;
			machine.builder.Start(ref machine);
			return machine.builder.Task;
		}

		private string GetChannelTypeName(int type)
		{
			switch (type)
			{
				case 1:
					return "SExec";
				case 0:
					return "SShell";
				case 2:
					return "SCP";
				case 3:
					return "Sftp";
				default:
					return "Unknown";
			}
		}

		/// <summary>RequireChannelType: only the one channel type is accepted (-1 never matches).</summary>
		private void RequireChannelType(int required)
		{
			ValidateChannelTypes(required, -1);
		}

		/// <summary>RequireChannelTypes: error 1039 unless the channel type is one of the two.</summary>
		private void ValidateChannelTypes(int required, int alternative)
		{
			if (required != channelType && alternative != channelType)
			{
				string text = "This operation cannot be completed with the selected ChannelType. A channel of type '";
				text += GetChannelTypeName(required);
				if (alternative != -1)
				{
					text += "' or '";
					text += GetChannelTypeName(alternative);
				}
				text += "' is required but does not exist. Set ChannelType and try again.";
				throw new SshException(1039, text);
			}
		}

		/// <summary>AbortTransfer: the running SCP transfer is interrupted.</summary>
		private Task OpenChannelAsync() { return InterruptAsync(); }
		/// <summary>SendText (WriteText).</summary>
		private Task ReadAsync(string value) { return SetRemotePathAsync(value); }
		/// <summary>GetCurrentDirectory.</summary>
		private Task<string> ReadLineAsync() { return GetRemotePathAsync(); }
		/// <summary>CanAppend (CheckAppendable).</summary>
		private Task<bool> IsReadyAsync() { return CheckRunningAsync(); }
		/// <summary>CancelAllOperations.</summary>
		private Task DrainAsync() { return CancelAllAsync(); }
		/// <summary>DisposeChannels.</summary>
		private Task ResetAsync2() { return DispatchItemsAsync(); }
		/// <summary>RunCommand (ExecuteCommand).</summary>
		private Task UploadAsync(string command) { return EnsureConnectedAsync(command); }
		// The operations the settings of GetOrSetConfig start.
		private Task DisposeChannelAsync() { return DownloadAsync(); }
		private Task WaitForCloseAsync() { return ListDirectoryVoidAsync(); }
		private Task ReadToEndAsync() { return ValidateAttributesAsync(); }
		private Task StopAsync() { return ValidateTransferVoidAsync(); }

		/// <summary>CloseSession (the component's Interrupt): closes the SCP transfer or interrupts the SFTP channel once.</summary>
		public new Task ShutdownAsync() { return LockedRefreshAsync(); }
		#endregion

		#region the session's notifications (the sync twin's overrides)
		/// <summary>ResetSessionState.</summary>
		public override Task LoginAsync() { return InitializeChannelsAsync(); }
		/// <summary>GetOrSetConfig.</summary>
		protected internal override Task<string> ReadHostIdentityAsync(OptionReader options) { return ConfigAsync(options); }
		/// <summary>ResetKeyState: the persistent channels are registered again after the base reset.</summary>
		protected internal override Task CloseAsync() { return FlushAsync(); }
		/// <summary>NotifyChannelClosed.</summary>
		protected internal override Task DispatchCoreAsync(SshChannel2 channel, CancellationToken cancellationToken) { return CloseChannelAsync(channel.GetLabel(), channel); }
		/// <summary>NotifyChannelRequest: the channel's data.</summary>
		protected internal override Task InvokeWithResultAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken) { return ProcessChannelRequestAsync(channel.GetLabel(), channel, packet); }
		/// <summary>OnChannelExtendedData.</summary>
		protected internal override Task HandleExtendedDataAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken) { return RecoverChannelAsync(channel, packet); }
		/// <summary>NotifyChannelEvent: a request on the channel.</summary>
		protected internal override Task StreamItemAsync(SshChannel2 channel, string requestType, Packet packet, bool[] success, CancellationToken cancellationToken) { return ApplyChannelOptionsAsync(requestType, channel, packet, success); }
		/// <summary>OnCloseReceived: the Connected event.</summary>
		public override Task SendDisconnectAsync(int code, string description) { return RaiseConnectedAsync(code, description); }
		/// <summary>OnConnectionStatus.</summary>
		public override Task ConnectAsync(string connectionEvent, int code, string description, string detail, CancellationToken cancellationToken) { return RaiseConnectionStatusAsync(connectionEvent, code, description, cancellationToken); }
		/// <summary>OnDisconnectReceived: pending operations are cancelled, then the Disconnected event.</summary>
		public override Task OnErrorAsync(int code, string description) { return RaiseDisconnectedAsync(code, description); }
		#endregion
	}
}
