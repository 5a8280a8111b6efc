/*
 * Holds the settings and transfer bookkeeping for one SFTP-style upload session: paired getters
 * and setters over private fields, a receive buffer sized by ResizeWindow, a FIFO queue of
 * incoming packets, a cache of remote handles and a list of pending transfers. Queue requests look
 * up a cached handle by host, path and direction, take a reference on it, and put the new
 * TransferState at the front of the list. PurgeCache evicts unreferenced cache entries by expiry
 * time and cap. Additions to and removals from the queue and transfer list go through the lock
 * object _syncRoot, which may be shared with a parent session.
 */
namespace FileTransfer{
using System;
using CertificateModel;

internal partial class SftpSession: UploadSession {
public const int ModeNone2 = 0;
public const int ModeMaximum = 99;
public const int LevelOne = 1;
public const int LevelTwo = 2;
public const int LevelThree = 3;
public const int LevelDefault = 3;
public const int LevelFour = 4;
public const int LevelMax = 4;
public const int StepOne = 1;
public const int StepTwo = 2;
public const int ModeOne = 1;
public const int ModeTwo = 2;
public const int ModeThree = 3;
public const int ModeFour = 4;
public const int RankOne = 1;
public const int RankTwo = 2;
public const int RankThree = 3;
public const int RankFour = 4;
public const int RankFive = 5;
public const int TypeFive = 5;
public const int CodeFive = 5;
public const int CodeSix = 6;
public const int TypeSix = 6;
public const int SizeSix = 6;
public const int TypeSeven = 7;
public const int TypeEight = 8;
public const int TypeNine = 9;
public const int TypeTen = 10;
public const int TypeEleven = 11;
public const int CountFive = 5;
/// <summary>
/// Serves both as the cache size cap in PurgeCache and as the amount its expiry window grows on
/// each pass.
/// </summary>
public const int MaxCacheEntries = 500;
public const int MaxRetryDelay = 2000;
private bool _useFastMode;
private bool _keepAlive;
private int _status;
private int _priority;
private int _bufferSize;
private bool _inReceive;
private int _receiveIndex;
private object _syncRoot;
private long _nextCacheCleanup;
private int _headerBytesRead;
/// <summary>
/// Four-byte scratch array that Reset3 replaces along with the other read-progress fields.
/// </summary>
private byte[] _lengthBytes;
private int _readState;
private int _readOffset;
/// <summary>
/// Allocated by ResizeWindow; Reset3 nulls it and then ResizeWindow allocates it again.
/// </summary>
private byte[] _receiveBuffer;
private int _pendingCount;
private bool _closing;
private int NegotiatedVersion;
private ISftpOperations Channel;
private ISftpRequestSender _requestSender;
private bool _useEncryption;
private bool _disableCrc;
private bool _disableSignature;
private long _startPosition;
private long _totalSize;
private long _bytesSent;
private long _bytesReceived;
private long _bytesTransferred;
private FileInfoRecord _cachedItem;
private CertificateModel.LocalFileStream _primaryKey;
private CertificateModel.LocalFileStream _secondaryKey;
private FileInfoRecord _currentItem;
private byte[] RemoteHandle;
private long _totalBytes;
private bool _standalone = true;
private int MaxVersion = 3;
private byte[] _inputHeader = LicenseChecker.DefaultInputHeader;
private byte[] LineEnding = LicenseChecker.DefaultOutputHeader;
private CertificateModel.AlgorithmList _transfers = new CertificateModel.AlgorithmList();
private CertificateModel.AlgorithmList _messages = new CertificateModel.AlgorithmList();
/// <summary>
/// Added to Clock.Now() to give a cache entry's expiry time when it is stored or touched.
/// </summary>
private int _cacheLifetime = 5000;
/// <summary>
/// Keys are host plus path plus the read flag as text, so the upload and download handles for one
/// path are kept apart; each value is a PacketBuffer whose Offset holds the expiry time and whose
/// Length counts references.
/// </summary>
private System.Collections.Hashtable _cache = new System.Collections.Hashtable();
private string _currentPath = "";
private bool _allowReuse = true;
private bool _allowRead = true;
private int _mode = 1;
private int _chunkSize = 1;
private int _maxAttempts = 8;
private string _basePath = "";
private string _targetName = "";
private string _sourceName = "";
private string _inputTag = "";
private string _outputTag = "";
private string _userName = "";
/// <summary>
/// Besides its own getter, this sets how long PurgeCache waits before its next full scan.
/// </summary>
private int _retryDelay = 2000;
private string _lastError = "";
/// <summary>
/// Sets up the standalone case: its own lock object and a 32768-byte window, which gives a
/// 33024-byte receive buffer.
/// </summary>
internal SftpSession(string name): base(name)  {
  _transfers.Clear();
  _messages.Clear();
  _cache.Clear();
  Ready = true;
  _lengthBytes = new byte[4];
  ResizeWindow(32768);
  _standalone = true;
  _basePath = ".";
  _syncRoot = new object();
}
/// <summary>
/// This constructor does not call ResizeWindow, so _bufferSize stays 0 and _receiveBuffer stays
/// null until ResizeWindow or Reset3 runs.
/// </summary>
internal SftpSession(SshSessionBase session, string channelType, string channelName): base(session, channelType, channelName)  {
  _transfers.Clear();
  _messages.Clear();
  _cache.Clear();
  Ready = true;
  _lengthBytes = new byte[4];
  // Shares the parent session's lock, so queue changes here are serialised with the session. The
  // name-only constructor uses a lock object of its own.
  _syncRoot = session.SyncRoot;
  // The session counts as standalone only when the parent does not also provide ISftpOperations.
  _standalone = !(session is ISftpOperations);
  if(session is ISftpRequestSender) {
    _requestSender = (ISftpRequestSender) session;
  }
  if(session is ISftpOperations) {
    Channel = (ISftpOperations) session;
  }
}
public void 
SetUseFastMode(bool value) {
  _useFastMode = value;
}
public void 
SetKeepAlive(bool value) {
  _keepAlive = value;
}
public void 
SetLevel(int value) {
  MaxVersion = value;
}
public void 
SetPriority(int value) {
  _priority = value;
}
public void 
ResizeWindow(int size) {
  // Clamps the window to 4096..131072 and keeps the buffer at least 32768 bytes: size 1000 gives
  // 4096 with a 32768 buffer, and size 200000 gives 131072 with a 131328 buffer.
  _bufferSize = Math.Max(4096, Math.Min(size, 131072));
  int capacity = Math.Max(_bufferSize + 256, 32768);
  _receiveBuffer = new byte[capacity];
}
public void 
SetInputHeader(byte[] value) {
  _inputHeader = value;
}
public void 
SetInputHeaderText(string value) {
  _inputHeader = StringHelper.ToBytes(value);
}
public void 
SetOutputHeader(byte[] value) {
  LineEnding = value;
}
public void 
SetOutputHeaderText(string value) {
  LineEnding = StringHelper.ToBytes(value);
}
public void 
SetStartPosition(long value) {
  _startPosition = value;
}
public void 
SetBasePath(string value) {
  _basePath = value;
}
public void 
SetTargetName(string value) {
  _targetName = value;
  // A new target name makes any FileInfoRecord cached for the old target stale, so it is dropped.
  _cachedItem = null;
}
public void 
SetSourceName(string value) {
  _sourceName = value;
}
public void 
SetUserName(string value) {
  _userName = value;
}
public void 
SetUseEncryption(bool value) {
  _useEncryption = value;
}
public void 
SetDisableCrc(bool value) {
  _disableCrc = value;
}
public void 
SetDisableSignature(bool value) {
  _disableSignature = value;
}
public void 
SetAllowReuse(bool value) {
  _allowReuse = value;
}
public void 
SetAllowRead(bool value) {
  _allowRead = value;
}
public void 
SetInputTag(string value) {
  _inputTag = value;
}
public void 
SetOutputTag(string value) {
  _outputTag = value;
}
public void SetPrimaryKey(CertificateModel.LocalFileStream value) {
  _primaryKey = value;
}
public void SetSecondaryKey(CertificateModel.LocalFileStream value) {
  _secondaryKey = value;
}
public void 
SetMaxAttempts(int value) {
  _maxAttempts = value;
}
public void 
SetTotalSize(long value) {
  _totalSize = value;
}
public void 
SetChunkSize(int value) {
  _chunkSize = value;
}
public void 
SetRetryDelay(int value) {
  _retryDelay = value;
}
public bool 
GetUseFastMode() {
  return _useFastMode;
}
public bool 
IsKeepAlive() {
  return _keepAlive;
}
public long 
GetStartPosition() {
  return _startPosition;
}
public string 
GetBasePath() {
  return _basePath;
}
public string 
GetTargetName() {
  return _targetName;
}
public string 
GetSourceName() {
  return _sourceName;
}
public long GetNextCacheCleanup() {
  return _nextCacheCleanup;
}
public bool 
GetUseEncryption() {
  return _useEncryption;
}
public bool 
GetDisableCrc() {
  return _disableCrc;
}
public bool 
GetDisableSignature() {
  return _disableSignature;
}
public bool 
GetAllowReuse() {
  return _allowReuse;
}
public bool 
GetAllowRead() {
  return _allowRead;
}
public string 
GetInputHeaderText() {
  return StringHelper.FromBytes(_inputHeader);
}
public string 
GetOutputHeaderText() {
  return StringHelper.FromBytes(LineEnding);
}
public string 
GetInputTag() {
  return _inputTag;
}
public string 
GetOutputTag() {
  return _outputTag;
}
public string 
GetUserName() {
  return _userName;
}
public CertificateModel.LocalFileStream GetPrimaryKey() {
  return _primaryKey;
}
public CertificateModel.LocalFileStream GetSecondaryKey() {
  return _secondaryKey;
}
public int 
GetPriority() {
  return _priority;
}
public int 
GetMaxAttempts() {
  return _maxAttempts;
}
public long GetTotalSize() {
  return _totalSize;
}
public long GetBytesSent() {
  return _bytesSent;
}
public long 
GetBytesReceived() {
  return _bytesReceived;
}
public long GetBytesTransferred() {
  return _bytesTransferred;
}
public int 
GetChunkSize() {
  return _chunkSize;
}
public int 
GetBufferSize() {
  return _bufferSize;
}
public int 
GetLevel() {
  return MaxVersion;
}
public int GetStatus() {
  return _status;
}
public FileInfoRecord 
GetCurrentItem() {
  return _currentItem;
}
public int 
GetRetryDelay() {
  return _retryDelay;
}
/// <summary>
/// Clears partial read progress and reallocates the buffer at the 32768 default, whatever window
/// size was set before.
/// </summary>
public void Reset3() {
  _headerBytesRead = 0;
  _lengthBytes = new byte[4];
  _readState = 0;
  _readOffset = 0;
  _receiveBuffer = null;
  ResizeWindow(32768);
}
public void 
ClearCachedItem() {
  _cachedItem = null;
}
/// <summary>
/// Messages are added at the end and removed from index 0, so PeekMessage always sees the oldest
/// one.
/// </summary>
public void EnqueueMessage(Packet message) {
  lock(_syncRoot) {
    _messages.Add(message);
  }
}
private void DequeueMessage() {
  lock(_syncRoot) {
    _messages.RemoveAt(0);
  }
}
private Packet PeekMessage() {
  return (Packet) _messages[0];
}
private int GetMessageCount() {
  return _messages.Count;
}
/// <summary>
/// With host "h", path "/a" and isRead true, the key is "h/aTrue". Incrementing Length counts the
/// new entry as held by the caller that stored it.
/// </summary>
private void AddCacheEntry(string key, bool isRead, byte[] data) {
  PacketBuffer entry = new PacketBuffer(data);
  entry.Offset = CertificateModel.Clock.Now() + _cacheLifetime;
  entry.Length ++;
  CollectionHelper.Put(_cache, key + isRead, entry);
}
/// <summary>
/// Returns null when there is no entry for this key and direction; the queue methods use that to
/// decide whether to take a reference.
/// </summary>
private byte[] GetCachedData(string key, bool isRead) {
  PacketBuffer entry = (PacketBuffer) CollectionHelper.Get(_cache, key + isRead);
  if(entry == null) {
    return null;
  }
  return entry.Data;
}
private void TouchCacheEntry(string key, bool isRead) {
  PacketBuffer entry = (PacketBuffer) CollectionHelper.Get(_cache, key + isRead);
  if(entry != null) {
    entry.Offset = CertificateModel.Clock.Now() + _cacheLifetime;
  }
}
private void AcquireCacheEntry(string key, bool isRead) {
  PacketBuffer entry = (PacketBuffer) CollectionHelper.Get(_cache, key + isRead);
  if(entry != null) {
    entry.Length ++;
  }
}
private void ReleaseCacheEntry(string key, bool isRead) {
  PacketBuffer entry = (PacketBuffer) CollectionHelper.Get(_cache, key + isRead);
  if(entry != null) {
    entry.Length --;
  }
}
/// <summary>
/// Returns null when cleanup is not yet due and the cache is at or under its cap; otherwise it
/// returns the data of every evicted entry.
/// </summary>
private CertificateModel.AlgorithmList PurgeCache() {
  if(CertificateModel.Clock.Now() < _nextCacheCleanup && _cache.Count < MaxCacheEntries) {
    return null;
  }
  long age = 0;
  bool anyFree;
  CertificateModel.AlgorithmList removed = new CertificateModel.AlgorithmList();
  // Each pass widens the expiry window by MaxCacheEntries milliseconds of clock time, so entries
  // not yet expired are dropped early until the count fits. Only entries with a zero reference
  // count are ever removed, and the loop stops once none of those remain.
  do {
    anyFree = false;
    System.Collections.IEnumerator keys = CollectionHelper.GetKeys(_cache);
    while(keys.MoveNext()) {
      string key = (string) keys.Current;
      PacketBuffer entry = (PacketBuffer) CollectionHelper.Get(_cache, key);
      // An entry is removed only when no one holds it and its expiry lies within the current
      // widened window. For example, with 600 idle entries none expired, each pass looks 500
      // further ahead until at most 500 remain.
      if(entry.Length == 0 && CertificateModel.Clock.Now() + age > entry.Offset) {
        _cache.Remove(key);
        removed.Add(entry.Data);
      } else if(entry.Length == 0) {
        // An idle entry that survived this pass means a wider window could still remove something,
        // so the loop may run again.
        anyFree = true;
      }
    }
    age += MaxCacheEntries;
  } while(_cache.Count > MaxCacheEntries && anyFree);
  _nextCacheCleanup = CertificateModel.Clock.Now() + _retryDelay;
  return removed;
}
private void PushTransfer(TransferState transfer) {
  lock(_syncRoot) {
    // Inserting at index 0 puts the newest transfer first and the oldest at the end of the list.
    _transfers.Insert(0, transfer);
  }
}
private TransferState GetTransfer(int index) {
  return (TransferState) _transfers[index];
}
private void RemoveTransfer(TransferState transfer) {
  lock(_syncRoot) {
    _transfers.RemoveItem(transfer);
  }
}
private int GetTransferCount() {
  return _transfers.Count;
}
protected internal void OnDrained() {
}
/// <summary>
/// Builds an upload request (Port 18, cache direction false) with Offset and FileSize both starting
/// at the given offset and Phase 0.
/// </summary>
public TransferState 
QueueUploadRequest(string host, string remotePath, long offset, int size, byte[] buffer) {
  TransferState request = new 
  TransferState();
  request.Port = 18;
  request.Host = host;
  request.RemotePath = remotePath;
  request.FileSize = request.Offset = offset;
  request.Size = size;
  request.Buffer = buffer;
  request.Handle = GetCachedData(host + remotePath, false);
  // A reused handle takes an extra reference, so PurgeCache cannot evict it while this request
  // holds it.
  if(request.Handle != null) {
    AcquireCacheEntry(host + remotePath, false);
  }
  request.Phase = 0;
  PushTransfer(request);
  return request;
}
/// <summary>
/// Same as QueueUploadRequest, but with Port 17 and the read direction of the cache.
/// </summary>
public TransferState 
QueueDownloadRequest(string host, string remotePath, long offset, int size, byte[] buffer) {
  TransferState request = new 
  TransferState();
  request.Port = 17;
  request.Host = host;
  request.RemotePath = remotePath;
  request.FileSize = request.Offset = offset;
  request.Size = size;
  request.Buffer = buffer;
  request.Handle = GetCachedData(host + remotePath, true);
  if(request.Handle != null) {
    AcquireCacheEntry(host + remotePath, true);
  }
  request.Phase = 0;
  PushTransfer(request);
  return request;
}
public long 
GetTotalBytes() {
  return _totalBytes;
}
public string 
GetLastError() {
  return _lastError;
}
/// <summary>
/// Calls Equals on fileName, so a null name throws NullReferenceException once any transfer exists.
/// </summary>
public void 
CancelOperation(string fileName) {
  lock(_syncRoot) {
    // Scans from the end of the list, which holds the oldest transfers, so the oldest matching
    // transfer is the one that gets marked.
    for(int index = GetTransferCount() - 1; index >= 0; index--) {
      TransferState transfer = GetTransfer(index);
      if(fileName.Equals(transfer.FileName)) {
        // Only records the error on the transfer and leaves it in the list; one call cancels at
        // most one transfer.
        transfer.PendingError = new SshException(1040, "Operation has been canceled.");
        return;
      }
    }
  }
}
}
} // end of FileTransfer.SftpSession
