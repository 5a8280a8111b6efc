using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// Names the SFTP server session (CacheService) is called by, mapped to its operations the way
	/// the sync twin SftpSessionHandler maps them.
	/// </summary>
	partial class CacheService
	{
		/// <summary>
		/// Removes the file at path (the sync NotifyRemoteRemove, the thirteenth ISftpEvents
		/// operation; ISftpOperations and the REMOVE handler call it RemoveFileAsync).
		/// </summary>
		public virtual Task RemoveFileAsync(string path, int[] status, CancellationToken token)
		{
			return this.DeleteFileAsync(path, status);
		}

		Task ISftpOperations.RemoveFileAsync(string path, int[] status, CancellationToken token)
		{
			return this.RemoveFileAsync(path, status, token);
		}

		#region the session's notifications under the names its operations use
		// Each is the notification of the sync SftpSessionHandler operation the caller stands for.
		/// <summary>A path outside the home directory (RestrictUserToHomeDir): status 3 and an error.</summary>
		private Task PrepareDirectoryAsync(string path, int[] status) { return RejectOutsideHomeDirAsync(path, status); }
		/// <summary>DirCreate (the MKDIR operation).</summary>
		private Task WriteEntryAsync(string connectionId, string user, string path, FileInfoRecord attributes, bool beforeExec, int[] status) { return ForwardToHostAsync(connectionId, user, path, attributes, beforeExec, status); }
		/// <summary>DirList (the OPENDIR operation).</summary>
		private Task ApplyFilterCheckAsync(string connectionId, string user, string path, bool beforeExec, int[] status) { return FilterEntriesAsync(connectionId, user, path, beforeExec, status); }
		/// <summary>FileRemove (the REMOVE operation).</summary>
		private Task RemoveEntryAsync(string connectionId, string user, string path, bool beforeExec, int[] status) { return ForwardCallSevenAsync(connectionId, user, path, beforeExec, status); }
		/// <summary>FileClose (the CLOSE operation).</summary>
		private Task ResolvePathAsync(string connectionId, string user, string path, string handle, int[] status) { return ForwardCallFourAsync(connectionId, user, path, handle, status); }
		/// <summary>FileOpen (the OPEN operation).</summary>
		private Task ProcessBatchAsync(string connectionId, string user, string path, int desiredAccess, int flags, FileInfoRecord attributes, string[] handle, bool beforeExec, int[] status) { return ForwardCallFiveAsync(connectionId, user, path, desiredAccess, flags, attributes, handle, beforeExec, status); }
		/// <summary>FileWrite (the WRITE operation).</summary>
		private Task CopyEntryChunkAsync(string connectionId, string user, string handle, long offset, bool beforeExec, int[] status) { return CopyEntryAsync(connectionId, user, handle, offset, beforeExec, status); }
		/// <summary>GetAttributes (the STAT operations).</summary>
		private Task ProcessItemAsync(string connectionId, string user, string path, int flags, FileInfoRecord attributes, int[] status) { return ForwardCallTenAsync(connectionId, user, path, flags, attributes, status); }
		/// <summary>ResolvePath (the REALPATH operation).</summary>
		private Task ProcessEntryAsync(string connectionId, string user, string path, int control, string[] realPath, int[] status) { return ForwardCallElevenAsync(connectionId, user, path, control, realPath, status); }

		/// <summary>The server's Error event for this connection.</summary>
		private async Task FireErrorAsync(int code, string description, CancellationToken token)
		{
			if (host != null) await host.NotifyErrorAsync(GetConnectionId(), code, description).ConfigureAwait(false);
		}
		private Task ReportErrorAsync(int code, string description, CancellationToken token) { return FireErrorAsync(code, description, token); }
		private Task ReportErrorAsync(int code, string description, string languageTag) { return FireErrorAsync(code, description, GetCancellationToken()); }
		/// <summary>The language tag of a status reply (none).</summary>
		private string GetLanguageTag() { return ""; }
		/// <summary>The session's own disconnected notification, after its transfers are closed (CloseSessionAsync).</summary>
		private Task ForwardErrorAsync(int code, string description) { return base.ReportErrorAsync(code, description); }

		// A channel that is not the SFTP channel goes to the session (the sync twin's base calls).
		private Task ForwardSyncAsync(SshChannel2 channel, CancellationToken token) { return base.SendMessageAsync(channel, token); }
		private Task ForwardSyncOptionsAsync(SshChannel2 channel, Packet packet, CancellationToken token) { return base.SendPacketAsync(channel, packet, token); }
		private Task ForwardSyncRequestAsync(SshChannel2 channel, CancellationToken token) { return base.OnChannelOpenedAsync(channel, token); }

		/// <summary>Set when a DirList handler supplies entries (SetExtensions) during the listing check.</summary>
		private bool entriesChanged { get { return extensionsSet; } set { extensionsSet = value; } }
		#endregion

		#region state of the packet reader and the dispatcher (CacheService.PacketIO)
		private int _readState;
		private int _headerBytesRead;
		private readonly byte[] _headerBuffer = new byte[4];
		private int _packetLength;
		private byte[] _packetBuffer = new byte[0];
		private int _packetBytesRead;
		private readonly object _dispatchLock = new object();
		private bool _dispatching;
		#endregion

		#region state of the sender (SendBufferAsync): one packet goes out at a time
		private bool receiving;
		private readonly object receiveLock = new object();

		private partial struct ReceivedPacketStateMachine
		{
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public CacheService Owner;
			public Packet Buffer;
			private System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;
			private object PendingError;
			private int ResultSlot;
		}
		#endregion

		// The server-wide settings an SFTP server copies onto a new connection
		// (ServerEngine.CreateConnection), each the session setter SshServer.CreateConnection gives
		// the same value to.
		public void SetAltCertificates(CertificateModel.AlgorithmList keys) { SetSupportedKeys(keys); }
		public void SetCompressionAlgorithms(string[] names) { ApplyKexList(names); }
		public void SetEncryptionAlgorithms(string[] names) { ApplyCipherList(names); }
		public void SetKeyExchangeAlgorithms(string[] names) { ApplyMacList(names); }
		public void SetMacAlgorithms(string[] names) { ApplyHostKeyList(names); }
		public void SetPublicKeyAlgorithms(string[] names) { ApplyCompressionList(names); }
		public void SetPubKeyAuthSigAlgorithmsString(string value) { SetServerKeyList(value); }
		public void SetSendExtInfoCReply(bool value) { SetCompressionEnabled(value); }
		public void SetServerSSHVersion(string value) { SetRemoteVersion(value); }
		public void SetLogDebug(bool value) { SetIsStrictMode(value); }
		public void SetAuthenticationMethods(string value) { SetHostKeyAlgorithms(value); }
		public void SetKeyRenegotiationThreshold(long value) { SetSequenceNumber(value); }
		public void SetSSHKeepAliveInterval(int value) { SetKeepAliveInterval(value); }
		public void SetSSHKeepAliveCountMax(int value) { SetKeepAliveCountMax(value); }
		public void SetMaxPacketSize(int value) { SetMaxReceiveBuffer(value); }
		public void SetFireAuthRequestAfterSig(bool value) { SetIsKeyboardAuth(value); }
		public void SetIncreaseBufFast(bool value) { SetChannelFlag(value); }
		public void SetUseStrictKeyExchange(int value) { SetProtocolMajor(value); }
		public void SetMaskPublicKeys(bool value) { SetStrictKex(value); }
	}
}
