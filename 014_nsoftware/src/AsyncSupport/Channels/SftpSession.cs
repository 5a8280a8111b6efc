using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names the SftpSession.N parts use for the fields and methods SftpSession.cs declares
	/// under other names (matched through the sync twin AeadCiphers.SftpSession: the setters and
	/// getters stand in the same order, the .N methods align with the twin's token by token).
	/// </summary>
	partial class SftpSession
	{
		private bool isAsyncReadEnabled { get { return _useFastMode; } set { _useFastMode = value; } }
		private bool isWriteBufferEnabled { get { return _keepAlive; } set { _keepAlive = value; } }
		private int status { get { return _status; } set { _status = value; } }
		private int maxPacketSize { get { return _priority; } set { _priority = value; } }
		private int bufferSize { get { return _bufferSize; } set { _bufferSize = value; } }
		private bool isClosed { get { return _inReceive; } set { _inReceive = value; } }
		private int retryCount { get { return _receiveIndex; } set { _receiveIndex = value; } }
		private object syncRoot { get { return _syncRoot; } set { _syncRoot = value; } }
		private bool hasHeader { get { return _closing; } set { _closing = value; } }
		private int headerVersion { get { return NegotiatedVersion; } set { NegotiatedVersion = value; } }
		private ISftpOperations fileItem { get { return Channel; } set { Channel = value; } }
		private ISftpRequestSender encodingSettings { get { return _requestSender; } set { _requestSender = value; } }
		private bool isHandshakeComplete { get { return _useEncryption; } set { _useEncryption = value; } }
		private bool disableCrc { get { return _disableCrc; } set { _disableCrc = value; } }
		private bool disableSignature { get { return _disableSignature; } set { _disableSignature = value; } }
		private long connectionTimeoutTicks { get { return _startPosition; } set { _startPosition = value; } }
		private long maxTransferLength { get { return _totalSize; } set { _totalSize = value; } }
		private FileInfoRecord currentItem { get { return _currentItem; } set { _currentItem = value; } }
		private CertificateModel.LocalFileStream keyExchangeInfo { get { return _primaryKey; } set { _primaryKey = value; } }
		private CertificateModel.LocalFileStream hostKeyInfo { get { return _secondaryKey; } set { _secondaryKey = value; } }
		private byte[] payload { get { return RemoteHandle; } set { RemoteHandle = value; } }
		private long totalBytes { get { return _totalBytes; } set { _totalBytes = value; } }
		private bool isTextMode { get { return _standalone; } set { _standalone = value; } }
		private int level { get { return MaxVersion; } set { MaxVersion = value; } }
		private byte[] inputHeader { get { return _inputHeader; } set { _inputHeader = value; } }
		private byte[] newLineBytes { get { return LineEnding; } set { LineEnding = value; } }
		private CertificateModel.AlgorithmList pendingTasks { get { return _transfers; } }
		private CertificateModel.AlgorithmList messageQueue { get { return _messages; } }
		private System.Collections.Hashtable entryCache { get { return _cache; } }
		private string label { get { return _currentPath; } set { _currentPath = value; } }
		private bool allowReuse { get { return _allowReuse; } set { _allowReuse = value; } }
		private bool allowRead { get { return _allowRead; } set { _allowRead = value; } }
		private int concurrency { get { return _mode; } set { _mode = value; } }
		private int chunkSize { get { return _chunkSize; } set { _chunkSize = value; } }
		private int maxAttempts { get { return _maxAttempts; } set { _maxAttempts = value; } }
		private string basePath { get { return _basePath; } set { _basePath = value; } }
		private string currentDirectory { get { return _targetName; } set { _targetName = value; } }
		private string clientVersionString { get { return _sourceName; } set { _sourceName = value; } }
		private string inputTag { get { return _inputTag; } set { _inputTag = value; } }
		private string hostName { get { return _outputTag; } set { _outputTag = value; } }
		private string userName { get { return _userName; } set { _userName = value; } }
		private string lastError { get { return _lastError; } set { _lastError = value; } }

		/// <summary>Incoming channel data is handed to HandleMessageAsync rather than queued.</summary>
		private bool Ready { get { return IsEnabled; } set { IsEnabled = value; } }

		private CancellationToken GetCancellationToken() { return GetSessionCancellationToken(); }
		private CancellationToken GetContext() { return GetSessionCancellationToken(); }
		private CancellationToken GetEventContext() { return GetSessionCancellationToken(); }

		/// <summary>The charset file names travel in: the session's.</summary>
		private string GetFileNameEncoding() { return GetSession() == null ? "UTF-8" : GetSession().GetEncoding(); }

		private void AddTask(TransferState task) { PushTransfer(task); }
		private void RemoveTask(TransferState task) { RemoveTransfer(task); }
		private TransferState GetTask(int index) { return GetTransfer(index); }
		private int GetTaskCount() { return GetTransferCount(); }

		private void CacheEntry(string key, bool isRead, byte[] data) { AddCacheEntry(key, isRead, data); }
		private byte[] FindCachedEntry(string key, bool isRead) { return GetCachedData(key, isRead); }
		private void RefreshCacheEntry(string key, bool isRead) { TouchCacheEntry(key, isRead); }
		private void ReleaseCacheReference(string key, bool isRead) { ReleaseCacheEntry(key, isRead); }
		private CertificateModel.AlgorithmList EvictStaleEntries() { return PurgeCache(); }

		/// <summary>Checks a reply's id, type and status (the arguments in the order the callers give them).</summary>
		private Task SendWithLabelAsync(Packet reply, int expectedType, int acceptedStatus, int requestId, string context) { return CheckResponseAsync(reply, context, requestId, expectedType, acceptedStatus); }
		private Task WaitForResponseAsync(int requestId, int code) { return SendStatusAsync(requestId, code); }
		private Task RemoveFileAsync(TransferState task) { return CloseRemoteHandleAsync(task); }
		private Task WriteBlockAsync(byte[] handle) { return SendBytesAsync(handle); }

		/// <summary>One pass over the queued replies and requests (the sync twin's Process).</summary>
		public override Task FinalizeAsync()
		{
			return KeepAliveAsync();
		}
	}
}
