/*
 * Holds the state of an SFTP client session built on an SSH session base, and routes each file
 * operation one of two ways: to the helper held in entry when remote mode is set, or to a numbered
 * command passed through ReadStatusAsync to _SendCommandAsyncCore. The constructor and LoginAsync
 * both call ResetState, which returns counters, buffers, paths and flags to defaults, closes any
 * attached local streams and reapplies the blocking, single-channel, buffer-size and charset
 * settings. The connection-state queries and the path separator are read under stateLock.
 * FormatPacketLog turns a raw SFTP packet into one log line, with an optional hex dump. The chunk
 * read and upload methods await AddChannelAsync before they use entry whenever entry is null or
 * the session is canceled.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
		internal partial class SftpSession2: SshSession3, ISftpRequestSender
	{
		public const int ReadAccess = 1;
		public const int WriteAccess = 2;
		public const int AppendAccess = 3;
		/// <summary>
		/// Comma-separated hash algorithm names; the NoMd5 list is the same list with md5 dropped.
		/// </summary>
		public const string HashAlgorithmList = "sha256,sha224,sha384,sha512,sha1,md5";
		public const string HashAlgorithmListNoMd5 = "sha256,sha224,sha384,sha512,sha1";
		/// <summary>
		/// Only 0 and this value pass SetTransferMode, whose error message names the two modes
		/// binary and ASCII.
		/// </summary>
		public const int TransferModeAscii = 1;
		/// <summary>
		/// Codes held in connectionState. IsIdle and IsDisconnected test for 0, and IsTerminal
		/// tests the literals 3, 4 and 8 (Opening, Transferring, Reconnecting), so renumbering
		/// these constants would not change those checks.
		/// </summary>
		private const int Idle = 0;
		private const int Connecting = 1;
		private const int Authenticating = 2;
		private const int Opening = 3;
		private const int Transferring = 4;
		private const int Closing = 5;
		private const int Failed = 6;
		private const int Paused = 7;
		private const int Reconnecting = 8;
		private const int Finished = 9;
		private const int Aborted = 10;
		private const int MaxRetryCount = 0x4;
		public int RequestCounter;
		private int transferMode;
		private bool isAborted;
		private bool isClosing;
		private bool isPaused;
		private int pendingRequests;
		private int errorCount;
		private int connectionState;
		private SshChannel2 currentTransfer;
		/// <summary>
		/// Same value GetDefaultSeparator returns; directorySeparator itself starts empty and gets
		/// this value through InitializePathSeparator.
		/// </summary>
		private const string PathSeparator = ".";
		private LocalFileStream controlStream;
		private LocalFileStream dataStream;
		private long bytesDone;
		private long bytesTotal;
		private int maxPacketSize;
		/// <summary>
		/// ResetState nulls this and then allocates it as four bytes again near its end.
		/// </summary>
		private byte[] lengthBuffer;
		private int readCursor;
		private int bufferEnd;
		/// <summary>
		/// Sized by SetBufferSize, never directly; each call there replaces the array and drops its
		/// contents.
		/// </summary>
		private byte[] sendBuffer;
		private int pendingBytes;
		private AlgorithmList outgoingPacket = new AlgorithmList();
		private int retryCount;
		private int requestId;
		private WrappingRange requestBuffer = new WrappingRange();
		private byte[] emptyBytes = LicenseChecker._gtC;
		private FileInfoRecord cachedInfo;
		private bool isTracing = false;
		private bool isWriteEnabled = false;
		private string handleText = "";
		private AlgorithmList responsePacket = new AlgorithmList();
		private bool useUtf8 = true;
		private bool isReadingAhead = false;
		private int maxOutstanding = 32;
		private byte[] remoteEncodedPath = LicenseChecker._SUA;
		private byte[] localEncodedPath = LicenseChecker._coc;
		private bool isCompressed = false;
		private long length;
		private long writeOffset;
		private long lastOffset;
		private SftpSession entry;
		private bool isFileOpen = false;
		private bool isDirty = false;
		private bool isRemoteMode = false;
		private ProtocolException lastError;
		private bool isCanceled = false;
		private bool isRetrying = false;
		private bool isSeekable;
		private bool isVersionNegotiated = true;
		/// <summary>
		/// ResetState restores this from TransferModeAscii, which also equals 1.
		/// </summary>
		private int connectionCount = 1;
		private bool isReadable;
		private long localSize;
		private long localOffsetStart;
		private FileInfoRecord defaultAttributes;
		private ChannelHost channelHost;
		private AlgorithmList scratchPacket = new AlgorithmList();
		private int retryLimit = 5;
		private int waitSeconds = 1;
		/// <summary>
		/// ResetState does not restore this, so a value set before LoginAsync is still in force
		/// after it.
		/// </summary>
		private int operationTimeoutMs = 2000;
		private string[] supportedExtensions = new string[0];
		private string lastCommand = "";
		private int protocolVersion = 3;
		private string directorySeparator = "";
		private bool isNotifyEnabled = true;
		private string localDirectory = "";
		private string remoteDirectory = "";
		private string currentFileName = "";
		private string pendingCommand = "";
		/// <summary>
		/// Newline-separated shell commands that exec the first executable sftp-server at two fixed
		/// paths, falling back to an sftp-server found on the search path.
		/// </summary>
		private string sftpServerLookupScript = "test -x /usr/lib/sftp-server && exec /usr/lib/sftp-server\ntest -x /usr/local/lib/sftp-server && exec /usr/local/lib/sftp-server\nexec sftp-server";
		private bool preserveTimes = true;
		private bool isFileCheckEnabled = true;
		private bool directoryMode = true;
		private bool isChecksumEnabled = true;
		private string serverSoftware = "";
		/// <summary>
		/// Extension name to value map read by the Supports methods, which compare the stored value
		/// as a string.
		/// </summary>
		private Hashtable serverExtensions = new Hashtable();
		

		public SftpSession2(object host, object context):base(host, context)
		{
			// Any other host type leaves channelHost unchanged, so it stays null on construction.
			if (host is ChannelHost) {
				channelHost = (ChannelHost)host;
			}
	
			// ResetState blanks directorySeparator, so InitializePathSeparator has to run after it
			// or the separator would stay empty.
			ResetState();
			InitializePathSeparator();
			SetLogSshPackets(false);
		}

		/// <summary>
		/// Returns the session to defaults. It first clears fields, then closes the attached
		/// streams, then allocates lengthBuffer and reapplies the channel settings. The packet
		/// lists are replaced with new instances, while requestBuffer is cleared in place.
		/// isRemoteMode, entry, channelHost, lastError and operationTimeoutMs are not touched.
		/// </summary>
		private void ResetState()
		{
			RequestCounter = (int)0;
			this.protocolVersion = 3;
			this.transferMode = (int)0;
			this.isAborted = false;
			this.isClosing = false;
			this.isPaused = false;
			this.pendingRequests = (int)0;
			this.errorCount = (int)0;
			this.connectionState = (int)0;
			this.currentTransfer = null;
			this.isNotifyEnabled = true;
			this.directorySeparator = "";
			this.localDirectory = "";
			this.remoteDirectory = "";
			this.currentFileName = "";
			this.preserveTimes = true;
			this.bytesDone = 0;
			this.bytesTotal = 0;
			// This 0 and the null sendBuffer below are temporary; SetBufferSize at the end of this
			// method sets both again.
			this.maxPacketSize = (int)0;		
			this.length = 0;
			this.writeOffset = 0;
			this.lastOffset = 0;
			this.lengthBuffer = null;
			this.readCursor = (int)0;
			this.bufferEnd = (int)0;
			this.sendBuffer = null;
			this.pendingBytes = (int)0;
			this.outgoingPacket = new AlgorithmList();
			this.retryCount = (int)0;
			this.requestId = (int)0;
			this.requestBuffer.Clear();
			this.emptyBytes = LicenseChecker._gtC;
			this.cachedInfo = null;
			this.handleText = "";
			this.responsePacket = new AlgorithmList();
			this.isTracing = false;
			this.isWriteEnabled = false;
			this.useUtf8 = true;
			this.isReadingAhead = false;
			this.maxOutstanding = (int) 32;
			this.remoteEncodedPath = LicenseChecker._SUA;
			this.localEncodedPath = LicenseChecker._coc;
			this.isCompressed = false;
			this.isVersionNegotiated = true;
			this.connectionCount = (int)TransferModeAscii;
			this.scratchPacket = new AlgorithmList();
			this.retryLimit = (int) 5;
			this.waitSeconds = (int) 1;
			this.supportedExtensions = new string[]{ };
			this.lastCommand = "";
			// Only IOException from Close is swallowed, so the field is still nulled and the reset
			// goes on; any other exception escapes ResetState.
			if (controlStream != null) {
				try {
					controlStream.Close();
				} catch (System.IO.IOException) { }
				controlStream = null;
			}
			if (dataStream != null) {
				try {
					dataStream.Close();
				} catch (System.IO.IOException) { }
				dataStream = null;
			}
			this.lengthBuffer = new byte[4];
			SetBlocking(true);
			SetSingleChannel(true);
			// 32768 is inside the clamp range, so maxPacketSize becomes 32768 and sendBuffer
			// max(32768 + 256, 32768) = 33024 bytes. Any buffer size set before LoginAsync is
			// overwritten here.
			SetBufferSize((int) (32768));
			SetCharset("UTF-8");
			
			SetReceiveBufferSize(DefaultReceiveBufferSize);
		}

		private async Task InitializeAsync()
		{
			await ResetSessionAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Same ChannelHost check as the constructor; a host of another type keeps the previous
		/// channelHost.
		/// </summary>
		public override void AttachContext(object host)
		{
			if (host is ChannelHost) {
				channelHost = (ChannelHost)host;
			}
			base.AttachContext(host);
		}

		public async Task ReadChunkAsync(int id)
		{
			await ReadStatusAsync(id).ConfigureAwait(false);
		}

		public int GetConnectionState()
		{			return this.connectionState;
		}

		public void SetRemoteDirectory(string value)
		{			this.remoteDirectory = value;
		}

		public string GetRemoteDirectory()
		{			return this.remoteDirectory;
		}

		public AlgorithmList GetResponsePacket()
		{			return this.responsePacket;
		}

		public bool IsIdle()
		{			return (this.connectionState == 0);
		}

		public void SetPreserveTimes(bool value)
		{			this.preserveTimes = value;
		}

		public bool GetPreserveTimes()
		{			return this.preserveTimes;
		}

		/// <summary>
		/// Clamps value to 4096..131072, then sizes sendBuffer as the larger of packet size plus
		/// 256 and 32768. Examples: 1000 gives 4096 and a 32768-byte buffer; 200000 gives 131072
		/// and a 131328-byte buffer.
		/// </summary>
		public void SetBufferSize(int value)
		{			this.maxPacketSize = Math.Max((int) 4096, Math.Min(value, (int) 131072));
			int capacity = Math.Max(( this.maxPacketSize + (4*64)),(4*8192));
			this.sendBuffer = new byte[capacity];
		}

		public int GetBufferSize()
		{			return this.maxPacketSize;
		}

		private string GetLocalPath()
		{			return ByteArrayUtil.GetString(this.localEncodedPath);
		}

		private void SetLocalPath(string value)
		{			this.localEncodedPath = ByteArrayUtil.GetBytes(value);
		}

		private string GetRemotePath()
		{			return ByteArrayUtil.GetString(this.remoteEncodedPath);
		}

		private void SetRemotePath(string value)
		{			this.remoteEncodedPath = ByteArrayUtil.GetBytes(value);
		}

		/// <summary>
		/// Throws ProtocolException 202 for any value other than 0 or 1, and leaves the current
		/// mode unchanged in that case.
		/// </summary>
		public void SetTransferMode(int value)
		{			if ((value != 0) && (value != TransferModeAscii)) {
				throw new ProtocolException(202, "TransferMode must be either tmBinary or tmASCII.");
			}
			this.transferMode = value;
		}

		public int GetTransferMode()
		{			return this.transferMode;
		}

		/// <summary>
		/// When entry is null only the local flag changes; entry does not pick the value up later
		/// from here.
		/// </summary>
		public void SetTracing(bool value)
		{			this.isTracing = value;
			
			if (this.entry != null) {
				this.entry.SetUseFastMode(value);
			}
		}

		public bool IsTracing()
		{			return this.isTracing;
		}

		public void SetCurrentFileName(string value)
		{			this.currentFileName = value;
		}

		public string GetCurrentFileName()
		{			return this.currentFileName;
		}

		/// <summary>
		/// In remote mode the value goes to entry as its target name and localDirectory is left as
		/// it was. Either way the cached FileInfoRecord is dropped. Remote mode needs a non-null
		/// entry.
		/// </summary>
		public void SetLocalDirectory(string value)
		{			if (this.isRemoteMode) {
				this.entry.SetTargetName(value);
			} else {
				this.localDirectory = value;
			}
			this.cachedInfo = null;
		}

		/// <summary>
		/// Mirrors SetLocalDirectory: in remote mode the value comes from entry, not from
		/// localDirectory.
		/// </summary>
		public string GetLocalDirectory()
		{			if (this.isRemoteMode) {
				return this.entry.GetTargetName();
			}
			return this.localDirectory;
		}

		public long GetBytesDone()
		{			return this.bytesDone;
		}

		public void SetBytesDone(long value)
		{			this.bytesDone = value;
		}

		public long GetBytesTotal()
		{			return this.bytesTotal;
		}

		public void SetBytesTotal(long value)
		{			this.bytesTotal = value;
		}

		public bool IsFileOpen()
		{			return this.isFileOpen;
		}

		public void SetFileOpen(bool value)
		{			this.isFileOpen = value;
		}

		public bool IsFileCheckEnabled()
		{			return this.isFileCheckEnabled;
		}

		public void SetFileCheckEnabled(bool value)
		{			this.isFileCheckEnabled = value;
		}

		public bool IsRemoteMode()
		{			return this.isRemoteMode;
		}

		public void SetRemoteMode(bool value)
		{			this.isRemoteMode = value;
		}

		/// <summary>
		/// Remote mode hands the path to entry. Otherwise the path is stored in remoteDirectory
		/// before command 11 is sent, the same store-then-send pattern CreateDirectoryAsync,
		/// ReadLinkAsync, RealPathAsync and StatPathAsync use with their own codes.
		/// </summary>
		public async Task ChangeDirectoryAsync(string path)
		{
			if (isRemoteMode) {
				await entry.ChangeRemoteDirectoryAsync(path).ConfigureAwait(false);
				return;
			}
			remoteDirectory = path;
			await ReadStatusAsync(11).ConfigureAwait(false);
		}


		public async Task ListDirectoryAsync(string name)
		{
			// Nothing is sent when the target equals the current path; an error of the change is cleared
			// and thrown to the caller.
			if (GetPathSeparator().Equals(name)) {
				return;
			}
			await ChangeDirectoryAsync(name).ConfigureAwait(false);
			// The error is read from lastError after the change finishes, and cleared before it is
			// thrown so later calls do not see it again.
			ProtocolException error = GetLastError();
			if (error != null) {
				SetLastError(null);
				throw error;
			}
		}

		private string GetDefaultSeparator()
		{			return ".";		}

		private void InitializePathSeparator()
		{			this.directorySeparator = GetDefaultSeparator();		}

		/// <summary>
		/// Remote mode returns entry's base path without taking stateLock; local mode reads
		/// directorySeparator under the lock.
		/// </summary>
		public string GetPathSeparator()
		{			if (this.isRemoteMode) {
				return this.entry.GetBasePath();
			}

			lock (this.stateLock) {
				return this.directorySeparator;
			}
		}

		/// <summary>
		/// Same as ListDirectoryAsync, including skipping the call when name equals the current
		/// path and rethrowing a recorded error.
		/// </summary>
		public async Task StatAsync(string name)
		{
			await ListDirectoryAsync(name).ConfigureAwait(false);
		}

		public void SetNotifyEnabled(bool value)
		{			this.isNotifyEnabled = value;
		}

		public bool IsNotifyEnabled()
		{			return this.isNotifyEnabled;
		}

		public void SetLastError(ProtocolException value)
		{			this.lastError = value;
		}

		public ProtocolException GetLastError()
		{			return this.lastError;
		}

		public void SetOperationTimeout(int value)
		{			this.operationTimeoutMs = value;
		}

		public int GetOperationTimeout()
		{			return this.operationTimeoutMs;
		}

		/// <summary>
		/// Returns 0 when no entry is attached.
		/// </summary>
		public long GetRemoteSize()
		{			if (this.entry != null) {
				return this.entry.GetNextCacheCleanup();
			}
			return 0;
		}

		public FileInfoRecord GetAttributes()
		{			if (this.isRemoteMode) {
				return this.entry.GetCurrentItem();
			}
			return this.defaultAttributes;
		}

		/// <summary>
		/// ResetState runs only after the base login completes, so counters, buffers, streams and
		/// settings from before login are discarded.
		/// </summary>
		public override async Task LoginAsync()
		{
			await base.LoginAsync().ConfigureAwait(false);
			ResetState();
		}

		public async Task CloseSessionAsync()
		{
			await RequestCloseChannelAsync().ConfigureAwait(false);
		}

		public async Task FlushAsync2()
		{
			await FlushAsync().ConfigureAwait(false);
		}




		/// <summary>
		/// When entry exists it is connected first, using entry's base path plus key in remote mode
		/// and GetPathSeparator plus key otherwise; in remote mode both give the same prefix. The
		/// remote branch then needs entry to be non-null.
		/// </summary>
		public async Task CreateDirectoryAsync(string key)
		{
			if (entry != null) {
				await entry.ConnectAsync((isRemoteMode ? entry.GetBasePath() : GetPathSeparator()) + key).ConfigureAwait(false);
			}
			if (isRemoteMode) {
				entry.SetTargetName(key);
				await entry._1mB(false).ConfigureAwait(false);
				return;
			}
			remoteDirectory = key;
			await ReadStatusAsync(6).ConfigureAwait(false);
		}

		public async Task DisconnectAsync()
		{
			await ReadStatusAsync(3).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads a range of a remote file into the buffer (the component's DownloadRange) and
		/// returns the number of bytes read.
		/// </summary>
		public async Task<int> WriteChunkAsync(string name, string path, long offset, int count, byte[] buffer)
		{
			// Waits while another call opens the session channel, or opens it.
			if (entry == null || isCanceled) {
				await WaitForReplyAsync().ConfigureAwait(false);
			}
			// Returns the byte count entry reports; entry has to be set once the wait above
			// finishes.
			return await entry.ReadRangeAndWaitAsync(name, path, offset, count, buffer).ConfigureAwait(false);
		}

		public async Task SymlinkAsync(string channelKey)
		{
			await AllowIPAsyncAsync(channelKey).ConfigureAwait(false);
		}

		public override async Task ShutdownAsync2()
		{
			await base.ShutdownAsync2().ConfigureAwait(false);
		}

		public async Task ReadVersionAsync()
		{
			if (isRemoteMode) {
				await entry.BeginListDirectoryAsync(false).ConfigureAwait(false);
				return;
			}
			await ReadStatusAsync(8).ConfigureAwait(false);
		}

		protected internal override async Task CloseAsync()
		{
			await ReadExtensionsAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Logs at level 1 before sending command 26.
		/// </summary>
		public override async Task ResetAsync()
		{
			OnLog(1, "Starting SFTP logoff", InfoCategory);
			await ReadStatusAsync(26).ConfigureAwait(false);
		}

		public async Task ReadLinkAsync(string key)
		{
			if (isRemoteMode) {
				await entry.BeginCreateDirectoriesAsync(key, false).ConfigureAwait(false);
				return;
			}
			remoteDirectory = key;
			await ReadStatusAsync(9).ConfigureAwait(false);
		}

		public async Task RealPathAsync(string key)
		{
			if (isRemoteMode) {
				await entry.BeginRemoveDirectoryAsync(key, false).ConfigureAwait(false);
				return;
			}
			remoteDirectory = key;
			await ReadStatusAsync(10).ConfigureAwait(false);
		}

		public async Task StatPathAsync(string key)
		{
			if (isRemoteMode) {
				await entry.BeginRenameFileAsync(key, false).ConfigureAwait(false);
				return;
			}
			remoteDirectory = key;
			await ReadStatusAsync(7).ConfigureAwait(false);
		}

		/// <summary>
		/// Completes at once; the stream becomes controlStream, which ResetState later closes and
		/// clears.
		/// </summary>
		public Task AttachStreamAsync(LocalFileStream info)
		{
			controlStream = info;
			return Task.CompletedTask;
		}

		public async Task ResumeAsync()
		{
			await ReadStatusAsync(4).ConfigureAwait(false);
		}

		/// <summary>
		/// Same wait-then-delegate pattern as WriteChunkAsync; the write itself is done by entry.
		/// </summary>
		public async Task UploadChunkAsync(string folder, string fileName, long size, int mode, byte[] content)
		{
			if (entry == null || isCanceled) {
				await WaitForReplyAsync().ConfigureAwait(false);
			}
			await entry.BeginWriteAsync(folder, fileName, size, mode, content).ConfigureAwait(false);
		}

		/// <summary>
		/// Completes at once; the stream becomes dataStream, which ResetState later closes and
		/// clears.
		/// </summary>
		public Task DetachStreamAsync(LocalFileStream info)
		{
			dataStream = info;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Remote mode passes cachedInfo, which SetLocalDirectory sets to null. Local mode sends
		/// command 12 through ReadChunkAsync.
		/// </summary>
		public async Task NegotiateAsync()
		{
			if (isRemoteMode) {
				await entry.BeginSetAttributesAsync(cachedInfo, false).ConfigureAwait(false);
				return;
			}
			await ReadChunkAsync(12).ConfigureAwait(false);
		}

		/// <summary>
		/// Queues the pair under stateLock and sends nothing; each call adds two more items, and
		/// they stay until ReloadAsync clears the list.
		/// </summary>
		public Task RenameFileAsync(string oldName, string newName)
		{
			// The remote name goes in first, then the local one: consumers read index 0 as the remote
			// name and index 1 as the local name.
			lock (stateLock) {
				scratchPacket.Add(newName);
				scratchPacket.Add(oldName);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Empties the name pairs queued by RenameFileAsync, under the same lock.
		/// </summary>
		public Task ReloadAsync()
		{
			lock (stateLock) {
				scratchPacket.Clear();
			}
			return Task.CompletedTask;
		}

		public async Task ReadCommandAsync()
		{
			if (entry != null) {
				await entry.CompleteAsync().ConfigureAwait(false);
			}
		}

		public async Task<bool> IsSupportedAsync()
		{
			return await ProbeAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// A missing extension gives false; only the exact string "1" gives true.
		/// </summary>
		public bool SupportsCopyData()
		{			string value = (string)CollectionHelper.Get(this.serverExtensions, "copy-data");
			return ((value != null) && (value.Equals("1")));
		}

		public bool SupportsCopyFile()
		{			string value = (string)CollectionHelper.Get(this.serverExtensions, "copy-file");
			return ((value != null) && (value.Equals("1")));
		}

		/// <summary>
		/// Unlike the other checks, this one needs the exact value "2".
		/// </summary>
		public bool SupportsStatVfs()
		{			string value = (string)CollectionHelper.Get(this.serverExtensions, "statvfs@openssh.com");
			return ((value != null) && (value.Equals("2")));
		}

		public bool SupportsCheckFile()
		{			string value = (string)CollectionHelper.Get(this.serverExtensions, "check-file");
			return ((value != null) && (value.Equals("1")));
		}


		protected internal override async Task<string> ReadHostIdentityAsync(OptionReader options)
		{
			return await ConfigAsync(options).ConfigureAwait(false);
		}

		/// <summary>
		/// Builds one log line. Outgoing packets are read starting 4 bytes in and incoming ones
		/// from byte 0, so the type byte sits at that offset. The type number is padded so names
		/// line up: 5 gives "(5)  : ", 12 gives "(12) : ", 101 gives "(101): ". An unlisted type
		/// keeps "------".
		/// </summary>
		public static string FormatPacketLog(ReplyMessage packet, bool outgoing, bool includeDump, bool includeData)
		{			StringAccumulator text = new StringAccumulator();
			text.Append("[SFTP] ");
			text.Append(outgoing ? "Outgoing" : "Incoming");
			text.Append(" packet type ");
			int offset = outgoing ? 4 : 0;
			string typeName = "------";
			int packetType = packet.GetByteAt(offset) & 255;
			text.Append("(" + packetType.ToString() + ")");
			text.Append((packetType >= 100 ? ": " : packetType >= 10 ? " : " : "  : "));
			switch (packetType) {
				case 1:
					typeName = "SSH_FXP_INIT";
					break;
				case 2:
					typeName = "SSH_FXP_VERSION";
					break;
				case 3:
					typeName = "SSH_FXP_OPEN";
					break;
				case 4:
					typeName = "SSH_FXP_CLOSE";
					break;
				case 5:
					typeName = "SSH_FXP_READ";
					break;
				case 6:
					typeName = "SSH_FXP_WRITE";
					break;
				case 7:
					typeName = "SSH_FXP_LSTAT";
					break;
				case 8:
					typeName = "SSH_FXP_FSTAT";
					break;
				case 9:
					typeName = "SSH_FXP_SETSTAT";
					break;
				case 10:
					typeName = "SSH_FXP_FSETSTAT";
					break;
				case 11:
					typeName = "SSH_FXP_OPENDIR";
					break;
				case 12:
					typeName = "SSH_FXP_READDIR";
					break;
				case 13:
					typeName = "SSH_FXP_REMOVE";
					break;
				case 14:
					typeName = "SSH_FXP_MKDIR";
					break;
				case 15:
					typeName = "SSH_FXP_RMDIR";
					break;
				case 16:
					typeName = "SSH_FXP_REALPATH";
					break;
				case 17:
					typeName = "SSH_FXP_STAT";
					break;
				case 18:
					typeName = "SSH_FXP_RENAME";
					break;
				case 19:
					typeName = "SSH_FXP_READLINK";
					break;
				case 20:
					typeName = "SSH_FXP_SYMLINK";
					break;
				case 101:
					typeName = "SSH_FXP_STATUS";
					break;
				case 102:
					typeName = "SSH_FXP_HANDLE";
					break;
				case 103:
					typeName = "SSH_FXP_DATA";
					break;
				case 104:
					typeName = "SSH_FXP_NAME";
					break;
				case 105:
					typeName = "SSH_FXP_ATTRS";
					break;
				case 200:
					typeName = "SSH_FXP_EXTENDED";
					break;
				case 201:
					typeName = "SSH_FXP_EXTENDED_REPLY";
					break;
			}
			text.Append(typeName);
			ReplyMessage reader = new ReplyMessage(packet.ToArray());
			reader.ReadRaw(offset);
			// Types 1 and 2 carry no request id after the type byte, so the id is printed for
			// every other type.
			if ((packet.GetByteAt(offset) != 1) && (packet.GetByteAt(offset) != 2)) {
				text.Append(", RequestId: " + packet.GetInt32At(offset + 1).ToString());
			}

			// Size counts from the type byte, so an outgoing packet's 4 leading bytes are left
			// out.
			text.Append(", Size: " + (packet.GetLength() - offset).ToString());
			long dataLength = 0;
			long position = 0;
			byte[] handle = LicenseChecker._gtC;
			// reader has already skipped the offset bytes; each case reads past the type byte and
			// request id before its own fields. Types not listed add nothing beyond the header.
			switch (packet.GetByteAt(offset)) {
				case 0x5:
					reader.ReadByteValue();
					reader.ReadInt32();
					handle = reader.ReadBlob();
					position = reader.ReadInt64();
					// The mask reads the length as unsigned, so 0xFFFFFFFF prints as 4294967295
					// instead of -1.
					dataLength = reader.ReadInt32() & 0xffffffffL;
					text.Append(" (Offset=" + position.ToString() + " Len=" + dataLength.ToString() + " Handle=" + ByteArrayUtil.ToHexString(handle) + ")");
					break;
				case 0x6:
					reader.ReadByteValue();
					reader.ReadInt32();
					handle = reader.ReadBlob();
					position = reader.ReadInt64();
					dataLength = reader.ReadInt32() & 0xffffffffL;
					text.Append(" (Offset=" + position.ToString() + " Len=" + dataLength.ToString() + " Handle=" + ByteArrayUtil.ToHexString(handle) + ")");
					// Write and data packets carry file content, so their hex dump is dropped
					// unless includeData is set.
					if (includeData == false) {
						includeDump = false;
					}

					break;
				case 0x11:
					reader.ReadByteValue();
					reader.ReadInt32();
					text.Append(" (Path=" + reader.ReadString("UTF-8") + ")");
					break;
				case 0x7:
					reader.ReadByteValue();
					reader.ReadInt32();
					text.Append(" (Path=" + reader.ReadString("UTF-8") + ")");
					break;
				case 0x67:
					reader.ReadByteValue();
					reader.ReadInt32();
					text.Append(" (Len=" + reader.ReadInt32().ToString() + ")");
					if (includeData == false) {
						includeDump = false;
					}

					break;
				case 0x66:
					reader.ReadByteValue();
					reader.ReadInt32();
					handle = reader.ReadBlob();
					text.Append(" (Handle=" + ByteArrayUtil.ToHexString(handle) + ")");
					break;
				case 0x3:
					reader.ReadByteValue();
					reader.ReadInt32();
					text.Append(" (Path=" + reader.ReadString("UTF-8") + ")");
					break;
				case 0x4:
					reader.ReadByteValue();
					reader.ReadInt32();
					handle = reader.ReadBlob();
					text.Append(" (Handle=" + ByteArrayUtil.ToHexString(handle) + ")");
					break;
			}
			// The dump covers the packet from the type byte to its end.
			if (includeDump) {
				PlatformKeyContainer dump = new PlatformKeyContainer();
				dump.Append(LineEnding);
				dump.AppendHexDump(packet.GetRange(offset, packet.GetLength() - offset));
				text.Append(dump.ToText());
			}
			return text.Build();
		}

		public async Task ProcessPacketAsync(ReplyMessage packet, bool verbose)
		{
			await InfoAsync(packet, verbose).ConfigureAwait(false);
		}

		private void SetDirectorySeparator(string value)
		{			this.directorySeparator = value;
		}

		/// <summary>
		/// Each state query here reads under the shared stateLock lock so it sees a value consistent
		/// with writers that hold the same lock.
		/// </summary>
		private bool IsClosingOrAborted()
		{			lock (this.stateLock) {
				return (this.isAborted || this.isClosing);
			}
		}

		/// <summary>
		/// True for states 3, 4 and 8, which the constants name Opening, Transferring and
		/// Reconnecting.
		/// </summary>
		private bool IsTerminal()
		{			lock (this.stateLock) {
				return ((this.connectionState == 3) || (this.connectionState == 4) || (this.connectionState == 8));
			}
		}

		private bool IsDisconnected()
		{			lock (this.stateLock) {
				return (this.connectionState == 0);
			}
		}

		internal override async Task ProcessQueueAsync()
		{
			await ConnectLoopAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Called by WriteChunkAsync and UploadChunkAsync when entry is null or the session is
		/// canceled.
		/// </summary>
		private async Task WaitForReplyAsync()
		{
			await AddChannelAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Every numbered operation in this class ends here: 3, 4, 6, 7, 8, 9, 10, 11, 26, and 12
		/// by way of ReadChunkAsync. The parameter carries that code despite its name.
		/// </summary>
		private async Task ReadStatusAsync(int count)
		{
			await _SendCommandAsyncCore(count).ConfigureAwait(false);
		}
	}
}
