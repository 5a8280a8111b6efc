using System;
using System.Collections;

namespace AeadCiphers {
/// <summary>
/// Several IServerEvents members near the end relay into the same RaiseError, RaiseTransfer,
/// RaiseStartTransfer, RaiseEndTransfer and AddDirectoryEntry paths that the transfer code uses, so
/// a single event host sees both kinds of notification; the remaining members are empty.
/// </summary>
internal class SftpClient : SshClientSession, IServerEvents {

  /// <summary>
  /// Value 1 selects the text mode: SetTransferMode accepts only 0 and 1, and the transfer loops
  /// convert line endings only when transferMode is 1 and localEol and serverEol differ.
  /// </summary>
  public const int TransferModeAscii = 1;
  public const int SftpVersion2 = 2;
  public const int SftpVersion3 = 3;
  /// <summary>
  /// Algorithm lists offered to the server in the check-file-handle request of VerifyFileHash; the
  /// basic list, chosen when EmptyBytes.FipsMode is set, is the full list without md5.
  /// </summary>
  public const string FullHashAlgorithms = "sha256,sha224,sha384,sha512,sha1,md5";
  public const string BasicHashAlgorithms = "sha256,sha224,sha384,sha512,sha1";
  /// <summary>
  /// Matches the default of realPathControlFlag; ResolvePath appends a control byte to the REALPATH
  /// request only for the values 2 and 3, so with this value the plain request goes out.
  /// </summary>
  public const int RealPathControlNone = 1;

  private const int StateReady = 0;
  private const int StateClosed = 1;
  private const int StateStatSent = 2;
  private const int StateOpenPending = 3;
  private const int StateOpenSent = 4;
  private const int StateTransferring = 5;
  private const int StateClosePending = 6;
  private const int StateCloseSent = 7;
  private const int StateSetStatPending = 8;
  private const int StateSetStatSent = 9;
  private const int StateFinished = 10;
  private const int ExtendedAttrsVersion = 4;

  /// <summary>
  /// Set in action 1 to the smaller of protocolVersion and the version the server returns, for
  /// example 3 when the client offers 3 and the server answers 6. It decides the attribute layout,
  /// whether status text is read, whether rename and readlink are allowed and whether FSETSTAT is
  /// used; it stays 0 until the INIT exchange completes.
  /// </summary>
  public int NegotiatedProtocolVersion;

  /// <summary>
  /// Version offered in SSH_FXP_INIT; the "ProtocolVersion" key changes it and ResetState puts it
  /// back to 3.
  /// </summary>
  private int protocolVersion = 3;

  private int transferMode;
  /// <summary>
  /// sending serializes packet writes in SendPacket, and receiving marks that a reply is being
  /// awaited; IsBusyIo reads both under SyncRoot.
  /// </summary>
  private bool sending;
  private bool receiving;
  /// <summary>
  /// Set once per action by InterruptSession and cleared when RunAction starts the next action.
  /// Transfer loops stop starting queued files and steer open files toward close when it is set,
  /// and CheckInterrupted turns it into an ErrorInterrupted exception.
  /// </summary>
  private bool interrupted;
  /// <summary>
  /// Status code of the latest SSH_FXP_STATUS reply; SendAndReceive resets it to 0 first, so after
  /// a call that accepted a non-zero status (such as 2 in ResolvePath or 5 in ReadLink) the caller
  /// can test which code came back.
  /// </summary>
  private int lastStatusCode;
  private int lastResponseId;
  /// <summary>
  /// Number of the action RunAction is running, 0 when idle. It is also passed to CreateOpenRequest
  /// as the open mode and decides in OpenTransferFile whether attributes are queried first, which
  /// is why CopyRemoteData sets it to 3 and then 4 around its two opens.
  /// </summary>
  private int currentAction;
  private SshChannel sftpChannel;
  /// <summary>
  /// When set, RunAction only reports a failure through OnError and keeps it in lastError instead
  /// of throwing it; ChangeDirectory still throws such a stored error.
  /// </summary>
  private bool suppressErrors;
  private bool symlinkAttrs;
  private bool useSftpChannel;
  private const string Period = ".";
  private SftpAttributes fileAttributes;
  private ScpIO.StreamAdapter downloadStream;
  private ScpIO.StreamAdapter uploadStream;
  private bool resumeEnabled;
  private long startByte;
  private long transferLimit;
  private int maxFileData;
  private IEventHost eventHost;
  private bool realTimeUpload;
  private long availableSpace;
  private long freeSpace;
  private long totalSpace;
  /// <summary>
  /// Reassembly state kept across NotifyChannelRequest calls: readPhase 0 fills the 4-byte
  /// lengthBuffer, readPhase 1 fills packetBuffer up to packetLength, so one SFTP packet may arrive
  /// split over any number of channel data messages.
  /// </summary>
  private byte[] lengthBuffer;
  private int lengthBytesRead;
  private int packetLength;
  private byte[] packetBuffer;
  private int packetBytesRead;
  private int readPhase;
  private SftpSession sftpSession;
  /// <summary>
  /// Id of the most recently sent packet. SendPacket pre-increments it, so right after a send it
  /// names the reply that packet will get, which is why the transfer loops enqueue requestId
  /// straight after SendPacket and SendAndReceive waits for requestId.
  /// </summary>
  private int requestId;
  private bool resolveRealPath = true;
  private bool allowBackslash;
  private bool preserveFileTime;
  private EngineException lastError;
  private bool openingSession;
  private bool useServerFileTime;
  private string remotePath = "";
  private string remoteFile = "";
  private string requestTarget = "";
  private string localFile = "";
  private bool ignoreMaskCase = true;
  private bool ignoreMkdirErrors;
  private bool forceMakeDirectory;
  private SftpAttributes currentEntryAttributes;
  private long copyLength;
  private long copyDestOffset;
  /// <summary>
  /// Complete reply packets waiting to be consumed, each positioned after its type byte so the
  /// request id is the next int read; NotifyChannelRequest adds them and ReceivePacket takes them
  /// from the front.
  /// </summary>
  private ScpIO.ObjectList incomingPackets = new ScpIO.ObjectList();
  /// <summary>
  /// Range of request ids whose replies are no longer wanted, set when a transfer or listing is
  /// abandoned; ReceivePacket drops replies inside it and clears it at the first reply that falls
  /// outside.
  /// </summary>
  private CircularRange discardRange = new CircularRange();
  /// <summary>
  /// Handle of the directory opened by OpenRemoteDirectory, or the empty array when none is open;
  /// CloseHandle sends nothing for the empty handle.
  /// </summary>
  private byte[] directoryHandle = EmptyBytes.Empty;
  private string fileTimeFormat = "";
  private ScpIO.ObjectList directoryListing = new ScpIO.ObjectList();
  /// <summary>
  /// Extension name and data strings from the server's SSH_FXP_VERSION reply, cleared and refilled
  /// at every connect; the Supports methods compare the stored data strings.
  /// </summary>
  private System.Collections.Hashtable serverExtensions = new System.Collections.Hashtable();

  public bool IsIdle() {
    return (currentAction == 0);
  }

  public void RequestAction(int e) {
    RunAction(e);
  }

  private bool asyncTransfer = true;
  /// <summary>
  /// Capacity given to each task's PendingQueue; a task sends no further request while its queue is
  /// full, which caps the unanswered requests per file in the pipelined loops.
  /// </summary>
  private int maxOutstandingPackets = 32;
  private byte[] serverEol = EmptyBytes.DefaultServerEol;
  private byte[] localEol = EmptyBytes.LocalEol;
  private bool checkInterrupt = true;
  private int realTimeUploadAgeLimit = 1;
  /// <summary>
  /// Flat list of pairs, remote name first and local name second, filled by QueueTransfer and
  /// consumed two entries at a time by the transfer loops.
  /// </summary>
  private ScpIO.ObjectList transferQueue = new ScpIO.ObjectList();
  /// <summary>
  /// Largest number of files a transfer loop keeps open at once while draining transferQueue.
  /// </summary>
  private int simultaneousTransferLimit = 5;
  private int realPathControlFlag = 1;

  public int GetActionState() {
    return currentAction;
  }

  private int timeout = 2000;
  private string[] ignoreEntries = new string[0];
  private string fileMaskDelimiter = "";

  public void SetRequestTarget(string e) {
    requestTarget = e;
  }

  public string GetRequestTarget() {
    return requestTarget;
  }

  public ScpIO.ObjectList GetDirectoryListing() {
    return directoryListing;
  }

  /// <summary>
  /// Events go to the first argument only when it implements IEventHost. InitRemotePath must follow
  /// ResetState, which empties remotePath; the "." it stores makes the first path resolution ask
  /// the server for its starting directory.
  /// </summary>
  public SftpClient(object e, object o) : base(e, o) {
    if (e is IEventHost) {
      eventHost = (IEventHost) e;
    }
    ResetState();
    InitRemotePath();
    SetLogSshPackets(false);
  }

  private string excludeFileMask = "";
  /// <summary>
  /// Shell text run with exec when the "sftp" subsystem request is refused; each line tests one
  /// path and execs the first sftp-server found there, and the last line relies on the shell search
  /// path. An empty value turns the fallback off, and the "SftpServerExec" key replaces it.
  /// </summary>
  private string fallbackCommand = "test -x /usr/lib/sftp-server && exec /usr/lib/sftp-server\n" +
    "test -x /usr/local/lib/sftp-server && exec /usr/local/lib/sftp-server\n" +
    "exec sftp-server";
  private bool autoReconnect = true;
  private bool normalizeRemotePath = true;
  private bool useFxpStat = true;
  private string copyTargetPath = "";

  /// <summary>
  /// Returns protocol counters, buffers and most settings to their defaults, drops queued transfers
  /// and unread replies, and closes both attached streams. Fields not listed here, such as
  /// useSftpChannel, suppressErrors, autoReconnect, excludeFileMask and fallbackCommand, keep their
  /// values across a reset.
  /// </summary>
  private void ResetState() {
    NegotiatedProtocolVersion = 0;
    protocolVersion = 3;
    transferMode = 0;
    sending = false;
    receiving = false;
    interrupted = false;
    lastStatusCode = 0;
    lastResponseId = 0;
    currentAction = 0;
    sftpChannel = null;
    resolveRealPath = true;
    remotePath = "";
    remoteFile = "";
    requestTarget = "";
    localFile = "";
    ignoreMaskCase = true;
    startByte = 0L;
    transferLimit = 0L;
    maxFileData = 0;
    availableSpace = 0L;
    freeSpace = 0L;
    totalSpace = 0L;
    lengthBuffer = null;
    lengthBytesRead = 0;
    packetLength = 0;
    packetBuffer = null;
    packetBytesRead = 0;
    incomingPackets = new ScpIO.ObjectList();
    readPhase = 0;
    requestId = 0;
    discardRange.Clear();
    directoryHandle = EmptyBytes.Empty;
    fileAttributes = null;
    fileTimeFormat = "";
    directoryListing = new ScpIO.ObjectList();
    resumeEnabled = false;
    allowBackslash = false;
    asyncTransfer = true;
    preserveFileTime = false;
    maxOutstandingPackets = 32;
    serverEol = EmptyBytes.DefaultServerEol;
    localEol = EmptyBytes.LocalEol;
    realTimeUpload = false;
    checkInterrupt = true;
    realTimeUploadAgeLimit = 1;
    transferQueue = new ScpIO.ObjectList();
    simultaneousTransferLimit = 5;
    realPathControlFlag = 1;
    ignoreEntries = new string[0];
    fileMaskDelimiter = "";

    // IOExceptions from Close are ignored so that a stream which fails to close cannot stop the
    // rest of the reset; the reference is dropped either way.
    if (downloadStream != null) {
      try {
        downloadStream.Close();
      }
      catch (System.IO.IOException) {
      }
      downloadStream = null;
    }

    if (uploadStream != null) {
      try {
        uploadStream.Close();
      }
      catch (System.IO.IOException) {
      }
      uploadStream = null;
    }

    // The 4-byte length buffer must exist before NotifyChannelRequest runs.
    // SetMaxFileDataSize(32768) then rebuilds packetBuffer at Math.Max(32768 + 256, 32768) = 33024
    // bytes.
    lengthBuffer = new byte[4];
    SetBlocking(true);
    SetSingleChannel(true);
    SetMaxFileDataSize(32768);
    SetCharset("UTF-8");
    SetReceiveBufferSize(DefaultReceiveBufferSize);
  }

  /// <summary>
  /// The event host is replaced only when the object implements IEventHost, yet the base class
  /// receives the object in every case.
  /// </summary>
  public override void AttachEvents( object e) {
    if (e is IEventHost) {
      eventHost = ( IEventHost)e;
    }
    base.AttachEvents(e);
  }

  public void SetIgnoreFileMaskCasing( bool e) {
    ignoreMaskCase = e;
  }

  public bool GetIgnoreFileMaskCasing() {
    return ignoreMaskCase;
  }

  /// <summary>
  /// Clamps the payload size to 4096..131072 and sizes packetBuffer to hold one full data reply
  /// plus header room, at least 32768 bytes. For 200000 the result is 131072 with a 131328-byte
  /// buffer; for 1000 it is 4096 with a 32768-byte buffer.
  /// </summary>
  public void SetMaxFileDataSize(int e) {
    maxFileData = Math.Max (4096, Math.Min (e, 131072));
    int o = Math.Max (maxFileData + 256, 32768);
    packetBuffer = new byte[o];
  }

  public int GetMaxFileDataSize() {
    return maxFileData;
  }

  private string GetLocalEol() {
    return BufferHelper.GetString(localEol);
  }

  private void SetLocalEol(string e) {
    localEol = BufferHelper.GetBytes(e);
  }

  private string GetServerEol() {
    return BufferHelper.GetString(serverEol);
  }

  private void SetServerEol(string e) {
    serverEol = BufferHelper.GetBytes(e);
  }

  /// <summary>
  /// Only 0 and 1 are accepted; any other value throws error 202 and leaves the current mode in
  /// place.
  /// </summary>
  public void SetTransferMode(int e) {
    if (e != 0 && e != 1) {
      throw new EngineException(202, "TransferMode must be either tmBinary or tmASCII.");
    }
    transferMode = e;
  }

  public int GetTransferMode() {
    return transferMode;
  }

  /// <summary>
  /// The flag is also pushed to an existing session as its overwrite setting, and EnsureSession
  /// copies it into a new one.
  /// </summary>
  public void SetResumeEnabled(bool e) {
    resumeEnabled = e;
    if (sftpSession != null) {
      sftpSession.SetOverwrite( e);
    }
  }

  public bool GetResumeEnabled() {
    return resumeEnabled;
  }

  public void SetLocalFile( string e) {
    localFile = e;
  }

  public string GetLocalFile() {
    return localFile;
  }

  /*
   * Sets the remote file name; with the SFTP channel it is passed to the session.
   */
  public void SetRemoteFile(string e) {
    if (useSftpChannel) {
      sftpSession.SetRemoteFileName(e);
    } else {
      remoteFile = e;
    }
    // Cached attributes belong to the previous file, so they are dropped and the next
    // GetFileAttributes queries the new one.
    fileAttributes = null;
  }

  public string GetRemoteFile() {
    if (useSftpChannel) {
      return sftpSession.GetRemoteFileName();
    }
    return remoteFile;
  }

  public long GetStartByte() {
    return startByte;
  }

  public void SetStartByte(long e) {
    startByte = e;
  }

  public long GetTransferredDataLimit() {
    return transferLimit;
  }

  public void SetTransferredDataLimit(long e) {
    transferLimit = e;
  }

  public bool GetSuppressErrors() {
    return suppressErrors;
  }

  public void SetSuppressErrors(bool e) {
    suppressErrors = e;
  }

  public bool GetAutoReconnect2() {
    return autoReconnect;
  }

  public void SetAutoReconnect(bool e) {
    autoReconnect = e;
  }

  public bool GetUseSftpChannel() {
    return useSftpChannel;
  }

  public void SetUseSftpChannel(bool e) {
    useSftpChannel = e;
  }

  /// <summary>
  /// Without the SFTP channel the path is canonicalized by a REALPATH round trip when
  /// resolveRealPath is set, so the call needs a live connection and can throw ResolvePath errors;
  /// with resolving off, the string is stored exactly as given.
  /// </summary>
  public void SetRemotePath(string e) {
    if (useSftpChannel) {
      sftpSession.ChangeRemoteDirectory(e);
      return;
    }
    lock (SyncRoot) {
      if (resolveRealPath) {
        e = ResolvePath(e);
      }
      remotePath = e;
    }
  }

  public void ChangeRemoteDirectory( string e) {
    SetRemoteDirectory( e);
  }

  /*
   * Changes the current remote directory.
   */
  public void SetRemoteDirectory(string e) {

    if (useSftpChannel) {
      sftpSession.ChangeRemoteDirectory(e);
      return;
    }

    // Action 11 combines the target with the current path, resolves it and clears the cached
    // listing; RunAction empties requestTarget again when it finishes.
    lock (SyncRoot) {
      SetRequestTarget(e);

      RunAction(11);
    }
  }

  private string GetDefaultPath() {
    return Period;
  }

  private void InitRemotePath() {
    remotePath = GetDefaultPath();
  }

  public string GetRemoteDirectory() {
    if (useSftpChannel) {
      return sftpSession.GetRemoteWorkingDirectory();
    }

    lock (SyncRoot) {
      return remotePath;
    }
  }

  /// <summary>
  /// The round trip is skipped when the string already equals the current directory, compared
  /// exactly, so "logs" and a resolved "/srv/logs/" count as different. An error kept in lastError
  /// because errors are suppressed is cleared and thrown here, so callers such as CopyFile stop on
  /// a failed change either way.
  /// </summary>
  public void ChangeDirectory(string e) {
    if (GetRemoteDirectory().Equals(e)) {
      return;
    }
    SetRemoteDirectory(e);
    EngineException o = GetLastError();
    if (o != null) {
      SetLastError(null);

      throw o;
    }
  }

  public void SetResolveRealPath(bool e) {
    resolveRealPath = e;
  }

  public bool GetResolveRealPath() {
    return resolveRealPath;
  }

  public void SetLastError(EngineException e) {
    lastError = e;
  }

  public EngineException GetLastError() {
    return lastError;
  }

  public void SetTimeout(int e) {
    timeout = e;
  }

  public int GetTimeout() {
    return timeout;
  }

  public long GetChannelBytes() {
    if (sftpSession != null) {
      return sftpSession.GetCacheSweepTime();
    }
    return 0;
  }

  public SftpAttributes GetCurrentAttributes() {
    if (useSftpChannel) {
      return sftpSession.GetCurrentEntry();
    }
    return currentEntryAttributes;
  }

  /// <summary>
  /// Base session state is reset first, then every SFTP counter and buffer through ResetState, so
  /// the next action starts from a fresh INIT.
  /// </summary>
  public override void ResetSessionState() {
    base.ResetSessionState();
    ResetState();
  }

  public void RequestCloseChannel() {
    RunAction(2);
  }

  public void RequestDownload() {
    RunAction(5);
  }

  /*
   * Copies a range of a remote file to another remote file on the server.
   */
  public void RequestRemoteCopyData(string targetPath, long length, long targetOffset) {
    // The source is the current RemoteFile in the current directory; CopyRemoteData reads length
    // and targetOffset from these fields and takes the source offset from startByte.
    copyTargetPath = targetPath;
    copyLength = length;
    copyDestOffset = targetOffset;
    RunAction(28);
  }

  public void RequestRemoteCopyFile(string targetPath) {
    copyTargetPath = targetPath;
    RunAction(27);
  }

  /// <summary>
  /// Action 14 opens the target through OpenTransferFile and closes the returned handle at once, so
  /// the only effect on the server is what the open request itself does.
  /// </summary>
  public void RequestCreateFile(string e) {
    if (useSftpChannel) {
      sftpSession.SetRemoteFileName(e);
      sftpSession.BeginOpenFile( false);
    } else {
      SetRequestTarget(e);
      RunAction(14);
    }
  }

  public void RequestAppendFile(string e) {
    // A handle the session has cached for this path is closed first so that a stale handle is not
    // reused for the file about to change.
    if (sftpSession != null) {
      sftpSession.CloseCachedHandle((useSftpChannel ? sftpSession.GetRemoteWorkingDirectory() : GetRemoteDirectory()) + e);
    }

    if (useSftpChannel) {
      sftpSession.SetRemoteFileName(e);
      sftpSession.BeginDeleteFile( false);
      return;
    }

    // Action 6 builds the full path the same way as action 14 and sends SSH_FXP_REMOVE for it.
    SetRequestTarget(e);
    RunAction(6);
  }

  public void RequestStartTransfer() {
    RunAction(3);
  }

  /// <summary>
  /// The session is created on demand; EnsureSession waits out an open already in progress.
  /// CopyFileData treats a count that is not positive as a premature end of the source.
  /// </summary>
  public int ReadCopyChunk(string directory, string fileName, long offset, int length, byte[] buffer) {
    if (sftpSession == null || openingSession) {
      EnsureSession();
    }
    return sftpSession.ReadRangeAndWait( directory, fileName, offset, length, buffer);
  }

  public void ReleaseCopyResource(string e) {
    if (sftpSession != null) {
      sftpSession.CloseCachedHandle( e);
    }
  }

  /// <summary>
  /// Action 0 is never run as such: RunAction hands it to InterruptSession before the busy check,
  /// so a cancel gets through while another action holds currentAction.
  /// </summary>
  public override void Cancel() {
    RunAction(0);
  }

  public void RequestListDirectory() {
    if (useSftpChannel) {
      sftpSession.ListDirectory( false);
      return;
    }
    RunAction(8);
  }

  /// <summary>
  /// With the SFTP channel the session object is discarded and rebuilt, and its working directory
  /// is reset to ""; otherwise action 1 reopens the channel and repeats the INIT exchange.
  /// </summary>
  protected internal override void ResetKeyState() {
    if (useSftpChannel) {
      base.ResetKeyState();
      BeginOperation();
      sftpSession = null;
      EnsureSession();
      sftpSession.ChangeRemoteDirectory( "");
      return;
    }

    RunAction(1);
  }

  /// <summary>
  /// Action 26 is exempt from RunAction's connection check, so logging off a dropped connection
  /// does not first reconnect.
  /// </summary>
  public override void Logoff() {
    OnLog(1, "Starting SFTP logoff", InfoCategory);
    RunAction(26);
  }

  /// <summary>
  /// Action 9 creates the target and, depending on ignoreMkdirErrors and forceMakeDirectory, each
  /// missing parent along the way.
  /// </summary>
  public void RequestMakeDirectory(string e) {
    if (useSftpChannel) {
      sftpSession.BeginCreateDirectories( e, false);
      return;
    }
    SetRequestTarget(e);
    RunAction(9);
  }

  public void RequestRemoveDirectory(string e) {
    if (useSftpChannel) {
      sftpSession.BeginRemoveDirectory( e, false);
      return;
    }
    SetRequestTarget(e);
    RunAction(10);
  }

  /// <summary>
  /// Action 7 renames the current RemoteFile to the target; a relative target is combined with the
  /// current directory.
  /// </summary>
  public void RequestRename(string e) {
    if (useSftpChannel) {
      sftpSession.BeginRenameFile( e, false);
      return;
    }
    SetRequestTarget(e);
    RunAction(7);
  }

  /// <summary>
  /// When set, downloads write into this stream instead of opening localFile; OwnsTransferStreams
  /// decides whether the task may close it.
  /// </summary>
  public void SetLocalStream( ScpIO.StreamAdapter e) {
    downloadStream = e;
  }

  public void RequestUpload() {
    RunAction(4);
  }

  public void WriteCopyChunk(string directory, string fileName, long offset, int length, byte[] buffer) {
    if (sftpSession == null || openingSession) {
      EnsureSession();
    }
    sftpSession.WriteRangeAndWait( directory, fileName, offset, length, buffer);
  }

  /// <summary>
  /// When set, uploads read from this stream instead of localFile; it is seeked to startByte before
  /// the first write.
  /// </summary>
  public void SetOutputStream( ScpIO.StreamAdapter e) {
    uploadStream = e;
  }

  public void RequestSetProperties() {
    if (useSftpChannel) {
      sftpSession.BeginSetAttributes(fileAttributes, false);
      return;
    }

    // Action 12 requires fileAttributes to be set first, writes them to the current RemoteFile and
    // then re-reads them from the server.
    RequestAction(12);
  }

  /// <summary>
  /// The second argument is stored first because the consumers read entry 0 as the remote name and
  /// entry 1 as the local one, so e is the local file and o the remote file. Any queued pair
  /// switches the next transfer action into multi-file mode.
  /// </summary>
  public void QueueTransfer(string e, string o) {
    lock (SyncRoot) {
      transferQueue.Add( o);
      transferQueue.Add( e);
    }
  }

  public void ClearQueue() {
    lock (SyncRoot) {
      transferQueue.Clear();
    }
  }

  /// <summary>
  /// RunAction makes the same Process call after every action; this lets callers drive the session
  /// between actions.
  /// </summary>
  public void FlushChannel() {
    if (sftpSession != null) {
      sftpSession.Process();
    }
  }

  public bool CheckRemoteFileExists() {
    return RemoteFileExists();
  }

  // Indicates if the server supports "copy-data".
  public bool SupportsCopyData() {
    // The extension counts as supported only when the server sent it with the data string "1"; an
    // absent entry or any other data string reads as unsupported.
    string e = (string)ThreadWaiter.Get(serverExtensions, "copy-data");
    return (e != null && e.Equals("1"));
  }

  // Indicates if the server supports "copy-file".
  public bool SupportsCopyFile() {
    string e = (string)ThreadWaiter.Get(serverExtensions, "copy-file");
    return (e != null && e.Equals("1"));
  }

  // Indicates if the server supports "statvfs@openssh.com".
  public bool SupportsStatVfs() {
    // Unlike the other three checks, this one needs the data string "2".
    string e = (string)ThreadWaiter.Get(serverExtensions, "statvfs@openssh.com");
    return (e != null && e.Equals("2"));
  }

  // Indicates if the server supports "check-file".
  public bool SupportsCheckFile() {
    string e = (string)ThreadWaiter.Get(serverExtensions, "check-file");
    return (e != null && e.Equals("1"));
  }

  /*
   * Copies a remote file to another remote location, using the server's
   * copy-file or copy-data extension when available and otherwise reading
   * and writing the data through the client.
   */
  public void CopyFile(string sourceDir, string sourceFile, string destDir, string destFile, bool copyAttributes) {
    string destPath = ProtocolHelpers.CombineUrl(allowBackslash, destDir, destFile);

    // Only an exact match of both directory and file strings is caught here; two different
    // spellings of one path are not detected.
    if (sourceDir.Equals(destDir) && sourceFile.Equals(destFile)) {
      throw new EngineException(1103, "SourcePath and DestinationPath refer to the same file.");
    }

    // The copy actions and GetFileAttributes all work on remotePath and remoteFile, so the source
    // directory and file become the current ones first.
    ChangeDirectory(sourceDir);
    SetRemoteFile(sourceFile);

    // With copy-file the server copies in one request; the copyAttributes step below belongs to
    // the other branch only.
    if (SupportsCopyFile()) {
      copyTargetPath = destPath;
      RunAction(27);
    }
    else {
      SftpAttributes attributes = GetFileAttributes();

      if (attributes == null) {
        throw new EngineException(1103, "CopyFile failed: Cannot query source file attributes.");
      }

      long size = attributes.GetSize();

      // A zero-length source needs no data copy, so an empty destination is created through action
      // 14 instead.
      if (size == 0) {
        ChangeDirectory(destDir);
        RequestCreateFile(destFile);
      }
      else {
        // copy-data is sent with length 0 and both offsets 0; startByte is reset because
        // CopyRemoteData uses it as the source offset.
        if (SupportsCopyData()) {
          copyTargetPath = destPath;
          SetStartByte(0L);
          copyLength = 0L;
          copyDestOffset = 0L;
          RunAction(28);
        }
        else {
          CopyFileData(sourceDir, sourceFile, destDir, destFile, size);
        }
      }

      // Attributes read from the source before the copy are written to the destination, which
      // leaves destDir as the current directory afterwards.
      if (copyAttributes) {
        ChangeDirectory(destDir);
        SetRemoteFile(destFile);
        SetFileAttributes(attributes);
        RequestSetProperties();
      }
    }
  }

  /// <summary>
  /// Each key either answers a query with its value as text, booleans through ToString as "True" or
  /// "False", or applies a set and returns "". Unknown keys go to the base class. Some keys work
  /// one way only: NegotiatedProtocolVersion, FreeSpace, TotalSpace, CheckFileHash and the Attr
  /// keys answer queries, while ReadLink, SendSFTPPacket, CloseFile and SendFileData act on sets,
  /// ReadLink and SendSFTPPacket returning the server's answer.
  /// </summary>
  protected internal override string GetOrSetConfig(ConfigArgs e) {
    if (e.Is("FileTimeFormat")) {
      if (e.IsQuery()) {
        return fileTimeFormat;
      }
      fileTimeFormat = e.GetValue();
      return "";
    } else if (e.Is("TransferMode")) {
      if (e.IsQuery()) {
        return GetTransferMode().ToString();
      }
      SetTransferMode(e.GetInt());
      return "";
    } else if (e.Is("DisableRealPath")) {
      if (e.IsQuery()) {
        // The key is the inverse of resolveRealPath, so setting DisableRealPath to true stops
        // REALPATH calls.
        return (!GetResolveRealPath()).ToString();
      }
      SetResolveRealPath(!e.GetBool());
      return "";
    } else if (e.Is("MaxFileData")) {
      if (e.IsQuery()) {
        return GetMaxFileDataSize().ToString();
      }
      SetMaxFileDataSize(e.GetInt());
      return "";
    } else if (e.Is("ProtocolVersion")) {
      if (e.IsQuery()) {
        return protocolVersion.ToString();
      }
      protocolVersion = e.GetInt();
      return "";
    } else if (e.Is("IgnoreFileMaskCasing")) {
      if (e.IsQuery()) {
        return GetIgnoreFileMaskCasing().ToString();
      }
      SetIgnoreFileMaskCasing(e.GetBool());
      return "";
    } else if (e.Is("StartByte")) {
      if (e.IsQuery()) {
        return GetStartByte().ToString();
      }
      SetStartByte(e.GetLong());
      return "";
    } else if (e.Is("TransferredDataLimit")) {
      if (e.IsQuery()) {
        return GetTransferredDataLimit().ToString();
      }
      SetTransferredDataLimit(e.GetLong());
      return "";
    } else if (e.Is("ResetRemotePath")) {
      if (e.IsQuery()) {
        // Setting stores the path as given without a REALPATH round trip, unlike SetRemotePath.
        return remotePath;
      }
      SetRemotePathDirect(e.GetValue());
      return "";
    } else if (e.Is("LocalEOL")) {
      if (e.IsQuery()) {
        return GetLocalEol();
      }
      SetLocalEol(e.GetValue());
      return "";
    } else if (e.Is("ServerEOL")) {
      if (e.IsQuery()) {
        return GetServerEol();
      }
      SetServerEol(e.GetValue());
      return "";
    } else if (e.Is("RealTimeUpload")) {
      if (e.IsQuery()) {
        return realTimeUpload.ToString();
      }
      realTimeUpload = e.GetBool();
      return "";
    } else if (e.Is("CheckInterrupt")) {
      if (e.IsQuery()) {
        return checkInterrupt.ToString();
      }
      checkInterrupt = e.GetBool();
      return "";
    } else if (e.Is("RealTimeUploadAgeLimit")) {
      if (e.IsQuery()) {
        return realTimeUploadAgeLimit.ToString();
      }
      realTimeUploadAgeLimit = e.GetInt();
      return "";
    } else if (e.Is("IgnoreEntries")) {
      if (e.IsQuery()) {
        return BufferHelper.JoinArray(ignoreEntries, ",");
      }
      // The comma-separated list replaces ignoreEntries; AddDirectoryEntry drops listing entries
      // whose names equal an item in lower case.
      ignoreEntries = BufferHelper.SplitList(e.GetValue(), ",", true, false);
      return "";
    } else if (e.Is("SimultaneousTransferLimit")) {
      if (e.IsQuery()) {
        return simultaneousTransferLimit.ToString();
      }
      simultaneousTransferLimit = e.GetInt();
      return "";
    } else if (e.Is("NegotiatedProtocolVersion") && e.IsQuery()) {
      return NegotiatedProtocolVersion.ToString();
    } else if (e.Is("RealPathControlFlag")) {
      if (e.IsQuery()) {
        return realPathControlFlag.ToString();
      }
      realPathControlFlag = e.GetInt();
      return "";
    } else if (e.Is("AllowBackslashInName")) {
      if (e.IsQuery()) {
        return allowBackslash.ToString();
      }
      allowBackslash = e.GetBool();
      return "";
    } else if (e.Is("ReadLink") && !e.IsQuery()) {
      return ReadLink(e.GetValue());
    } else if (e.Is("SendSFTPPacket") && !e.IsQuery()) {
      return SendRawPacket(e.GetValue());
    } else if (e.Is("AsyncTransfer")) {
      if (e.IsQuery()) {
        return asyncTransfer.ToString();
      }
      asyncTransfer = e.GetBool();
      return "";
    } else if (e.Is("PreserveFileTime")) {
      if (e.IsQuery()) {
        return preserveFileTime.ToString();
      }
      preserveFileTime = e.GetBool();
      return "";
    } else if (e.Is("MaxOutstandingPackets")) {
      if (e.IsQuery()) {
        return maxOutstandingPackets.ToString();
      }
      maxOutstandingPackets = e.GetInt();
      return "";
    } else if (e.Is("FileMaskDelimiter")) {
      if (e.IsQuery()) {
        return fileMaskDelimiter;
      }
      fileMaskDelimiter = e.GetValue();
      return "";
    } else if (e.Is("ExcludeFileMask")) {
      if (e.IsQuery()) {
        return excludeFileMask;
      }
      excludeFileMask = e.GetValue();
      return "";
    } else if (e.Is("CheckFileHash") && e.IsQuery()) {
      // Querying runs the hash comparison as action 15; a mismatch surfaces as an error from
      // RunAction, and "True" is returned once it comes back.
      RunAction(15);
      return true.ToString();
    } else if (e.Is("FreeSpace") && e.IsQuery()) {
      return freeSpace.ToString();
    } else if (e.Is("TotalSpace") && e.IsQuery()) {
      return totalSpace.ToString();
    } else if (e.Is("GetSpaceInfo") && e.IsQuery()) {
      // With the SFTP channel the session fetches the figures; otherwise action 16 fills
      // freeSpace, totalSpace and availableSpace, which the FreeSpace and TotalSpace keys and
      // GetAvailableSpace then report.
      if (useSftpChannel) {
        sftpSession.BeginQueryFileSystem( false);
        availableSpace = sftpSession.GetAvailableSpace();
        freeSpace = sftpSession.GetFreeSpace();
        totalSpace = sftpSession.GetTotalSpace();
      } else {
        RunAction(16);
      }
      return "";
    } else if (e.Is("GetSymLinkAttrs")) {
      if (e.IsQuery()) {
        return symlinkAttrs.ToString();
      }
      // Changing the flag drops cached attributes, so the next fetch uses LSTAT or STAT as now
      // selected.
      if (symlinkAttrs != e.GetBool()) {
        symlinkAttrs = e.GetBool();
        fileAttributes = null;
      }
      return "";
    } else if (e.Is("NormalizeRemotePath")) {
      if (e.IsQuery()) {
        return normalizeRemotePath.ToString();
      }
      normalizeRemotePath = e.GetBool();
      return "";
    } else if (e.Is("AttrAccessTime") && e.IsQuery()) {
      // The Attr keys read currentEntryAttributes, which ListDirectoryEntries sets only while it
      // builds one entry and resets to null afterwards, so outside that window they return "" or
      // "-1".
      if (currentEntryAttributes != null) {
        return FormatTime(currentEntryAttributes.AccessTime);
      }
      return "";
    } else if (e.Is("AttrCreationTime") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return FormatTime(currentEntryAttributes.ModifyTime);
      }
      return "";
    } else if (e.Is("AttrFileType") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return "" + currentEntryAttributes.Version;
      }
      return "-1";
    } else if (e.Is("AttrGroupId") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return currentEntryAttributes.GroupName;
      }
      return "";
    } else if (e.Is("AttrLinkCount") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return "" + currentEntryAttributes.LinkCount;
      }
      return "-1";
    } else if (e.Is("AttrOwnerId") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return currentEntryAttributes.OwnerName;
      }
      return "";
    } else if (e.Is("AttrPermission") && e.IsQuery()) {
      if (currentEntryAttributes != null) {
        return "" + currentEntryAttributes.Permissions;
      }
      return "-1";
    } else if (e.Is("SftpServerExec") || e.Is("ExecFallbackCommand")) {
      if (e.IsQuery()) {
        return fallbackCommand;
      }
      fallbackCommand = e.GetValue();
      return "";
    } else if (e.Is("UseFxpStat")) {
      if (e.IsQuery()) {
        return useFxpStat.ToString();
      }
      useFxpStat = e.GetBool();
      return "";
    } else if (e.Is("UseServerFileTime")) {
      if (e.IsQuery()) {
        return useServerFileTime.ToString();
      }
      useServerFileTime = e.GetBool();
      return "";
    } else if (e.Is("OpenFile") && e.IsQuery()) {
      // Opens the session's current file with append set and returns the handle as hex; CloseFile
      // takes the same hex back, and SendFileData writes its decoded bytes at startByte.
      return BufferHelper.ToHexString(OpenRemoteFile(sftpSession.GetRemoteWorkingDirectory(), sftpSession.GetRemoteFileName(), true));
    } else if (e.Is("CloseFile") && !e.IsQuery()) {
      CloseFileHandle(BufferHelper.FromHex(e.GetValue()));
    } else if (e.Is("SendFileData") && !e.IsQuery()) {
      byte[] data = BufferHelper.FromHex(e.GetValue());
      sftpSession.WriteRangeAndWait( sftpSession.GetRemoteWorkingDirectory(), sftpSession.GetRemoteFileName(), startByte, data.Length, data);
    } else if (e.Is("UseSFTPChannel") || e.Is("EnableDirectUpload")) {
      if (e.IsQuery()) {
        return useSftpChannel.ToString();
      }
      useSftpChannel = e.GetBool();
      return "";
    } else if (e.Is("IgnoreMkdirPathErrors")) {
      if (e.IsQuery()) {
        return ignoreMkdirErrors.ToString();
      }
      ignoreMkdirErrors = e.GetBool();
      return "";
    } else if (e.Is("ForceMakeDirectory")) {
      if (e.IsQuery()) {
        return forceMakeDirectory.ToString();
      }
      forceMakeDirectory = e.GetBool();
      return "";
    } else {
      return base.GetOrSetConfig(e);
    }

    // Reached by the CloseFile and SendFileData branches, which do not return on their own.
    return "";
  }

  // Returns a string representation of the packet.
  public static string FormatPacketLog(DataEventArgs e, bool outgoing, bool dumpData, bool includeFileData) {
    // SFTP message type numbers, the same ones used as raw numbers throughout this class; a type
    // not listed is shown as "------".
    const byte FxpInit = 1;
    const byte FxpVersion = 2;
    const byte FxpOpen = 3;
    const byte FxpClose = 4;
    const byte FxpRead = 5;
    const byte FxpWrite = 6;
    const byte FxpLstat = 7;
    const byte FxpFstat = 8;
    const byte FxpSetstat = 9;
    const byte FxpFsetstat = 10;
    const byte FxpOpendir = 11;
    const byte FxpReaddir = 12;
    const byte FxpRemove = 13;
    const byte FxpMkdir = 14;
    const byte FxpRmdir = 15;
    const byte FxpRealpath = 16;
    const byte FxpStat = 17;
    const byte FxpRename = 18;
    const byte FxpReadlink = 19;
    const byte FxpSymlink = 20;
    const byte FxpStatus = 101;
    const byte FxpHandle = 102;
    const byte FxpData = 103;
    const byte FxpName = 104;
    const byte FxpAttrs = 105;
    const byte FxpExtended = 200;
    const byte FxpExtendedReply = 201;

    ScpIO.HexDumpBuilder builder = new ScpIO.HexDumpBuilder();

    builder.Append("[SFTP] ");
    builder.Append((outgoing) ? "Outgoing" : "Incoming");
    builder.Append(" packet type ");

    // Outgoing packets still carry their 4-byte length prefix, so their type byte is at offset 4,
    // while received packets start at the type byte.
    int offset = ((outgoing) ? 4 : 0);

    string typeName = "------";

    int type = e.GetByte( offset) & 0xFF;

    builder.Append( "(" + type + ")");

    // Padding keeps the names aligned: type 5 gives "(5)  : ", type 16 gives "(16) : " and type
    // 101 gives "(101): ".
    builder.Append( (type >= 100) ? ": " : (type >= 10) ? " : " : "  : ");

    switch ((byte)type) {
      case FxpInit:
        typeName = "SSH_FXP_INIT";
        break;

      case FxpVersion:
        typeName = "SSH_FXP_VERSION";
        break;

      case FxpOpen:
        typeName = "SSH_FXP_OPEN";
        break;

      case FxpClose:
        typeName = "SSH_FXP_CLOSE";
        break;

      case FxpRead:
        typeName = "SSH_FXP_READ";
        break;

      case FxpWrite:
        typeName = "SSH_FXP_WRITE";
        break;

      case FxpLstat:
        typeName = "SSH_FXP_LSTAT";
        break;

      case FxpFstat:
        typeName = "SSH_FXP_FSTAT";
        break;

      case FxpSetstat:
        typeName = "SSH_FXP_SETSTAT";
        break;

      case FxpFsetstat:
        typeName = "SSH_FXP_FSETSTAT";
        break;

      case FxpOpendir:
        typeName = "SSH_FXP_OPENDIR";
        break;

      case FxpReaddir:
        typeName = "SSH_FXP_READDIR";
        break;

      case FxpRemove:
        typeName = "SSH_FXP_REMOVE";
        break;

      case FxpMkdir:
        typeName = "SSH_FXP_MKDIR";
        break;

      case FxpRmdir:
        typeName = "SSH_FXP_RMDIR";
        break;

      case FxpRealpath:
        typeName = "SSH_FXP_REALPATH";
        break;

      case FxpStat:
        typeName = "SSH_FXP_STAT";
        break;

      case FxpRename:
        typeName = "SSH_FXP_RENAME";
        break;

      case FxpReadlink:
        typeName = "SSH_FXP_READLINK";
        break;

      case FxpSymlink:
        typeName = "SSH_FXP_SYMLINK";
        break;

      case FxpStatus:
        typeName = "SSH_FXP_STATUS";
        break;

      case FxpHandle:
        typeName = "SSH_FXP_HANDLE";
        break;

      case FxpData:
        typeName = "SSH_FXP_DATA";
        break;

      case FxpName:
        typeName = "SSH_FXP_NAME";
        break;

      case FxpAttrs:
        typeName = "SSH_FXP_ATTRS";
        break;

      case FxpExtended:
        typeName = "SSH_FXP_EXTENDED";
        break;

      case FxpExtendedReply:
        typeName = "SSH_FXP_EXTENDED_REPLY";
        break;
    }

    builder.Append(typeName);
    // A separate reader is used so that decoding the fields does not move the read position of the
    // packet being logged; it skips to the type byte, and each case then skips the type and the
    // request id.
    DataEventArgs reader = new DataEventArgs(e.ToArray());

    reader.ReadRaw(offset);

    if (e.GetByte(offset) != FxpInit && e.GetByte(offset) != FxpVersion) {
      builder.Append(", RequestId: " + e._97B(offset + 1));
    }

    // For an outgoing 13-byte buffer the size shown is 9, the length without its prefix.
    builder.Append(", Size: " + (e.GetLength() - offset));

    long length = 0;
    long fileOffset = 0;
    byte[] handle = EmptyBytes.Empty;

    switch (e.GetByte(offset)) {
      case FxpRead: {
        reader.SkipByte();
        reader.ReadInt32();
        handle = reader.ReadBlob();
        fileOffset = reader.ReadInt64();
        // The length is a 32-bit unsigned field, so it is masked into a long to print values above
        // int.MaxValue as positive numbers.
        length = reader.ReadInt32() & 0xFFFFFFFFL;
        builder.Append(" (Offset=" + fileOffset + " Len=" + length + " Handle=" + BufferHelper.ToHexString(handle) + ")");
        break;
      }

      case FxpWrite: {
        reader.SkipByte();
        reader.ReadInt32();
        handle = reader.ReadBlob();
        fileOffset = reader.ReadInt64();
        length = reader.ReadInt32() & 0xFFFFFFFFL;
        builder.Append(" (Offset=" + fileOffset + " Len=" + length + " Handle=" + BufferHelper.ToHexString(handle) + ")");
        // File data is left out of the dump for WRITE and DATA packets unless includeFileData asks
        // for it.
        if(!includeFileData) {
          dumpData = false;
        }
        break;
      }

      case FxpStat: {
        reader.SkipByte();
        reader.ReadInt32();
        builder.Append(" (Path=" + reader.ReadString( "UTF-8") + ")");
        break;
      }

      case FxpLstat: {
        reader.SkipByte();
        reader.ReadInt32();
        builder.Append(" (Path=" + reader.ReadString( "UTF-8") + ")");
        break;
      }

      case FxpData: {
        reader.SkipByte();
        reader.ReadInt32();
        builder.Append(" (Len=" + reader.ReadInt32() + ")");
        if(!includeFileData) {
          dumpData = false;
        }
        break;
      }

      case FxpHandle: {
        reader.SkipByte();
        reader.ReadInt32();
        handle = reader.ReadBlob();
        builder.Append(" (Handle=" + BufferHelper.ToHexString(handle) + ")");
        break;
      }

      case FxpOpen: {
        reader.SkipByte();
        reader.ReadInt32();
        builder.Append(" (Path=" + reader.ReadString( "UTF-8") + ")");
        break;
      }

      case FxpClose: {
        reader.SkipByte();
        reader.ReadInt32();
        handle = reader.ReadBlob();
        builder.Append(" (Handle=" + BufferHelper.ToHexString(handle) + ")");
        break;
      }
    }

    if (dumpData) {
      DnReader dump = new DnReader();

      dump.Append(LineEnding);
      dump.AppendHexDump(e.GetRange(offset, e.GetLength() - offset));
      builder.Append(dump.ToText());
    }

    return builder.Build();
  }

  // Log SFTP packet
  public void LogPacket(DataEventArgs e, bool o) {
    // Level 2 logs the summary line only; level 3 and above adds the hex dump.
    if (GetLogLevel() > 1) {
      OnLog( GetLogLevel(), FormatPacketLog( e, o, (GetLogLevel() > 2), GetLogSftpFileData()), InfoCategory);
    }
  }

  /// <summary>
  /// Used by the "ResetRemotePath" key; no REALPATH request is made.
  /// </summary>
  private void SetRemotePathDirect(string e) {
    remotePath = e;
  }

  private bool IsBusyIo() {
    lock (SyncRoot) {
      return (sending || receiving);
    }
  }

  /// <summary>
  /// Actions 3, 4 and 8 are the ones InterruptSession lets finish by waiting, instead of closing
  /// the connection under them.
  /// </summary>
  private bool IsTransferring() {
    lock (SyncRoot) {
      return (currentAction == 3 || currentAction == 4 || currentAction == 8);
    }
  }

  private bool IsIdleLocked() {
    lock (SyncRoot) {
      return (currentAction == 0);
    }
  }

  /// <summary>
  /// Marks the running action as interrupted and wakes threads waiting on SyncRoot. When no
  /// transfer or listing is running, the base session is interrupted and the client closed; during
  /// one, a caller on a thread other than the owner spins in DoEvents until the loop notices the
  /// flag and currentAction changes, while the owner thread returns at once.
  /// </summary>
  internal override void InterruptSession() {
    if (! IsConnected()) {
      return;
    }
    bool notTransferring = (! IsTransferring());

    lock (SyncRoot) {
      // A second call while the flag is already set returns without repeating the close or the
      // wait.
      if (interrupted) {
        return;
      }

      interrupted = true;
      ThreadWaiter.PulseAll(SyncRoot);
    }

    if (notTransferring) {
      base.InterruptSession();
      Close(false, false);
    }
    else if (ThreadWaiter.CurrentThread() != GetOwnerThread()) {

      // The action is read once so the wait ends when RunAction's finally restores the previous
      // state.
      int action = currentAction;

      while (currentAction == action) {
        DoEvents();
      }
    }
  }

  /// <summary>
  /// Creates the shared SftpSession at most once: callers arriving while another open runs spin
  /// until it ends and then reuse the result. The openingSession flag is cleared in finally, so a
  /// failed open lets the next caller try again.
  /// </summary>
  private void EnsureSession() {
    lock (SyncRoot) {
      while (openingSession) {
        DoEvents();
      }

      if (sftpSession != null) {
        return;
      }

      openingSession = true;

      try {
        if (sftpSession != null) {
          return;
        }

        // Scans ChannelTable for a free index, wrapping modulo the maximum channel count; for
        // example with NextChannelIndex 3, a maximum of 8 and indexes 3 and 4 taken, index 5 is
        // used. Coming back to the start index means every slot is busy.
        int index = NextChannelIndex;
        while (ThreadWaiter.Get(ChannelTable, index + "") != null) {
          index = (index + 1) % GetMaxChannelCount();
          if (index == NextChannelIndex) {
            throw new EngineException(ErrorChannelOpen, "No channels available.");
          }
        }
        NextChannelIndex = index;

        LogInfo("Attempting to open \"session\" channel [" + index + "].");

        sftpSession = new SftpSession(this, "session", "" + index);
        sftpSession.Initialize( index, GetMaxWindowSize(), GetMaxPacketSize());
        ThreadWaiter.Put(ChannelTable, "" + index, sftpSession);
        // The new session copies the client's current settings; the setters in this class forward
        // only the resume flag to an existing session.
        sftpSession.SetOverwrite( resumeEnabled);
        sftpSession.SetTransferFlags( transferMode);
        sftpSession.SetWindowsPaths( allowBackslash);
        sftpSession.SetMaxPayloadSize( maxFileData);
        sftpSession.SetTextEncoding( localEol);
        sftpSession.SetMaxDraftVersion( protocolVersion);
        sftpSession.SetRetryDelayMs( timeout);
        sftpSession.SetFallbackCommand( fallbackCommand);
        sftpSession.SetTimeZone( fileTimeFormat);
        sftpSession.NegotiateProtocol( this);
      }
      finally {
        openingSession = false;
      }
    }
  }

  /// <summary>
  /// Runs one numbered action: it rejects a second action while one is running, reconnects first
  /// when needed, performs the protocol work and always restores the action state in finally.
  /// Failures are passed to OnError and stored in lastError, then thrown unless suppressErrors is
  /// set; the interrupt request, action 0, skips all of this.
  /// </summary>
  private void RunAction(int e) {
    int previousAction = GetActionState();

    lock (SyncRoot) {
      if (e == 0) {
        InterruptSession();
        return;
      }

      // Only one action may run at a time; currentAction is the guard, and it is set below under
      // the same lock.
      if (GetActionState() != 0) {
        throw new EngineException(143, "Busy performing current action.");
      }

      // Actions 1, 2, 11 and 26 run without a connection: 1 makes one, 11 resolves only when
      // connected, and 2 and 26 end the session. For the others a lost connection triggers a
      // nested action 1 when autoReconnect is set, which passes the busy check because
      // currentAction is still 0 here and restores it to 0 when done.
      if (e != 1 && e != 2 && e != 11 && e != 26 && !IsConnected()) {
        if (autoReconnect) {
          RequestAction(1);
        } else {
          throw new EngineException(ErrorConnectionClosed, "Connection disconnected.");
        }
      }

      currentAction = e;

      // The flag is per action, so an interrupt of an earlier action does not stop this one.
      interrupted = false;
    }

    BeginOperation();
    // Cleared so that a failure from an earlier action is not reported as this one's.
    lastError = null;

    try {
      DataEventArgs request = null;
      DataEventArgs reply = null;
      string path = null;

      switch (e) {
        // Opens a fresh "session" channel, starts the sftp subsystem or the fallback command,
        // exchanges INIT and VERSION, records server extensions and resolves the initial remote
        // path. The old session object is dropped and the discard range cleared, because request
        // ids on the new channel start over.
        case 1: {
          discardRange.Clear();

          base.ResetKeyState();
          BeginOperation();
          sftpSession = null;
          sftpChannel = CreateChannelByName( "session");
          int serverVersion;

          try {
            StartChannelService( sftpChannel, "subsystem", "sftp");
          }
          catch (EngineException ex) {
            if (BufferHelper.IsEmpty(fallbackCommand)) {
              LogInfo( "Request for sftp subsystem failed, fallback command is empty.");
              throw ex;
            }
            LogInfo( "Request for sftp subsystem failed, attempting fallback.");
            StartChannelService( sftpChannel, "exec", fallbackCommand);
          }

          // INIT carries the offered version instead of a request id; SendPacket does not stamp an
          // id for type 1, and ReceivePacket skips the id check for the VERSION reply, type 2.
          request = ProtocolHelpers.CreateMessage( 1);
          request.WriteInt32( protocolVersion);

          reply = SendAndReceive( request, 2, 0, "FXP initialization");
          serverVersion = reply.ReadInt32();
          NegotiatedProtocolVersion = Math.Min( protocolVersion, serverVersion);

          serverExtensions.Clear();
          // The rest of the VERSION reply is name/data string pairs, read until the packet is
          // exhausted.
          while (reply.GetPosition() < reply.GetLength()) {
            string extensionName = reply.ReadString();
            string extensionData = reply.ReadString();
            ThreadWaiter.Put(serverExtensions, extensionName, extensionData);

            // The "newline" extension sets the server's line ending only when the negotiated
            // version is above 3.
            if ((NegotiatedProtocolVersion > 3) && (extensionName.Equals("newline"))) {
              serverEol = BufferHelper.GetBytes(extensionData);
            }
          }

          LogInfo( "Negotiated SFTP protocol draft version: " + NegotiatedProtocolVersion);

          // With the default "." the path is sent unchanged, because AppendSlash leaves names
          // ending in "." alone, and the server's answer such as "/srv/data" comes back as
          // "/srv/data/". A failure is rethrown with the same error code and the path added to the
          // message.
          if (resolveRealPath) {
            try {
              remotePath = ResolvePath(AppendSlash(remotePath));
            }
            catch (EngineException ex) {
              string message = "Could not resolve initial remote path \"" +
               remotePath + "\": " + ex.GetMessageText();
              throw new EngineException(ex.GetErrorCode(), message);
            }
          }

          break;
        }

        case 26: {
          base.Logoff();

          break;
        }

        case 3: {
          // asyncTransfer selects the pipelined state machine or the loop that waits for each
          // reply.
          if (asyncTransfer) {
            DownloadAsync();
          } else {
            DownloadSync();
          }

          break;
        }

        // Actions 4 and 5 share one upload loop; inside it, currentAction decides whether the
        // remote size is fetched first so that writes continue at its end.
        case 4:
        case 5: {
          if (asyncTransfer) {
            UploadAsync();
          } else {
            UploadSync();
          }

          break;
        }

        case 14: {
          string filePath = "";

          // A target starting with the remote separator is used as an absolute path; any other is
          // combined with remotePath.
          if (requestTarget.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
           System.StringComparison.Ordinal)) {
            filePath = requestTarget;
          }
          else {
            filePath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, requestTarget);
          }

          TransferTask task = null;

          try {
            task = OpenTransferFile( filePath, 0);
          }
          finally {
            if (task != null) {
              CloseFileHandle( task.GetData());
            }
          }

          break;
        }

        case 6: {
          string filePath = "";

          if (requestTarget.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
           System.StringComparison.Ordinal)) {
            filePath = requestTarget;
          }
          else {
            filePath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, requestTarget);
          }

          request = ProtocolHelpers.CreateMessage( 13);
          request.WriteString( filePath, GetCharset());
          SendAndReceive( request, 101, 0, "File delete");

          break;
        }

        case 7: {
          string newPath = requestTarget;

          if (!requestTarget.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
           System.StringComparison.Ordinal)) {
            newPath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, newPath);
          }

          // Rename is refused only for a negotiated version of 1; the old path is always
          // remotePath combined with remoteFile.
          if (NegotiatedProtocolVersion == 1) {
            string message = "Server does not support renaming (version " +
             NegotiatedProtocolVersion + ").";
            throw new EngineException(1104, message);
          }

          path = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, remoteFile);
          request = ProtocolHelpers.CreateMessage( 18);
          request.WriteString( path, GetCharset());
          request.WriteString( newPath, GetCharset());
          SendAndReceive( request, 101, 0, "File rename");

          break;
        }

        case 8: {
          ListDirectoryEntries();

          break;
        }

        case 9: {
          string dirPath = null;

          // An absolute target starts building from "/", a relative one from the current remote
          // path; each path element is then appended in turn, so "a/b/c" under "/srv/" yields the
          // directories "/srv/a", "/srv/a/b" and "/srv/a/b/c".
          if (requestTarget.StartsWith(SshAlgorithms.PathSeparator, System.StringComparison.Ordinal)) {
            dirPath = "/";
          }
          else {
            dirPath = remotePath;
          }

          string[] parts = BufferHelper.Split(requestTarget, SshAlgorithms.PathSeparator);

          // In this mode every parent is created blindly and its failure ignored, since it usually
          // means the directory exists; only the failure of the last element is reported.
          if (ignoreMkdirErrors) {
            for (int i = 0; i < parts.Length - 1; i++) {
              dirPath = ProtocolHelpers.CombineUrl(allowBackslash, dirPath, parts[i]);
              request = ProtocolHelpers.CreateMessage(14);
              request.WriteString( dirPath, GetCharset());
              request.WriteInt32( 0x00000000);
              if (NegotiatedProtocolVersion >= 4) {
                request.WriteInt32( (1 << 1)); /* SSH_FILEXFER_ATTR_PERMISSIONS */
              }
              try {
                SendAndReceive( request, 101, 0, "Make directory");
              }
              catch (EngineException) {
              }
            }

            dirPath = ProtocolHelpers.CombineUrl(allowBackslash, dirPath, parts[parts.Length - 1]);
            request = ProtocolHelpers.CreateMessage(14);
            request.WriteString( dirPath, GetCharset());
            request.WriteInt32( 0x00000000);
            if (NegotiatedProtocolVersion >= 4) {
              request.WriteInt32( (1 << 1)); /* SSH_FILEXFER_ATTR_PERMISSIONS */
            }
            SendAndReceive( request, 101, 0, "Make directory");
          }
          else {
            // In this mode each element is first checked with a STAT and skipped when present, so
            // only missing directories are created and a failure on any of them is reported.
            for (int i = 0; i < parts.Length; i++) {
              dirPath = ProtocolHelpers.CombineUrl(allowBackslash, dirPath, parts[i]);

              // With forceMakeDirectory the last element is created even when it exists; for the
              // other elements CheckRemoteEntry counts a non-directory entry as missing, so MKDIR
              // is attempted on it.
              if (forceMakeDirectory && i == parts.Length - 1) { /* always create the last element */
              }
              else if (CheckRemoteEntry( dirPath, true)) { /* skip existing elements */
                continue;
              }

              request = ProtocolHelpers.CreateMessage(14);
              request.WriteString( dirPath, GetCharset());
              request.WriteInt32( 0x00000000);
              if (NegotiatedProtocolVersion >= 4) {
                request.WriteInt32( (1 << 1)); /* SSH_FILEXFER_ATTR_PERMISSIONS */
              }
              SendAndReceive( request, 101, 0, "Make directory");
            }
          }

          break;
        }

        case 10: {
          string dirPath = "";

          if (requestTarget.StartsWith(SshAlgorithms.PathSeparator, System.StringComparison.Ordinal)) {
            dirPath = requestTarget;
          }
          else {
            dirPath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, requestTarget);
          }

          request = ProtocolHelpers.CreateMessage( 15);
          request.WriteString( dirPath, GetCharset());
          SendAndReceive( request, 101, 0, "Remove directory");
          break;
        }

        case 11: {
          path = requestTarget;

          // An empty target becomes ".", which is not combined with remotePath, so it resolves
          // against the server's default directory instead of the current one.
          if (path == null || path.Length == 0) {
            path = GetDefaultPath();
          }

          // For example with remotePath "/srv/data/" and target "logs" the path becomes
          // "/srv/data/logs", then "/srv/data/logs/" after AppendSlash, and REALPATH returns the
          // canonical form stored as the new directory.
          if (remotePath != null && remotePath.Length > 0 &&
           !path.Equals(GetDefaultPath())) {
            path = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, path);
          }

          if (IsConnected() && resolveRealPath) {
            path = ResolvePath(AppendSlash(path));
          }

          remotePath = path;
          // The cached listing belonged to the old directory.
          directoryListing.Clear();

          break;
        }

        case 12: {
          TransferTask handleTask;

          if (fileAttributes == null) {
            string message = "FileAttributes must be set to a valid value before " +
              "attempting to update remote file properties.";
            throw new EngineException(1100, message);
          }

          handleTask = null;

          try {
            // A handle the session holds for this file is closed first so the attributes are
            // written on a fresh open.
            if (sftpSession != null) {
              sftpSession.CloseCachedHandleForPath( remotePath, remoteFile);
            }

            // From version 4 the attributes are set through an open handle with FSETSTAT; below
            // that, or when no handle was obtained, SETSTAT by path is used.
            if (NegotiatedProtocolVersion >= 4) {
              handleTask = OpenTransferFile( remoteFile, startByte);
            }

            if (handleTask != null) {
              request = ProtocolHelpers.CreateMessage( 10);
              request.WriteBlob( handleTask.GetData());
            }
            else {
              path = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, remoteFile);
              request = ProtocolHelpers.CreateMessage( 9);
              request.WriteString( path, GetCharset());
            }

            fileAttributes.WriteTo( request, NegotiatedProtocolVersion);
            SendAndReceive( request, 101, 0, "Set file properties");
          }
          finally {
            // The handle opened above is closed whether or not the set succeeded, and only while
            // the connection is still up.
            if (NegotiatedProtocolVersion >= 4) {
              if (IsConnected() && handleTask != null) {
                CloseFileHandle( handleTask.GetData());
              }
            }
          }

          // The attributes are read back so the cache reflects what the server applied.
          fileAttributes = QueryAttributes( remoteFile, symlinkAttrs);
          break;
        }

        case 13: {
          fileAttributes = QueryAttributes( remoteFile, symlinkAttrs);
          break;
        }

        case 15: {
          VerifyFileHash();

          break;
        }

        case 16: {
          QuerySpaceInfo();

          break;
        }

        case 27: {
          CopyRemoteFile();

          break;
        }

        case 28: {
          CopyRemoteData();

          break;
        }
      }
    }
    catch (EngineException ex) {
      // Errors are reported to the event host even when suppressErrors keeps them from being
      // thrown.
      OnError( ex.GetErrorCode(), ex.GetMessageText());
      lastError = ex;
    }
    finally {
      EndOperation();

      lock (SyncRoot) {
        // A nested reconnect runs as action 1 inside another action, and the outer action still
        // needs its requestTarget, so only non-reconnect actions clear it.
        if (currentAction != 1) {
          requestTarget = "";
        }
        // Restores the state read on entry, normally 0, so IsIdle turns true again even after an
        // exception.
        currentAction = previousAction;

        // Throwing here skips SignalStateChanged and the session Process call below.
        if (lastError != null && (! suppressErrors)) {
          throw lastError;
        }

        SignalStateChanged();
      }

      if (sftpSession != null) {
        sftpSession.Process();
      }
    }
  }

  // Returns the file's attributes.
  private SftpAttributes QueryAttributes(string e, bool o) {
    // Looks up a file's attributes either with STAT, or LSTAT when o is set, or, when useFxpStat
    // is off, by listing the current directory and picking the entry named remoteFile. Returns
    // null when the listing has no such entry.
    if (! e.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
     System.StringComparison.Ordinal)) {
      e = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, e);
    }

    if (useFxpStat) {
      DataEventArgs request = ProtocolHelpers.CreateMessage((byte)((o) ? 7 : 17));
      request.WriteString( e, GetCharset());
      if (NegotiatedProtocolVersion >= 4) {
        // From version 4 STAT carries a flags word; all low 16 bits are set so the server may
        // include every attribute it supports.
        request.WriteInt32( 0x0000FFFF);
      }

      return new SftpAttributes( SendAndReceive( request, 105, 0, "Get file properties"), NegotiatedProtocolVersion);
    }

    // The listing always covers remotePath and compares names with remoteFile, whatever path e was
    // built into above.
    OpenRemoteDirectory( remotePath);
    DataEventArgs readRequest;
    bool done = false;

    try {
      do {
        CheckInterrupted();

        readRequest = ProtocolHelpers.CreateMessage(12);
        readRequest.WriteBlob( directoryHandle);

        // Status 1 is accepted, so the end of the listing comes back as a STATUS packet and ends
        // the loop instead of throwing.
        DataEventArgs reply = SendAndReceive( readRequest, 104, 1, "Read remote directory");

        if (SshSession.GetMessageType( reply) == 104) {
          for (int count = reply.ReadInt32(), i = 0; i < count; i++) {
            string name = reply.ReadString( GetCharset());

            // Version 3 and below send a long name after each file name; it is read only to reach
            // the attributes.
            if (NegotiatedProtocolVersion <= 3) {
              reply.ReadString(GetCharset());
            }

            SftpAttributes attributes = new SftpAttributes( reply, NegotiatedProtocolVersion);

            if (name.Equals(remoteFile)) {
              return attributes;
            }
          }
        }
        else if (SshSession.GetMessageType( reply) == 101) {
          done = true;
        }
      }
      while (! done);
    }
    finally {
      // The directory handle is closed on every path out, including the early return of a match.
      CloseRemoteDirectory();
    }

    return null;
  }

  /// <summary>
  /// Asks the server to hash the whole remote file through the check-file-handle extension and
  /// compares the result with a hash of localFile computed with the algorithm the server chose. A
  /// difference in length or in any byte throws 1109; the remote handle is closed in finally.
  /// </summary>
  private void VerifyFileHash() {
    TransferTask task = null;

    try {
      task = OpenTransferFile( remoteFile, startByte);

      DataEventArgs request = ProtocolHelpers.CreateMessage( 200);
      request.WriteString( "check-file-handle");
      request.WriteBlob( task.GetData());
      request.WriteString(EmptyBytes.FipsMode ? BasicHashAlgorithms : FullHashAlgorithms);
      // Offset 0, length 0 and block size 0 request a single hash over the entire file.
      request.WriteInt64( 0L); /* offset */
      request.WriteInt64( 0L); /* length */
      request.WriteInt32( 0); /* block size */

      DataEventArgs reply = SendAndReceive( request, 201, 0, "Check file hash");

      // The reply names the chosen algorithm first; everything after it is the hash bytes.
      string algorithm = reply.ReadString();
      byte[] remoteHash = reply.ReadRaw( reply.GetRemaining());

      ByteQueue2 localHash = new ByteQueue2();
      try {
        // A failure reading or hashing the local file leaves localHash empty, which then fails the
        // length comparison below unless the server's hash is empty too.
        long length = new ScpIO.LocalFileInfo( localFile).Length;
        localHash.Append( ProtocolHelpers.ComputeHash(localFile, 0L, length, algorithm));
      }
      catch (System.Exception) {
      }

      if (localHash.GetLength() == remoteHash.Length) {
        bool match = true;

        for (int i = 0; i < remoteHash.Length; i++) {
          if (localHash.ByteAt( i) != remoteHash[i]) {
            match = false;
            break;
          }
        }

        if (match) {
          return;
        }
      }

      throw new EngineException(1109, "Hashes do not match. The remote file is different from the local" +
        "file.");
    }
    finally {
      if (task != null) {
        CloseFileHandle( task.GetData());
      }
    }
  }

  // Returns the available space reported by the server.
  public long GetAvailableSpace() {
    return availableSpace;
  }

  // Queries the file system's available, free and total space.
  private void QuerySpaceInfo() {
    DataEventArgs request = ProtocolHelpers.CreateMessage( 200);
    request.WriteString( "statvfs@openssh.com");
    request.WriteString( remotePath);
    DataEventArgs reply = new DataEventArgs();

    try {
      reply = SendAndReceive( request, 201, 0, "Statvfs");

      long blockSize = 0;
      long blocks = 0;
      long freeBlocks = 0;
      long availableBlocks = 0;

      // The reply is eleven 64-bit fields in a fixed order; all are read, even unused ones, to
      // keep the position consistent.
      blockSize = reply.ReadInt64(); /* file system block size */
      reply.ReadInt64(); /* fundamental block size */
      blocks = reply.ReadInt64(); /* total blocks */
      freeBlocks = reply.ReadInt64(); /* free blocks */
      availableBlocks = reply.ReadInt64(); /* free blocks for non-privileged users */
      reply.ReadInt64(); /* total file nodes */
      reply.ReadInt64(); /* free file nodes */
      reply.ReadInt64(); /* free file nodes for non-privileged users */
      reply.ReadInt64(); /* file system id */
      reply.ReadInt64(); /* file system flags */
      reply.ReadInt64(); /* maximum file name length */
      // Each figure is a block count times the block size; for example 4096-byte blocks with
      // 262144 total and 131072 free give a total of 1073741824 bytes and 536870912 free.
      availableSpace = availableBlocks * blockSize;
      freeSpace = freeBlocks * blockSize;
      totalSpace = blocks * blockSize;
    }
    catch (System.Exception ex) {
      freeSpace = totalSpace = 0;

      OnError( ex.GetHashCode(), EngineException.MessageOf( ex));
      /* Fall back to the "space-available" extension. */
      request = ProtocolHelpers.CreateMessage( 200);
      request.WriteString( "space-available");
      request.WriteString( remotePath);
      reply = new DataEventArgs();

      try {
        reply = SendAndReceive( request, 201, 0, "Query available space");
      }
      catch (System.Exception inner) {
        freeSpace = totalSpace = 0;

        OnError( inner.GetHashCode(), EngineException.MessageOf( inner));
        return;
      }

      try {
        long bytesOnDevice = 0;
        long unusedBytesOnDevice = 0;
        long bytesAvailableToUser = 0;
        long unusedBytesAvailableToUser = 0;

        bytesOnDevice = reply.ReadInt64();
        unusedBytesOnDevice = reply.ReadInt64();
        bytesAvailableToUser = reply.ReadInt64();
        unusedBytesAvailableToUser = reply.ReadInt64();
        reply.ReadInt32(); /* bytes per allocation unit */

        // Device-wide figures win when non-zero, user figures fill in otherwise; for example
        // device fields of 0 with 500 bytes for the user and 200 unused give freeSpace 200,
        // availableSpace 200 and totalSpace 500.
        freeSpace = (unusedBytesOnDevice > 0) ? unusedBytesOnDevice : unusedBytesAvailableToUser;
        availableSpace = (unusedBytesAvailableToUser > 0) ? unusedBytesAvailableToUser : freeSpace;
        totalSpace = (bytesOnDevice > 0) ? bytesOnDevice : bytesAvailableToUser;
      }
      catch (System.Exception) {
        freeSpace = totalSpace = 0;
      }
    }

    return;
  }

  /// <summary>
  /// Relative source and target names are combined with remotePath; the boolean sent after the two
  /// paths is resumeEnabled, and any status other than OK throws.
  /// </summary>
  public void CopyRemoteFile() {
    string source = remoteFile;

    if (! source.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
     System.StringComparison.Ordinal)) {
      source = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, remoteFile);
    }

    string target = copyTargetPath;

    if (! target.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
     System.StringComparison.Ordinal)) {
      target = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, copyTargetPath);
    }

    DataEventArgs request = ProtocolHelpers.CreateMessage( 200);
    request.WriteString( "copy-file");
    request.WriteString( source);
    request.WriteString( target);
    request.WriteBoolean( resumeEnabled);

    SendAndReceive( request, 101, 0, "Copy remote file");
  }

  // Copies data of a remote file to another remote file on the server.
  public void CopyRemoteData() {
    TransferTask source = null;
    TransferTask target = null;

    try {
      string sourcePath = remoteFile;

      if (! sourcePath.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
       System.StringComparison.Ordinal)) {
        sourcePath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, remoteFile);
      }

      try {
        // OpenTransferFile and CreateOpenRequest choose the open mode and attribute lookup from
        // currentAction, so it is set to the download value and then the upload value and restored
        // to 28 after each open.
        currentAction = 3;
        source = OpenTransferFile( sourcePath, 0);
      }
      finally {
        currentAction = 28;
      }

      string targetPath = copyTargetPath;

      if (! targetPath.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
       System.StringComparison.Ordinal)) {
        targetPath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, copyTargetPath);
      }

      try {
        currentAction = 4;
        target = OpenTransferFile( targetPath, copyDestOffset);
      }
      finally {
        currentAction = 28;
      }

      DataEventArgs request = ProtocolHelpers.CreateMessage( 200);
      request.WriteString( "copy-data");
      request.WriteBlob( source.GetData()); /* source handle */
      request.WriteInt64( startByte); /* source offset */
      request.WriteInt64( copyLength); /* length */
      request.WriteBlob( target.GetData()); /* destination handle */
      request.WriteInt64( copyDestOffset); /* destination offset */
      SendAndReceive( request, 101, 0, "Copy remote data");
    }
    finally {
      if (source != null) {
        CloseHandle( source.GetData());
      }
      if (target != null) {
        CloseHandle( target.GetData());
      }
    }
  }

  /*
   * Copies a remote file by reading it and writing the data to the destination.
   */
  private void CopyFileData(string sourceDir, string sourceFile, string destDir, string destFile, long size) {
    byte[] buffer = new byte[maxFileData];
    long offset = 0;

    try {
      while (offset < size) {
        // Each step copies at most maxFileData bytes: a 70000-byte file with the 32768 default
        // goes over as 32768, 32768 and 4464 bytes.
        int toRead = (int) Math.Min( buffer.Length, size - offset);

        int read = ReadCopyChunk( sourceDir, sourceFile, offset, toRead, buffer);
        // A read that returns nothing before size bytes were copied means the source shrank or
        // failed.
        if (read <= 0) {
          throw new EngineException(1103, "CopyFile failed: Unexpected end of source file.");
        }

        WriteCopyChunk( destDir, destFile, offset, read, buffer);

        offset += read;
      }

      SftpAttributes attributes = new SftpAttributes();
      attributes.SetSize( size);
      attributes.SetFlags( 1);

      RequestSetProperties();
    }
    finally {
      // Cached session handles for both files are released even when the copy fails; the keys are
      // directory and file name joined as plain strings.
      ReleaseCopyResource( sourceDir + sourceFile);

      ReleaseCopyResource( destDir + destFile);
    }
  }

  // Sends a packet and returns the reply.
  private DataEventArgs SendAndReceive(DataEventArgs e, byte expectedType, int acceptedStatus, string operation) {
    lock (SyncRoot) {
      receiving = true;
      // Reset so callers can tell afterwards which accepted status, if any, came back.
      lastStatusCode = 0;
    }

    try {
      SendPacket( e);
      return ReceivePacket(expectedType, acceptedStatus, requestId, operation);
    }
    finally {
      lock (SyncRoot) {
        receiving = false;
        // Waiting threads are woken whether the exchange succeeded or failed.
        ThreadWaiter.PulseAll(SyncRoot);
      }
    }
  }

  /// <summary>
  /// Sends a caller-supplied packet given as hex, after a 4-byte placeholder that SendPacket fills
  /// with the length; the request id is overwritten as usual unless the type byte is 1. Status
  /// checks are turned off with -1, so the reply is returned as hex whatever it is.
  /// </summary>
  private string SendRawPacket(string e) {
    byte[] data = FromHexString( e);
    DataEventArgs request = new DataEventArgs();

    request.WriteInt32(0);
    request.WriteRaw( data);

    DataEventArgs reply = SendAndReceive( request, 0x00, -1, "");

    return ToHexString( reply.ToArray());
  }

  /// <summary>
  /// A pending renegotiation counts as incomplete, so SendPacket holds packets until the new keys
  /// are in place.
  /// </summary>
  protected internal override bool IsKexComplete() {
    return (base.IsKexComplete() && (! RenegotiationPending));
  }

  /// <summary>
  /// Finishes and sends one packet: it waits until no other send is in progress and the key
  /// exchange is complete, writes the length prefix, stamps a new request id at offset 5 for every
  /// type except INIT, and logs the packet in finally whether or not the send succeeded.
  /// </summary>
  private void SendPacket( DataEventArgs e) {
    lock (SyncRoot) {
      while (sending) {
        DoEvents();
      }

      if (! sending) {
        while (! IsKexComplete()) {
          DoEvents();
        }
      }

      sending = true;
    }

    try {
      /* Set the packet length, excluding the 4 bytes of the length itself. */
      e.SetInt32At(0, e.GetLength() - 4);

      if (e.GetByte(4) != 0x01) {
        // The id is incremented before use, so requestId names this packet once the method
        // returns.
        e.SetInt32At(5, ++requestId);
      }

      sftpChannel.SendDataRange(e.GetBuffer(), 0, e.GetLength());
    }
    finally {
      LogPacket( e, true);

      lock (SyncRoot) {
        sending = false;
        ThreadWaiter.PulseAll(SyncRoot);
      }
    }
  }

  /// <summary>
  /// Takes replies from incomingPackets until one is usable, then checks its id and type. Replies
  /// to abandoned requests inside discardRange are logged and dropped, and the range is cleared at
  /// the first reply outside it. A STATUS other than OK or acceptedStatus, or an unexpected type,
  /// becomes an exception; acceptedStatus -1 skips both checks.
  /// </summary>
  protected internal DataEventArgs ReceivePacket(int expectedType, int acceptedStatus, int expectedId, string operation) {
    DataEventArgs packet = null;
    int type = 0;

    while (true) {
      lock (SyncRoot) {
        receiving = true;

        try {
          // DoEvents pulls channel data, which NotifyChannelRequest turns into packets; a dropped
          // connection ends the wait with ErrorDisconnected.
          while (incomingPackets.Count == 0) {
            DoEvents();
            if (! IsConnected()) {
              string message = "Encountered error while waiting for packet: server disconnected.";
              throw new EngineException(ErrorDisconnected, message);
            }
          }
        }
        finally {
          receiving = false;
          ThreadWaiter.PulseAll(SyncRoot);
        }
      }

      packet = (DataEventArgs) incomingPackets[0];
      incomingPackets.RemoveAt(0);

      type = SshSession.GetMessageType( packet);

      // The VERSION reply has no request id, and with no discard range every reply is wanted.
      if (type == 2 || discardRange.IsEmpty()) {
        break;
      }

      int id = packet._97B( 0x01);

      /* Replies outside the discard range are processed. */
      if (! discardRange.Contains( id)) {
        discardRange.Clear();
        break;
      }

      /* Replies to abandoned requests are logged and discarded. */
      LogPacket( packet, false);
    }

    try {
      if (type != 2) {
        // The id follows the type byte; a mismatch means the reply belongs to another request and
        // throws instead of being handed back.
        lastResponseId = packet.ReadInt32();

        if (lastResponseId != expectedId) {
          string message = "" + operation + " failed: received invalid response from server (expected response id " + expectedId + "; received "
            + (lastResponseId) + ").";
          throw new EngineException(ErrorUnexpectedMessage, message);
        }
      }

      if (acceptedStatus != -1) {
        if (type == 101) {
          lastStatusCode = packet.ReadInt32();
          // Status 0 is OK, and acceptedStatus lets one failure code through, such as 1 for end of
          // file or 2 for a missing path, so the caller can test lastStatusCode.
          if (!(lastStatusCode == 0x00000000 || lastStatusCode == acceptedStatus)) {
            string statusText = null;

            // Above version 2 the server sends its own message text; older versions get a text
            // looked up from the code.
            if (NegotiatedProtocolVersion > 2) {
              statusText = packet.ReadString( GetCharset());
            }
            else {
              statusText = ProtocolHelpers.GetStatusMessage( lastStatusCode);
            }

            string message = operation + " failed [" + lastStatusCode + "]";
            if (statusText != null && statusText.Length > 0) {
              message = message + ": " + statusText;
            }

            if (! message.EndsWith(Period, System.StringComparison.Ordinal)) {
              message += Period;
            }

            throw new EngineException(1103, message);
          }
        }
        else if (type != expectedType) {
          string message = "" + operation + " failed: received invalid response from server (expected response "
            + "type " + expectedType + "; received " + type + ").";
          throw new EngineException(ErrorUnexpectedMessage, message);
        }
      }

      // The reply is held until sftpChannel._ZLe() reports a positive value, pumping DoEvents in
      // the meantime.
      while (sftpChannel._ZLe() <= 0L) {
        DoEvents();
      }
    }
    finally {
      LogPacket( packet, false);
    }

    return packet;
  }

  /// <summary>
  /// Skips the request when disconnected or when the handle is empty, so it can be called for a
  /// directory that was never opened.
  /// </summary>
  private void CloseHandle(byte[] e) {
    if (! IsConnected()) {
      return;
    }

    if (! ByteQueue2.BytesEqual( e, EmptyBytes.Empty)) {
      DataEventArgs request = ProtocolHelpers.CreateMessage( 4);
      request.WriteBlob( e);

      SendAndReceive( request, 101, 0, "Close file handle(" + BufferHelper.ToHexString(e) + ")");
    }
  }

  // Marks outstanding replies for discarding and closes the open handles.
  private void FinishTransfers(ScpIO.ObjectList e) {
    int lowestId = requestId;
    bool hasPending = false;

    for (int i = 0; i < e.Count; i++) {
      TransferTask task = (TransferTask)e[i];

      // The lowest id still awaited by any task marks the start of the range to ignore.
      if (task.PendingQueue.GetCount() > 0 && task.PendingQueue.Peek() <= lowestId) {
        lowestId = task.PendingQueue.Peek();
        hasPending = true;
      }
    }

    if (hasPending) {
      if (discardRange.IsEmpty()) {
        discardRange.SetRange( lowestId, requestId);
      } else {
        discardRange.SetEnd( requestId);
      }
    }

    try {
      for (int i = 0; i < e.Count; i++) {
        TransferTask task = (TransferTask)e[i];

        if (! task.IsClosed()) {
          task.Close();
        }

        if (task.GetData() != null && task.GetData().Length != 0) {
          if (IsConnected()) {
            // Tags below 7 mean the close request was never sent for this handle.
            if (task.PendingQueue.GetTag() < 7) {
              CloseFileHandle( task.GetData());
            }
          }
        }
      }
    }
    finally {
      // Requests sent during the cleanup above raised requestId, so the end of the range is moved
      // up to cover them.
      if (! discardRange.IsEmpty()) {
        discardRange.SetEnd( requestId);
      }
    }
  }

  /// <summary>
  /// OPENDIR for the path; the handle is kept in directoryHandle for the READDIR calls and
  /// CloseRemoteDirectory.
  /// </summary>
  public void OpenRemoteDirectory(string e) {
    if (useSftpChannel) {
      sftpSession.BeginOpenDirectory( e);
      return;
    }
    DataEventArgs request = ProtocolHelpers.CreateMessage( 11);
    request.WriteString( e, GetCharset());
    DataEventArgs reply = SendAndReceive( request, 102, 0, "Open remote directory");
    directoryHandle = reply.ReadBlob();
  }

  public void CloseRemoteDirectory() {
    if (useSftpChannel) {
      sftpSession.CloseOpenDirectory();
      return;
    }
    CloseHandle( directoryHandle);
    directoryHandle = EmptyBytes.Empty;
  }

  // Lists the current remote directory, applying the file masks.
  private void ListDirectoryEntries() {
    directoryListing.Clear();

    if (remotePath == null || remotePath.Length == 0) {
      string message = "You must set RemotePath before attempting to list the directory.";
      throw new EngineException(1106, message);
    }

    OpenRemoteDirectory(remotePath);

    bool done = false;

    try {
      RaiseStartTransfer(0x01, "",
       remotePath);
      for (DataEventArgs request; ; ) {
        CheckInterrupted();

        request = ProtocolHelpers.CreateMessage( 12);
        request.WriteBlob( directoryHandle);

        DataEventArgs reply = SendAndReceive( request, 104, 1, "Read remote directory");
        if (SshSession.GetMessageType( reply) == 104) {
          int count = reply.ReadInt32();

          // An empty NAME packet also ends the listing, after the current batch is handled.
          if (count == 0) {
            OnLog(1, "Empty directory listing packet. Aborting read remote " +
              "directory.", InfoCategory);

            done = true;
          }

          for (int i = 0; i < count; i++) {
            string fileName = reply.ReadString( GetCharset());
            string longName = fileName;

            // Below version 4 each entry carries a long listing line; from version 4 the file name
            // doubles as the entry text.
            if (NegotiatedProtocolVersion <= 3) {
              longName = reply.ReadString( GetCharset());
            }

            SftpAttributes attributes = new SftpAttributes( reply, NegotiatedProtocolVersion);
            // Exposed through the Attr keys of GetOrSetConfig only while this entry is being
            // built.
            currentEntryAttributes = attributes;
            DirectoryEntry entry = new DirectoryEntry( longName, fileName, attributes.IsDirectory, attributes.IsSymlink, attributes.Size, FormatTime( attributes.CreateTime));

            entry.SetAccessTime( FormatTime( attributes.AccessTime));
            entry.SetPermissions( attributes.GetPermissions());

            // Owner and group names become numeric ids only when they parse as integers; other
            // names leave the ids unset.
            if (attributes.GetOwnerName().Length > 0) {
              try {
                entry.SetOwnerId( Int32.Parse(attributes.GetOwnerName()));
              }
              catch (System.Exception) {
              }
            }

            if (attributes.GetGroupName().Length > 0) {
              try {
                entry.SetGroupId( Int32.Parse(attributes.GetGroupName()));
              }
              catch (System.Exception) {
              }
            }

            // remoteFile serves as the include mask and excludeFileMask as the exclude mask; with
            // neither set, every entry is kept. With a delimiter each mask is a list: for
            // remoteFile "*.txt;*.log", excludeFileMask "b*" and delimiter ";", "a.log" is kept
            // and "b.txt" dropped.
            bool include = BufferHelper.IsEmpty(remoteFile) && BufferHelper.IsEmpty(excludeFileMask);
            if (! include) {
              if(!BufferHelper.IsEmpty(fileMaskDelimiter)) {
                if(!BufferHelper.IsEmpty(remoteFile)) {
                  string[] masks = BufferHelper.SplitTokens(remoteFile, fileMaskDelimiter, true);
                  for(int m = 0; (m < masks.Length) && (!include); m++) {
                    include = FileMaskMatcher.Matches(fileName, masks[m], ignoreMaskCase);
                  }
                }
                else {
                  include = true;
                }
                if(!BufferHelper.IsEmpty(excludeFileMask)) {
                    string[] excludes = BufferHelper.SplitTokens(excludeFileMask, fileMaskDelimiter, true);
                    bool excluded = false;
                    for(int x = 0; (x < excludes.Length) && (!excluded); x++) {
                        excluded = FileMaskMatcher.Matches(fileName, excludes[x], ignoreMaskCase);
                    }
                    if(excluded) {
                        include = false;
                    }
                }
              }
              else {
                if(!BufferHelper.IsEmpty(remoteFile)) {
                  include = FileMaskMatcher.Matches(fileName, remoteFile, ignoreMaskCase);
                }
                else {
                  include = true;
                }
                if((!BufferHelper.IsEmpty(excludeFileMask))
                 && FileMaskMatcher.Matches(fileName, excludeFileMask, ignoreMaskCase)) {
                  include = false;
                }
              }
            }

            if (include) {
              AddDirectoryEntry(entry);
            }

            currentEntryAttributes = null;
          }
        }
        else if (SshSession.GetMessageType( reply) == 101) {
          done = true;
        }

        if (done) {
          break;
        }
      }
    }
    catch (EngineException) {
      // The READDIR that failed may still be answered later, so its id is put into the discard
      // range before the error is passed on.
      if (discardRange.IsEmpty()) {
        discardRange.SetRange( requestId, requestId);
      } else {
        discardRange.SetEnd( requestId);
      }

      // Checked before rethrowing so that an interrupt is reported as an interrupt instead of the
      // protocol error it caused.
      CheckInterrupted();
      throw;
    }
    finally {
      try {
        // The handle is closed even after a failure; a failed close marks its id for discarding
        // the same way.
        CloseRemoteDirectory();
      }
      catch (EngineException) {
        if (discardRange.IsEmpty()) {
          discardRange.SetRange( requestId, requestId);
        } else {
          discardRange.SetEnd( requestId);
        }

        CheckInterrupted();

        throw;
      }
    }

    // Not raised when the listing failed, because the exception skips this line.
    RaiseEndTransfer( 0x01, "", remotePath);
  }

  /// <summary>
  /// Opens a file by directory and name and returns the raw handle; the mode passed to
  /// CreateOpenRequest is 4 for append and 3 otherwise, the same numbers as the upload and download
  /// actions.
  /// </summary>
  public byte[] OpenRemoteFile(string directory, string fileName, bool append) {
    if (useSftpChannel) {
      return sftpSession.OpenFileHandle(directory, fileName, append);
    }

    DataEventArgs request = ProtocolHelpers.CreateOpenRequest(directory, fileName, ((append) ? 4 : 3), 0, NegotiatedProtocolVersion, transferMode, resumeEnabled, allowBackslash,
     EmptyBytes.RemotePathSeparator, GetCharset());

    return SendAndReceive( request, 102, 0, "Open remote file").ReadBlob();
  }

  /*
   * Opens the remote file for the current action. For downloads and appends
   * the file's attributes are queried first so that the size and times are known.
   */
  private TransferTask OpenTransferFile(string e, long o) {
    // An empty name would otherwise open the directory path itself.
    if (e.Length == 0) {
      string message = "You must set RemoteFile before attempting a download or upload.";
      throw new EngineException(1107, message);
    }

    SftpAttributes attributes = null;
    // Attributes are needed when downloading, for the size and times, and when appending to an
    // existing file, for the size that becomes the start offset.
    if (currentAction == 3 || (currentAction == 5 && FileExists( e))) {
      attributes = QueryAttributes( e, false);
    }

    DataEventArgs request = ProtocolHelpers.CreateOpenRequest(remotePath, e, currentAction, o, NegotiatedProtocolVersion, transferMode, resumeEnabled, allowBackslash,
     EmptyBytes.RemotePathSeparator, GetCharset());
    DataEventArgs reply = SendAndReceive( request, 102, 0, "Open remote file");
    TransferTask task = new TransferTask( e, reply.ReadBlob());

    // When appending, writing starts at the remote size, so the requested offset is ignored.
    if (currentAction == 5 && attributes != null) {
      task.SetStartByte( attributes.Size);
    } else {
      task.SetStartByte( o);
    }

    // A transferLimit of 0 leaves the byte count unlimited.
    task.TotalLength = transferLimit;

    // Size goes to BytesDone and the three times to MaxBytes, ChunkSize and Timeout, from which
    // the download loops later set local file times.
    if (attributes != null) {
      task.SetBytesDone( attributes.Size);
      task.SetMaxBytes( attributes.CreateTime);
      task.SetChunkSize( attributes.AccessTime);
      task.SetTimeout( attributes.ModifyTime);
    }

    return task;
  }

  public void CloseFileHandle(byte[] e) {
    if (useSftpChannel) {
      sftpSession.BeginCloseHandle( e);
      return;
    }
    CloseHandle( e);
  }

  // Starts queued transfers, up to the simultaneous transfer limit.
  private void StartQueuedTransfers(ScpIO.ObjectList e) {
    lock (SyncRoot) {
      while (transferQueue.Count >= 2 && e.Count < simultaneousTransferLimit) {
        if (! IsConnected()) {
          string message = "Connection closed unexpectedly.";
          throw new EngineException(ErrorConnectionClosed, message);
        }
        string remoteName = (string) transferQueue[0];
        string localName = (string) transferQueue[1];

        transferQueue.RemoveAt(0);
        transferQueue.RemoveAt(0);

        try {
          TransferTask task = null;

          // Action 3 opens for download and prepares the local file; every other action opens the
          // local file for reading first so the upload size is known.
          if (currentAction == 3) {
            task = OpenTransferFile( remoteName, 0);
            task.PrepareDownload( localName, resumeEnabled);

            RaiseStartTransfer(0x01, task.GetFilePath(),
              task.GetFileName());
          }
          else {
            long[] size = new long[1];
            ScpIO.StreamAdapter stream = null;

            try {
              stream = TransferTask.OpenForUpload( localName, size, 0);
              task = OpenTransferFile( remoteName, 0);
              task.AttachSource( localName, stream, true);
              task.SetBytesDone( size[0]);

              RaiseStartTransfer(0x00, task.GetFilePath(),
                task.GetFileName());
            }
            catch (EngineException ex) {
              // The local stream is closed when the remote open fails, so no file handle stays
              // open for a task that was never added.
              if (stream != null) {
                try {
                  stream.Close();
                }
                catch (System.IO.IOException) {
                }
              }
              throw ex;
            }
          }

          if (task != null) {
            e.Add( task);
          }
        }
        catch (EngineException ex) {
          RaiseError( ex.GetErrorCode(), ex.GetMessageText(), localName,
           remoteName);
        }
      }
    }
  }

  // Returns the target of a symbolic link.
  private string ReadLink(string e) {
    if (NegotiatedProtocolVersion < 3) {
      throw new EngineException(1103, "Not supported for SFTP version " + NegotiatedProtocolVersion);
    }

    DataEventArgs request = ProtocolHelpers.CreateMessage( 19);
    request.WriteString( e, GetCharset());

    DataEventArgs reply = SendAndReceive( request, 104, 5, "Read link.");

    if (lastStatusCode == 5) {
      string message = "Cannot resolve symbol link \"" + e + "\": link target does not exist.";
      throw new EngineException(1106, message);
    }

    // The NAME reply starts with a count that is skipped; the first name is the link target.
    reply.ReadInt32();
    e = reply.ReadString( GetCharset());

    return e;
  }

  // Pipelined download of one or more files.
  private void DownloadAsync() {
    ScpIO.ObjectList tasks = new ScpIO.ObjectList();
    bool singleFile = false;

    lock (SyncRoot) {
      // With an empty queue the single file described by RemoteFile, LocalFile, StartByte and the
      // transfer limit is prepared; its errors are thrown instead of raised as events.
      if (transferQueue.Count <= 0) {
        singleFile = true;

        TransferTask primary = new TransferTask( remoteFile, null);
        primary.TotalLength = transferLimit;
        primary.SetStartByte( startByte);
        primary.SetBytesTotal( startByte);
        primary.SetFilePath( localFile);
        primary.SetFileName( remoteFile);
        primary.PendingQueue.SetCapacity( maxOutstandingPackets);

        // Without STAT the task starts at the open step and its size stays unknown, so reads go
        // out one at a time until end of file.
        if (useFxpStat) {
          primary.PendingQueue.SetTag(0);
        } else {
          primary.PendingQueue.SetTag(3);
        }

        try {
          if (downloadStream != null) {
            primary.AttachOutput( downloadStream, OwnsTransferStreams);
          } else {
            primary.PrepareDownload( localFile, resumeEnabled);
          }
        } catch (EngineException ex) {
          try {
            primary.Close();
          } catch (EngineException) {
          }

          throw ex;
        }

        tasks.Add( primary);

        RaiseStartTransfer(0x01, primary.GetFilePath(),
         primary.GetFileName());

        // StartByte applies to this one file only; later opens in this action start at 0.
        startByte = 0;
      }
    }

    if (! IsConnected()) {
      throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
    }

    lock (SyncRoot) {
      try {
        while (transferQueue.Count > 0 || tasks.Count > 0) {
          if (transferQueue.Count > 0) {
            // After an interrupt no new queued files are started, and the loop ends once the
            // active ones are gone.
            if (interrupted && tasks.Count == 0) {
              return;
            }

            while (! interrupted && transferQueue.Count >= 2 && tasks.Count < simultaneousTransferLimit) {
              if (! IsConnected()) {
                throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
              }
              string remoteName = (string) transferQueue[0];
              string localName = (string) transferQueue[1];

              transferQueue.RemoveAt(0);
              transferQueue.RemoveAt(0);

              try {
                TransferTask queued = new TransferTask( remoteName, null);

                queued.SetFilePath( localName);
                queued.SetFileName( remoteName);
                queued.PendingQueue.SetCapacity( maxOutstandingPackets);
                if (useFxpStat) {
                  queued.PendingQueue.SetTag(0);
                } else {
                  queued.PendingQueue.SetTag(3);
                }

                queued.PrepareDownload( localName, resumeEnabled);

                RaiseStartTransfer(0x01, queued.GetFilePath(),
                 queued.GetFileName());

                if (queued != null) {
                  tasks.Add( queued);
                }
              }
              catch (EngineException ex) {
                RaiseError( ex.GetErrorCode(), ex.GetMessageText(), localName,
                 remoteName);
              }
            }
          }

          for (int t = 0; t < tasks.Count; t++) {
            if (! IsConnected()) {
              throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
            }
            TransferTask task = (TransferTask) tasks[t];

            // A closed task is tagged 1 so the removal pass below drops it.
            if (task.IsClosed()) {
              /* done with this file */
              task.PendingQueue.SetTag(1);
              continue;
            }

            // Only a task whose queue has room is redirected: an open file goes to close, a file
            // not yet opened finishes at once.
            if (interrupted || task.PendingQueue.LastError != null) {
              /* Abort all, or just the current, transfer */
              if (! task.PendingQueue.IsFull()) {
                if (3 < task.PendingQueue.GetTag() &&
                 task.PendingQueue.GetTag() < 6) {
                  /* File already opened - close it */
                  if (task.GetData() != null) {
                    task.PendingQueue.SetTag(6);
                  }
                }
                else if (task.PendingQueue.GetTag() <= 3) {
                  /* File not opened yet - finish */
                  task.PendingQueue.SetTag(10);
                }
              }
            }

            /* Send the next request for the file */
            if (task.PendingQueue.GetTag() == 0 && (! task.PendingQueue.IsFull())) {
              if (task.GetFileName().Length == 0) {
                throw new EngineException(1107, "You must set RemoteFile before attempting a download or upload.");
              }

              string statPath = task.GetFileName();
              if (! statPath.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
               System.StringComparison.Ordinal)) {
                statPath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, task.GetFileName());
              }

              DataEventArgs stat = ProtocolHelpers.CreateMessage( 17);
              stat.WriteString( statPath, GetCharset());
              if (NegotiatedProtocolVersion >= 4) {
                stat.WriteInt32( 0xFFFF);
              }

              SendPacket( stat);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(2);
            }
            else if (task.PendingQueue.GetTag() == 3 && (! task.PendingQueue.IsFull())) {
              /* Open remote file */
              DataEventArgs open = ProtocolHelpers.CreateOpenRequest(remotePath, task.GetFileName(), currentAction, startByte, NegotiatedProtocolVersion,
               transferMode, resumeEnabled, allowBackslash, EmptyBytes.RemotePathSeparator, GetCharset());

              SendPacket( open);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(4);
            }
            else if (task.PendingQueue.GetTag() == 5 && (! task.PendingQueue.IsFull())) {
              /* Request the next block of data */
              long remainder = task.GetBytesTotal() - task.GetStartByte();
              long readOffset = task.GetBytesTotal();

              if ((task.GetBytesDone() == 0 || readOffset > task.GetBytesDone()) &&
               task.PendingQueue.GetCount() == 0 ||
               readOffset <= task.GetBytesDone() && remainder <
               sftpChannel.GetLocalWindowSize()) {

                DataEventArgs read = ProtocolHelpers.CreateMessage( 5);
                read.WriteBlob( task.GetData());
                read.WriteInt64( readOffset);

                // The last read before the window fills is cut to fit it: with a 65536-byte
                // window, maxFileData 32768 and 40000 bytes outstanding, the request asks for
                // 25536 bytes.
                if (sftpChannel.GetLocalWindowSize() < remainder + maxFileData &&
                 remainder < sftpChannel.GetLocalWindowSize()) {
                  read.WriteInt( sftpChannel.GetLocalWindowSize() - remainder);
                  task.SetBytesTotal( readOffset + sftpChannel.GetLocalWindowSize() - remainder);
                }
                else {
                  read.WriteInt32( maxFileData);
                  task.SetBytesTotal( readOffset + maxFileData);
                }

                SendPacket( read);
                task.PendingQueue.Enqueue( requestId);
              }
            }
            else if (task.PendingQueue.GetTag() == 6 && (! task.PendingQueue.IsFull())) {
              DataEventArgs close = ProtocolHelpers.CreateMessage( 4);
              close.WriteBlob( task.GetData());

              SendPacket( close);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(7);
            }

            /* Receive the replies */
            {
              int pendingId = 0;

              if (incomingPackets.Count == 0) {
                OnKeepAliveTick(0x01);
              }

              try {
                while (incomingPackets.Count > 0) {
                  // The reply to the oldest outstanding request is handled first: task is
                  // repointed to whichever file owns the lowest pending id, so a reply is always
                  // paired with the file that asked for it.
                  pendingId = requestId;
                  for (int p = 0; p < tasks.Count; p++) {
                    TransferTask candidate = (TransferTask)tasks[p];

                    if (candidate.PendingQueue.GetCount() > 0 && candidate.PendingQueue.Peek() <= pendingId) {
                      task = candidate;
                      pendingId = candidate.PendingQueue.Peek();
                    }
                  }

                  // incomingPackets is kept in order by InsertSorted; when its first packet has an
                  // id above the oldest outstanding one, the awaited reply has not arrived and the
                  // loop goes back to sending.
                  if (((DataEventArgs) incomingPackets[0])._97B(0x01) > pendingId) {
                    break;
                  }

                  if (task.PendingQueue.GetTag() == 2) {
                    /* FXP_ATTRS */
                    DataEventArgs attrs = ReceivePacket(
                     105, 0, pendingId, "Get file properties");
                    task.PendingQueue.Options = new SftpAttributes( attrs, NegotiatedProtocolVersion);

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                    task.PendingQueue.SetTag(3);
                  }
                  else if (task.PendingQueue.GetTag() == 4) {
                    /* FXP_HANDLE */
                    DataEventArgs handle = ReceivePacket(
                     102, 0, pendingId, "Open remote file");
                    // The attributes from the earlier STAT fill the size and times now that the
                    // file is open.
                    task.SetData( handle.ReadBlob());

                    if (task.PendingQueue.Options != null) {
                      task.SetBytesDone( task.PendingQueue.Options.Size);
                      task.SetMaxBytes( task.PendingQueue.Options.CreateTime);
                      task.SetChunkSize( task.PendingQueue.Options.AccessTime);
                      task.SetTimeout( task.PendingQueue.Options.ModifyTime);
                    }

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                    task.PendingQueue.SetTag(5);
                  }
                  else if (task.PendingQueue.GetTag() == 5) {
                    /* FXP_DATA */
                    DataEventArgs data = null;

                    try {
                      data = ReceivePacket(
                       103, 0x00000001, pendingId, "Read remote file");
                    }
                    catch (EngineException) {
                      // Status 23 on a read beyond the known size is turned into a placeholder
                      // STATUS packet so the code below closes the file instead of failing.
                      if (lastStatusCode == 23 &&
                       task.GetBytesTotal() > task.GetBytesDone()) {
                        data = new DataEventArgs();
                        data.WriteByteValue( 101); /* placeholder status packet */
                      }
                      else {
                        throw;
                      }
                    }

                    task.PendingQueue.RemoveIfAtFront( pendingId);

                    if (SshSession.GetMessageType( data) == 103) {
                      bool limitReached = false;
                      byte[] chunk = data.ReadBlob();

                      // With a limit of 100000, 90000 bytes already written and a 32768-byte
                      // reply, only 10000 bytes are kept and the file is closed afterwards.
                      if (task.TotalLength > 0 &&
                       chunk.Length + task.GetBytesWritten() > task.TotalLength) {
                        /* Truncate to the transfer limit */
                        chunk = BufferHelper.Copy( chunk, 0, (int)
                         (task.TotalLength - task.GetBytesWritten()));
                        limitReached = true;
                      }

                      task.SetStartByte( task.GetStartByte() + chunk.Length);
                      // Once StartByte reaches the known size, BytesTotal is pulled back to it so
                      // the next read asks at exactly the end and draws the end-of-file status.
                      if (task.GetStartByte() == task.GetBytesDone()) {
                        task.SetBytesTotal( task.GetBytesDone());
                      }
                      task.AddBytesWritten( chunk.Length);

                      ScpIO.StreamAdapter output = task.GetOutputStream();
                      if (output != null) {
                        if (transferMode == 1 &&
                         ProtocolHelpers.HasDifferentBytes(localEol, serverEol)) {

                          // The newline converter's state lives in the task's status code between
                          // chunks.
                          int[] state = new int[] {
                            task.GetStatusCode()};
                          ProtocolHelpers.NormalizeNewlines( output, chunk, serverEol, localEol, state);
                          task.SetStatusCode( state[0]);
                        } else {
                          output.WriteBytes( chunk);
                        }
                      }

                      // Percentage of the remote size received so far, for example 49152 of 65536
                      // gives 75; -1 when the size is 0 or unknown.
                      int percent = (task.GetBytesDone() != 0) ?
                       (int)((double)task.GetStartByte() /
                        (task.GetBytesDone()) * 100) : -1;

                      bool[] cancel = new bool[] {
                        limitReached};

                      RaiseTransfer( 0x01, task.GetFilePath(),
                       task.GetFileName(), task.GetStartByte(), percent, chunk, cancel);

                      if (cancel[0]) {
                        task.PendingQueue.SetTag(6);
                      }
                    }
                    else if (SshSession.GetMessageType( data) == 101) {
                      // End of file, or status 23 past the known size, moves the file to close.
                      if (lastStatusCode == 1 ||
                       (lastStatusCode == 23 && task.GetBytesTotal() > task.GetBytesDone())) {
                        task.PendingQueue.SetTag(6);
                      }
                    }
                  }
                  else if (task.PendingQueue.GetTag() == 7) {
                    /* FXP_STATUS for close */
                    DataEventArgs status = null;

                    // Remaining data replies may still arrive after the close was sent, so data is
                    // accepted; a failure here is reported and treated as the close status.
                    try {
                      status = ReceivePacket(
                       103, 0x00000001, pendingId, "Close file handle(" +
                       BufferHelper.ToHexString(task.GetData()) +
                       ")");
                    }
                    catch (EngineException ex) {
                      OnError( ex.GetErrorCode(), EngineException.MessageOf(ex));
                      status = new DataEventArgs();
                      status.WriteByteValue( 101); /* placeholder status packet */
                    }

                    task.PendingQueue.RemoveIfAtFront( pendingId);

                    // Finished only once no replies are owed, so nothing for this handle is left
                    // in flight.
                    if (SshSession.GetMessageType( status) == 101 &&
                     task.PendingQueue.GetCount() == 0) {
                      task.PendingQueue.SetTag( 10);
                    }
                  }
                  else if (task.PendingQueue.GetTag() == 6) {
                    /* remaining replies before close */
                    ReceivePacket(
                     103, 0x00000001, pendingId, "Read remote file");

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                  }
                  else if (task.PendingQueue.GetTag() == 10) {
                    break;
                  }
                }
              }
              catch (EngineException ex) {
                task.PendingQueue.LastError = ex;
                task.PendingQueue.RemoveIfAtFront( pendingId);
              }
              catch (System.IO.IOException ex) {
                string message = "Cannot write LocalFile: " + EngineException.MessageOf( ex);
                task.PendingQueue.LastError = new EngineException(FileWriteErrorCode, message);
                task.PendingQueue.RemoveIfAtFront( pendingId);
              }

              // After an error the task waits until all its replies are consumed before being
              // closed and reported.
              if (task.PendingQueue.LastError == null || task.PendingQueue.GetCount() <= 0) {
                bool completed = false;
                if (task.PendingQueue.GetTag() == 10 || task.PendingQueue.LastError != null) {
                  task.Close();
                  if (task.PendingQueue.LastError != null
                   && task.PendingQueue.LastError.GetErrorCode() == 1103) {
                    /* Delete the partial local file */
                    ScpIO.LocalFileInfo partial = new ScpIO.LocalFileInfo( task.GetFilePath());
                    partial._jwc();
                  }

                  completed = true;
                }

                if (task.PendingQueue.LastError != null) {
                  // A single-file download throws its error; in queued mode it is raised as an
                  // event and the other files continue.
                  if (singleFile) {
                    throw task.PendingQueue.LastError;
                  } else {
                    RaiseError(task.PendingQueue.LastError.GetErrorCode(), task.PendingQueue.LastError.GetMessageText(),
                     task.GetFilePath(), task.GetFileName());
                  }
                }
                else if (completed) {
                  RaiseEndTransfer( 0x01, task.GetFilePath(),
                   task.GetFileName());

                  // Times come from the attributes copied at open: ChunkSize holds the access
                  // time, MaxBytes and Timeout the other two.
                  if (preserveFileTime) {
                    SetLocalFileTimes( task.GetFilePath(),
                     task.GetMaxBytes(), task.GetChunkSize(), task.GetTimeout());
                  }
                }
              }
            }
          }

          /* Remove completed entries from the list */
          {
            int r = 0;
            while (r < tasks.Count) {
              TransferTask entry = (TransferTask)tasks[r];

              // Tasks that are closed, finished (10) or marked closed (1) leave the list; any not
              // closed yet are closed and their end event raised here.
              if (! (!entry.IsClosed() && entry.PendingQueue.GetTag() != 10 &&
               entry.PendingQueue.GetTag() != 1)) {
                if (! entry.IsClosed()) {
                  entry.Close();
                  RaiseEndTransfer( 0x01, entry.GetFilePath(),
                   entry.GetFileName());
                  if (preserveFileTime) {
                    SetLocalFileTimes( entry.GetFilePath(),
                     entry.GetMaxBytes(), entry.GetChunkSize(), entry.GetTimeout());
                  }
                }

                tasks.RemoveAt(r);
              }
              else {
                r++;
              }
            }
          }
        }
      }
      finally {
        // Outstanding replies are marked for discarding and handles closed whichever way the loop
        // ends.
        CheckInterrupted();
        FinishTransfers(tasks);
      }
    }
  }

  // Download of one or more files, one request at a time.
  private void DownloadSync() {
    ScpIO.ObjectList tasks = new ScpIO.ObjectList();
    bool throwErrors = false;
    bool primaryOnly = false;

    lock (SyncRoot) {
      if(transferQueue.Count > 0) {
        StartQueuedTransfers(tasks);
      }
      else {
        primaryOnly = true;
        throwErrors = true;
        // Unlike the pipelined loop the file is opened here directly, and its handle is closed if
        // preparing the local output fails.
        TransferTask primary = OpenTransferFile( remoteFile, startByte);
        primary.TotalLength = transferLimit;

        try {
          if (downloadStream != null) {
            primary.AttachOutput( downloadStream, OwnsTransferStreams);
          } else {
            primary.PrepareDownload( localFile, resumeEnabled);
          }
        } catch (EngineException ex) {
          try {
            primary.Close();
            CloseFileHandle( primary.GetData());
          } catch (EngineException) {
          }

          throw ex;
        }

        tasks.Add( primary);

        RaiseStartTransfer(0x01, primary.GetFilePath(),
         primary.GetFileName());

        startByte = 0;
      }
    }

    if (! IsConnected()) {
      throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
    }

    lock (SyncRoot) {
      try {
        while (true) {
          bool anyFinished = false;

          for (int t = 0; t < tasks.Count; t++) {
            if (! IsConnected()) {
              throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
            }

            CheckInterrupted();
            SignalStateChanged();

            TransferTask task = (TransferTask)tasks[t];
            if (task.IsClosed()) {
              anyFinished = true;
            } else {
              EngineException error = null;
              bool finished = false;

              try {
                DataEventArgs read = ProtocolHelpers.CreateMessage( 5);
                read.WriteBlob( task.GetData());
                read.WriteInt64( task.GetStartByte());
                // A read asks for at most what the channel window can hold.
                if (sftpChannel.GetLocalWindowSize() < maxFileData) {
                  read.WriteInt32( sftpChannel.GetLocalWindowSize());
                } else {
                  read.WriteInt32( maxFileData);
                }

                // Status 1 is accepted, so end of file arrives as a STATUS reply instead of an
                // exception.
                DataEventArgs reply = SendAndReceive( read, 103, 0x00000001, "Read remote file");

                if (SshSession.GetMessageType( reply) == 103) {
                  bool limitReached = false;
                  byte[] chunk = reply.ReadBlob();

                  if (task.TotalLength > 0 &&
                   chunk.Length + task.GetBytesWritten() > task.TotalLength) {
                    /* Truncate to the transfer limit */
                    chunk = BufferHelper.Copy( chunk, 0, (int)
                     (task.TotalLength - task.GetBytesWritten()));
                    limitReached = true;
                  }

                  task.SetStartByte( task.GetStartByte() + chunk.Length);
                  task.AddBytesWritten( chunk.Length);

                  ScpIO.StreamAdapter output = task.GetOutputStream();

                  if (output != null) {
                    if (transferMode == 1 &&
                     ProtocolHelpers.HasDifferentBytes(localEol, serverEol)) {
                      int[] state = new int[] {
                        task.GetStatusCode()};
                      ProtocolHelpers.NormalizeNewlines( output, chunk, serverEol,
                       localEol, state);
                      task.SetStatusCode( state[0]);
                    }
                    else {
                      output.WriteBytes( chunk);
                    }
                  }

                  int percent = (task.GetBytesDone() != 0) ?
                   (int)((double)task.GetStartByte() /
                    (task.GetBytesDone()) * 100) : -1;

                  bool[] cancel = new bool[] {
                    limitReached};

                  RaiseTransfer( 0x01, task.GetFilePath(),
                   task.GetFileName(), task.GetStartByte(), percent, chunk, cancel);

                  finished = cancel[0];
                }
                else if (SshSession.GetMessageType( reply) == 101) {
                  finished = lastStatusCode == 1;
                }
              }
              catch (EngineException ex) {
                error = ex;
              }
              catch (System.IO.IOException ex) {
                string message = "Cannot write LocalFile: " + EngineException.MessageOf( ex);
                error = new EngineException(FileWriteErrorCode, message);
              }

              if (finished || error != null) {
                anyFinished = true;
                task.Close();

                // Except after error code 201, the remote handle is closed and the task removed
                // immediately; a close failure becomes the task's error or, if one already exists,
                // an extra event.
                if (error == null || error.GetErrorCode() != 201) {
                  try {
                    CloseFileHandle( task.GetData());
                    tasks.RemoveAt(t);
                  }
                  catch (EngineException ex) {
                    if (error == null) {
                      error = ex;
                    } else {
                      RaiseError(ex.GetErrorCode(), "Failed to close remote file: " + ex.GetMessageText(), task.GetFilePath(),
                       task.GetFileName());
                    }
                  }
                }
              }

              if (error != null) {
                if (throwErrors) {
                  throw error;
                } else {
                  RaiseError(error.GetErrorCode(), error.GetMessageText(), task.GetFilePath(),
                   task.GetFileName());
                }
              }
              else if (finished) {
                RaiseEndTransfer( 0x01, task.GetFilePath(),
                 task.GetFileName());

                if (preserveFileTime) {
                  SetLocalFileTimes( task.GetFilePath(),
                   task.GetMaxBytes(), task.GetChunkSize(), task.GetTimeout());
                }
              }
            }
          }

          /* Remove completed entries from the list */
          {
            int r = 0;
            while (anyFinished && r < tasks.Count) {
              if (((TransferTask)tasks[r]).IsClosed()) {
                tasks.RemoveAt(r);
              }
              else {
                r++;
              }
            }
          }

          // Single-file mode never starts queued transfers.
          if (! primaryOnly) {
            OnKeepAliveTick(0x00);
            StartQueuedTransfers(tasks);
          }

          if (tasks.Count <= 0) {
            break;
          }

          // Errors are thrown only while at most one task is active; once more are running,
          // failures become events, and the flag never turns back on.
          throwErrors = (throwErrors && (!(tasks.Count > 1)));
        }
      }
      finally {
        FinishTransfers(tasks);
      }
    }
  }

  // Pipelined upload of one or more files.
  private void UploadAsync() {
    ScpIO.ObjectList tasks = new ScpIO.ObjectList();
    bool throwErrors = false;
    bool primaryOnly = false;
    byte[] buffer, lastChunk;

    lock (SyncRoot) {
      BeginOperation();

      if (transferQueue.Count <= 0) {
        throwErrors = true;
        primaryOnly = true;
        long[] size = new long[1];
        ScpIO.StreamAdapter stream = null;

        try {
          if (uploadStream == null) {
            // A caller-attached upload stream is used as is; otherwise localFile is opened with
            // startByte passed to OpenForUpload.
            stream = TransferTask.OpenForUpload( localFile, size, startByte);
          }
        }
        catch (EngineException ex) {
          if (stream != null) {
            try {
              stream.Close();
            }
            catch (System.IO.IOException) {
            }
          }

          throw ex;
        }

        TransferTask primary = new TransferTask( remoteFile, null);
        primary.TotalLength = transferLimit;

        primary.SetStartByte( startByte);
        primary.SetFilePath( localFile);
        primary.SetFileName( remoteFile);
        primary.PendingQueue.SetCapacity( maxOutstandingPackets);

        if (currentAction == 4) {
          primary.PendingQueue.SetTag(3);
        } else if(currentAction == 5) {
          primary.PendingQueue.SetTag(0);
        }

        try {
          if (uploadStream != null) {
            try {
              if (startByte > 0) {
                uploadStream.Seek( startByte);
              }
            }
            catch (System.IO.IOException) {
              OnError( FileReadErrorCode, "Failed to skip '" + startByte +
               "' bytes for upload stream.");
            }

            primary.AttachSource( "", uploadStream, OwnsTransferStreams);
            try {
              // BytesDone holds the total used for progress; for a plain upload it includes the
              // resumed part, and AddBytesReceived below counts that part as already sent, so a
              // resumed file still ends at 100 percent.
              primary.SetBytesDone( uploadStream.GetPosition() + ((currentAction == 4) ? startByte : 0));
            }
            catch (System.Exception) {
            }
          }
          else {
            primary.AttachSource( localFile, stream, true);
            primary.SetBytesDone( size[0] - ((currentAction == 4) ? 0 : startByte));
          }

          if(currentAction == 4) {
            primary.AddBytesReceived( startByte);
          }
        } catch (EngineException ex) {
          try {
            primary.Close();
            CloseFileHandle( primary.GetData());
          } catch (EngineException) {
          }

          throw ex;
        }

        tasks.Add( primary);

        RaiseStartTransfer(0x00, primary.GetFilePath(),
         primary.GetFileName());
      }
    }

    if (! IsConnected()) {
      throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
    }

    // One read buffer serves every task; lastChunk keeps a copy of the last data sent for the
    // progress event.
    buffer = new byte[maxFileData];
    lastChunk = null;

    lock (SyncRoot) {
      try {
        while (transferQueue.Count > 0 || tasks.Count > 0) {
          if (transferQueue.Count > 0) {
            if (interrupted && tasks.Count == 0) {
              return;
            }

            while (! interrupted && transferQueue.Count >= 2 &&
             tasks.Count < simultaneousTransferLimit) {

              if (! IsConnected()) {
                throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
              }
              string remoteName = (string) transferQueue[0];
              string localName = (string) transferQueue[1];

              transferQueue.RemoveAt(0);
              transferQueue.RemoveAt(0);

              try {
                TransferTask queued = new TransferTask( remoteName, null);

                queued.SetFilePath( localName);
                queued.SetFileName( remoteName);
                queued.PendingQueue.SetCapacity( maxOutstandingPackets);
                if (currentAction == 4) {
                  queued.PendingQueue.SetTag(3);
                } else if(currentAction == 5) {
                  queued.PendingQueue.SetTag(0);
                }

                long[] queuedSize = new long[1];
                ScpIO.StreamAdapter queuedStream = null;

                try {
                  queuedStream = TransferTask.OpenForUpload( localName, queuedSize, 0);
                  queued.AttachSource( localName, queuedStream, true);
                  queued.SetBytesDone( queuedSize[0]);

                  RaiseStartTransfer(0x00, queued.GetFilePath(),
                   queued.GetFileName());
                }
                catch (EngineException ex) {
                  if (queuedStream != null) {
                    try {
                      queuedStream.Close();
                    }
                    catch (System.IO.IOException) {
                    }
                  }
                  throw ex;
                }

                if (queued != null) {
                  tasks.Add( queued);
                }
              }
              catch (EngineException ex) {
                RaiseError( ex.GetErrorCode(), ex.GetMessageText(), localName,
                 remoteName);
              }
            }
          }

          for (int t = 0; t < tasks.Count; t++) {
            if (! IsConnected()) {
              throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
            }
            TransferTask task = (TransferTask) tasks[t];

            if (task.IsClosed()) {
              task.PendingQueue.SetTag(1);
              continue;
            }

            if (interrupted || task.PendingQueue.LastError != null) {
              /* Abort all, or just the current, transfer */
              if (! task.PendingQueue.IsFull()) {
                if (3 < task.PendingQueue.GetTag() &&
                 task.PendingQueue.GetTag() < 6) {
                  /* File already opened - close it */
                  if (task.GetData() != null) {
                    task.PendingQueue.SetTag(6);
                  }
                }
                else if (task.PendingQueue.GetTag() <= 3) {
                  /* File not opened yet - finish */
                  task.PendingQueue.SetTag(10);
                }
              }
            }

            /* Send the next request for the file */
            if (task.PendingQueue.GetTag() == 0 && (! task.PendingQueue.IsFull())) {
              if (currentAction == 5) {
                if (task.GetFileName().Length == 0) {
                  throw new EngineException(1107, "You must set RemoteFile before attempting a download or upload.");
                }

                string statPath = task.GetFileName();

                if (! statPath.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
                 System.StringComparison.Ordinal)) {
                  statPath = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, task.GetFileName());
                }

                DataEventArgs stat = ProtocolHelpers.CreateMessage( 17);
                stat.WriteString( statPath, GetCharset());
                if (NegotiatedProtocolVersion >= 4) {
                  stat.WriteInt32( 0xFFFF);
                }

                SendPacket( stat);
                task.PendingQueue.Enqueue( requestId);
                task.PendingQueue.SetTag(2);
              }
              else {
                // Plain uploads skip the STAT and go to OPEN on the next pass.
                task.PendingQueue.SetTag(3);
                continue;
              }
            }
            else if (task.PendingQueue.GetTag() == 3 && (! task.PendingQueue.IsFull())) {
              /* Open remote file */
              if (task.GetFileName().Length == 0) {
                throw new EngineException(1107, "You must set RemoteFile before attempting a download or upload.");
              }

              DataEventArgs open = ProtocolHelpers.CreateOpenRequest(remotePath, task.GetFileName(), currentAction, startByte, NegotiatedProtocolVersion,
               transferMode, resumeEnabled, allowBackslash, EmptyBytes.RemotePathSeparator, GetCharset());

              SendPacket( open);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(4);
            }
            else if (task.PendingQueue.GetTag() == 5 && (! task.PendingQueue.IsFull())) {
              /* Read local data and write it to the remote file */
              if (realTimeUpload && task.GetProgressHandler() == null) {
                task.SetProgressHandler(
                  new DateFormatter().Start(realTimeUploadAgeLimit));
              }

              try {
                int read = task.GetSourceStream().
                  Read(buffer, 0, buffer.Length);
                // At end of source data in real-time mode the loop keeps polling until the age
                // limit expires; otherwise the close waits until every write is confirmed.
                if (read <= 0) {
                  if (realTimeUpload && task.GetProgressHandler().GetRemainingDelayAsInt(
                    DateFormatter.Now()) > 0) {
                    continue; /* wait for more data */
                  }
                  if (task.PendingQueue.GetCount() == 0) {
                    task.PendingQueue.SetTag(6);
                  }
                }
                else {
                  DataEventArgs write = ProtocolHelpers.CreateMessage( 6);
                  write.WriteBlob( task.GetData());
                  write.WriteInt64( task.GetStartByte());

                  // Line endings are converted and the progress total grows by the added bytes:
                  // 1000 bytes with ten LF converted to CRLF are sent as 1010, raising BytesDone
                  // by 10.
                  if (transferMode == 1 &&
                   ProtocolHelpers.HasDifferentBytes(localEol, serverEol)) {
                    int originalLength = read;

                    int[] state = new int[] {
                      task.GetStatusCode()};

                    lastChunk = ProtocolHelpers.NormalizeNewlinesToBytes(buffer, localEol, serverEol, read,
                      state);

                    task.SetStatusCode( state[0]);
                    read = lastChunk.Length;
                    write.WriteBlobRange( lastChunk, 0, read);

                    if (! realTimeUpload) {
                      /* Adjust the total for the converted line endings. */
                      task.SetBytesDone( task.GetBytesDone() +
                       (read - originalLength));
                    }
                  }
                  else {
                    write.WriteBlobRange( buffer, 0, read);
                    lastChunk = new byte[read];
                    ScpIO.ArrayHelper.Copy( buffer, 0, lastChunk, 0, read);
                  }

                  SendPacket( write);
                  task.PendingQueue.Enqueue( requestId);

                  // StartByte is the remote write offset, so it advances by the bytes actually
                  // sent after conversion.
                  task.SetStartByte(
                    task.GetStartByte() + read);
                  task.AddBytesReceived( read);
                }
              }
              catch (EngineException ex) {
                task.PendingQueue.LastError = ex;
              }
              catch (System.IO.IOException ex) {
                string message = "Cannot read LocalFile: " + EngineException.MessageOf( ex);
                task.PendingQueue.LastError = new EngineException(FileReadErrorCode, message);
              }

              // The error is handled in a later pass by the abort step above, once the queue has
              // room.
              if (task.PendingQueue.LastError != null) {
                continue;
              }
            }
            else if (task.PendingQueue.GetTag() == 6 && (! task.PendingQueue.IsFull())) {
              DataEventArgs close = ProtocolHelpers.CreateMessage( 4);
              close.WriteBlob( task.GetData());

              SendPacket( close);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(7);
            }
            else if (task.PendingQueue.GetTag() == 8 && (! task.PendingQueue.IsFull())) {
              DataEventArgs setTimes = BuildSetTimesPacket( task);

              SendPacket( setTimes);
              task.PendingQueue.Enqueue( requestId);
              task.PendingQueue.SetTag(9);
            }

            /* Receive the replies */
            {
              int pendingId = 0;

              if (incomingPackets.Count == 0) {
                OnKeepAliveTick(0x01);
              }

              try {
                while (incomingPackets.Count > 0) {
                  pendingId = requestId;
                  for (int p = 0; p < tasks.Count; p++) {
                    TransferTask candidate = (TransferTask)tasks[p];

                    if (candidate.PendingQueue.GetCount() > 0 &&
                     candidate.PendingQueue.Peek() <= pendingId) {
                      task = candidate;
                      pendingId = candidate.PendingQueue.Peek();
                    }
                  }

                  if (((DataEventArgs) incomingPackets[0])._97B(0x01) > pendingId) {
                    break;
                  }

                  // A failed STAT is ignored; without attributes an append simply starts at offset
                  // 0.
                  if (task.PendingQueue.GetTag() == 2) {
                    /* FXP_ATTRS */
                    try {
                      DataEventArgs attrs = ReceivePacket(
                       105, 0, pendingId, "Get file properties");
                      task.PendingQueue.Options = new SftpAttributes( attrs, NegotiatedProtocolVersion);
                    }
                    catch (EngineException) {
                    }
                    task.PendingQueue.RemoveIfAtFront( pendingId);
                    task.PendingQueue.SetTag(3);
                  }
                  else if (task.PendingQueue.GetTag() == 4) {
                    /* FXP_HANDLE */
                    DataEventArgs handle = null;
                    // A single upload throws a failed open; in queued mode the local stream is
                    // closed, the file finished and the error raised while the others continue.
                    if (primaryOnly) {
                      handle = ReceivePacket(
                       102, 0, pendingId, "Open remote file");
                    }
                    else {
                      try {
                        handle = ReceivePacket(
                         102, 0, pendingId, "Open remote file");
                      }
                      catch (EngineException ex) {
                        if (task.GetSourceStream() != null) {
                          try {
                            task.GetSourceStream().Close();
                          }
                          catch (System.IO.IOException) {
                          }
                        }

                        task.PendingQueue.RemoveIfAtFront( pendingId);
                        task.PendingQueue.SetTag(10);

                        RaiseError( ex.GetErrorCode(), ex.GetMessageText(),
                         task.GetFilePath(), task.GetFileName());
                        continue;
                      }
                    }

                    if (task.PendingQueue.LastError == null) {
                      task.SetData( handle.ReadBlob());

                      // For an append, the first write goes at the remote size reported by the
                      // earlier STAT.
                      if (currentAction == 5 && task.PendingQueue.Options != null) {
                        task.SetStartByte( task.PendingQueue.Options.Size);
                      }

                      task.PendingQueue.SetTag(5);
                    }

                    // StartByte applies only to the first file opened in this action.
                    startByte = 0;

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                  }
                  else if (task.PendingQueue.GetTag() == 5) {
                    /* FXP_STATUS for write */
                    try {
                      ReceivePacket(101,
                       0, pendingId, "Write remote file");
                    }
                    catch (EngineException ex) {
                      /* Retry from the confirmed position */
                      if (ex.GetErrorCode() == 1103) {
                        // A failed write status while other writes are outstanding shrinks the
                        // queue capacity to the count left, so no new writes go out until those
                        // replies are in, and the receive loop goes on; otherwise the error is
                        // rethrown and becomes the task's LastError.
                        task.PendingQueue.RemoveIfAtFront(pendingId);
                        if (task.PendingQueue.GetCount() > 0) {
                          task.PendingQueue.SetCapacity(
                           task.PendingQueue.GetCount());

                          continue;
                        }
                      }

                      throw;
                    }

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                    int percent = (task.GetBytesDone() != 0 && (! realTimeUpload)) ?
                     (int)((double)task.GetBytesReceived() /
                      (task.GetBytesDone()) * 100) : -1;

                    bool[] cancel = new bool[1];

                    RaiseTransfer( 0x00, task.GetFilePath(),
                     task.GetFileName(), task.GetBytesReceived(), percent, lastChunk, cancel);

                    if (cancel[0]) {
                      task.PendingQueue.SetTag(6);
                    }

                    if (realTimeUpload) {
                      task.SetProgressHandler(
                        new DateFormatter().Start(realTimeUploadAgeLimit));
                    }
                  }
                  else if (task.PendingQueue.GetTag() == 7) {
                    /* FXP_STATUS for close */
                    DataEventArgs status = ReceivePacket(
                     103, 1, pendingId, "Close file handle(" +
                     BufferHelper.ToHexString(task.GetData()) +
                     ")");

                    task.PendingQueue.RemoveIfAtFront( pendingId);

                    if (SshSession.GetMessageType( status) == 101 &&
                     task.PendingQueue.GetCount() == 0) {
                      // File times are set only when preserveFileTime is on and no interrupt
                      // occurred.
                      if (preserveFileTime && ! interrupted) {
                        task.PendingQueue.SetTag(8);
                      }
                      else {
                        task.PendingQueue.SetTag(10);
                      }
                    }
                  }
                  else if (task.PendingQueue.GetTag() == 9) {
                    /* FXP_STATUS for set properties */
                    DataEventArgs status = ReceivePacket(
                     101, 0, pendingId, "Set file properties");

                    task.PendingQueue.RemoveIfAtFront( pendingId);

                    if (SshSession.GetMessageType( status) == 101 &&
                     task.PendingQueue.GetCount() == 0) {
                      task.PendingQueue.SetTag(10);
                    }
                  }
                  else if (task.PendingQueue.GetTag() == 6) {
                    /* remaining write replies before close */
                    ReceivePacket(
                     101, 0, pendingId, "Write remote file");

                    task.PendingQueue.RemoveIfAtFront( pendingId);
                  }
                  else if (task.PendingQueue.GetTag() == 10) {
                    break;
                  }
                }
              }
              catch (EngineException ex) {
                task.PendingQueue.LastError = ex;
                task.PendingQueue.RemoveIfAtFront( pendingId);
              }

              // A task with an error waits until all its replies are consumed before it is closed
              // and reported.
              if (task.PendingQueue.LastError == null || task.PendingQueue.GetCount() <= 0) {
                bool completed = false;
                if (task.PendingQueue.GetTag() == 10 || task.PendingQueue.LastError != null) {
                  task.Close();

                  completed = true;
                }

                if (task.PendingQueue.LastError != null) {
                  if (throwErrors) {
                    throw task.PendingQueue.LastError;
                  } else {
                    RaiseError(task.PendingQueue.LastError.GetErrorCode(), task.PendingQueue.LastError.GetMessageText(),
                     task.GetFilePath(), task.GetFileName());
                  }
                }
                else if (completed) {
                  RaiseEndTransfer( 0x00, task.GetFilePath(),
                   task.GetFileName());
                }
              }
            }
          }

          /* Remove completed entries from the list */
          {
            int r = 0;
            while (r < tasks.Count) {
              TransferTask entry = (TransferTask)tasks[r];

              if (! (!entry.IsClosed() && entry.PendingQueue.GetTag() != 10 &&
               entry.PendingQueue.GetTag() != 1)) {
                if (! entry.IsClosed()) {
                  entry.Close();
                  RaiseEndTransfer( 0x00, entry.GetFilePath(),
                   entry.GetFileName());
                }

                tasks.RemoveAt(r);
              }
              else {
                r++;
              }
            }
          }
        }
      }
      finally {
        CheckInterrupted();
        FinishTransfers(tasks);
      }
    }
  }

  // Upload of one or more files, one write at a time.
  private void UploadSync() {
    ScpIO.ObjectList tasks = new ScpIO.ObjectList();
    bool throwErrors = false;
    ScpIO.ObjectList pendingWrites = null;

    lock (SyncRoot) {
      BeginOperation();

      if(transferQueue.Count > 0) {
        StartQueuedTransfers(tasks);
      }
      else {
        // pendingWrites exists only in single-file mode; it holds the ids of writes sent but not
        // yet confirmed.
        pendingWrites = new ScpIO.ObjectList();
        throwErrors = true;

        long[] size = new long[1];
        ScpIO.StreamAdapter stream = null;

        try {
          if (uploadStream == null) {
            stream = TransferTask.OpenForUpload( localFile, size, startByte);
          }
        }
        catch (EngineException ex) {
          if (stream != null) {
            try {
              stream.Close();
            }
            catch (System.IO.IOException) {
            }
          }

          throw ex;
        }

        TransferTask primary = null;

        try {
          primary = OpenTransferFile( remoteFile, startByte);
        }
        catch (EngineException ex) {
          if (stream != null) {
            try {
              stream.Close();
            }
            catch (System.IO.IOException) {
            }
          }

          // When the remote open fails, a caller stream is closed too if the client owns transfer
          // streams.
          if (uploadStream != null && OwnsTransferStreams) {
            try {
              uploadStream.Close();
            }
            catch (System.IO.IOException) {
            }
          }

          throw ex;
        }

        try {
          if (uploadStream != null) {
            try {
              if (startByte > 0) {
                uploadStream.Seek( startByte);
              }
            }
            catch (System.IO.IOException) {
              OnError( FileReadErrorCode, "Failed to skip '" + startByte +
               "' bytes for upload stream.");
            }

            primary.AttachSource( "", uploadStream, OwnsTransferStreams);
            try {
              primary.SetBytesDone( uploadStream.GetPosition() + ((currentAction == 4) ? startByte : 0));
            }
            catch (System.IO.IOException) {
            }
          }
          else {
            primary.AttachSource( localFile, stream, true);
            primary.SetBytesDone( size[0] - ((currentAction == 4) ? 0 : startByte));
          }

          if(currentAction == 4) {
            primary.AddBytesReceived( startByte);
          }
        } catch (EngineException ex) {
          try {
            primary.Close();
            CloseFileHandle( primary.GetData());
          } catch (EngineException) {
          }

          throw ex;
        }

        tasks.Add( primary);

        RaiseStartTransfer(0x00, primary.GetFilePath(),
         primary.GetFileName());

        // StartByte applies to this one file only.
        startByte = 0;
      }
    }

    if (! IsConnected()) {
      throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
    }

    lock (SyncRoot) {
      try {
        byte[] buffer = new byte[maxFileData];

        while (true) {
          bool anyFinished = false;

          for (int t = 0; t < tasks.Count; t++) {
            if (! IsConnected()) {
              throw new EngineException(ErrorConnectionClosed, "Connection closed unexpectedly.");
            }

            CheckInterrupted();
            SignalStateChanged();

            TransferTask task = (TransferTask)tasks[t];

            if (task.IsClosed()) {
              anyFinished = true;
            } else {
              if (realTimeUpload && task.GetProgressHandler() == null) {
                task.SetProgressHandler(
                  new DateFormatter().Start(realTimeUploadAgeLimit));
              }

              EngineException error = null;
              bool finished = false;

              byte[] chunk = null;
              try {
                int read = task.GetSourceStream().Read(
                 buffer, 0, buffer.Length);
                if (read <= 0) {
                  if (realTimeUpload && task.GetProgressHandler().GetRemainingDelayAsInt(DateFormatter.Now())
                        > 0) {
                    continue; /* wait for more data */
                  }

                  finished = true;
                }

                if (! finished) {
                  DataEventArgs write = ProtocolHelpers.CreateMessage( 6);
                  write.WriteBlob( task.GetData());
                  write.WriteInt64( task.GetStartByte());

                  if (transferMode == 1 &&
                   ProtocolHelpers.HasDifferentBytes(localEol, serverEol)) {
                    int originalLength = read;

                    int[] state = new int[] {
                      task.GetStatusCode()};
                    chunk = ProtocolHelpers.NormalizeNewlinesToBytes(buffer, localEol, serverEol, read, state);

                    task.SetStatusCode( state[0]);
                    read = chunk.Length;
                    write.WriteBlobRange( chunk, 0, read);

                    if (! realTimeUpload) {
                      /* Adjust the total for the converted line endings. */
                      task.SetBytesDone( task.GetBytesDone() +
                       (read - originalLength));
                    }
                  }
                  else {
                    write.WriteBlobRange( buffer, 0, read);
                    chunk = new byte[read];
                    ScpIO.ArrayHelper.Copy( buffer, 0, chunk, 0, read);
                  }

                  // Cleared so a status from an earlier reply is not mistaken for this write's.
                  lastStatusCode = 0;

                  if (pendingWrites != null) {
                    SendPacket( write);
                    pendingWrites.Add(requestId);

                    /* Limit the number of unconfirmed writes. */
                    if (pendingWrites.GetCount() > 200) {
                      OnKeepAliveTick(0x00);
                    }

                    /* Collect the replies that have arrived. */
                    while (incomingPackets.Count > 0) {
                      try {
                        ReceivePacket(101,
                         0, (int) pendingWrites[0], "Write remote file");
                      }
                      catch (EngineException ex) {
                        if (error == null) {
                          error = ex;
                        }
                      }
                      finally {
                        pendingWrites.RemoveAt(0);
                      }
                    }
                  } else {
                    // In queued mode every write waits for its status before the next one.
                    SendAndReceive(write, 101, 0, "Write remote file");
                  }

                  task.SetStartByte( task.GetStartByte() + read);
                  task.AddBytesReceived( read);

                  int percent = (task.GetBytesDone() != 0 && (! realTimeUpload)) ?
                   (int)((double)task.GetBytesReceived() /
                    (task.GetBytesDone()) * 100) : -1;

                  bool[] cancel = new bool[1];

                  RaiseTransfer( 0x00, task.GetFilePath(),
                   task.GetFileName(), task.GetBytesReceived(), percent, chunk, cancel);

                  finished = cancel[0];

                  if (realTimeUpload) {
                    task.SetProgressHandler(
                      new DateFormatter().Start(realTimeUploadAgeLimit));
                  }
                }
              }
              catch (EngineException ex) {
                error = ex;
              }
              catch (System.IO.IOException ex) {
                string message = "Cannot read LocalFile: " + EngineException.MessageOf( ex);
                error = new EngineException(FileReadErrorCode, message);
              }

              DataEventArgs setTimes = null;

              if (finished || error != null) {
                anyFinished = true;

                /* Set the file times after the last write if requested. */
                if (error == null & finished && preserveFileTime) {
                  setTimes = BuildSetTimesPacket( task);
                }

                task.Close();

                try {
                  /* Receive the remaining write replies. */
                  while (pendingWrites != null && pendingWrites.Count > 0) {
                    try {
                      ReceivePacket(101,
                       0, (int) pendingWrites[0], "Write remote file");
                    }
                    catch (EngineException ex) {
                      if (error == null) {
                        error = ex;
                      }
                    }
                    finally {
                      pendingWrites.RemoveAt(0);
                    }
                  }

                  // Once drained the list is dropped, which also lets the block below start queued
                  // transfers.
                  pendingWrites = null;

                  CloseFileHandle(task.GetData());

                  tasks.RemoveAt(t);
                }
                catch (EngineException ex) {
                  error = ex;
                }
              }

              if (error != null) {
                if (throwErrors) {
                  throw error;
                } else {
                  RaiseError(error.GetErrorCode(), error.GetMessageText(), task.GetFilePath(),
                   task.GetFileName());
                }
              }
              else if (finished) {
                if (setTimes != null) {
                  try {
                    SendAndReceive(setTimes, 101, 0, "Set file properties");
                  }
                  catch (System.Exception ex) {
                    OnError( 1100, "Failed to set remote file times. (" +
                     EngineException.MessageOf( ex) + ")");
                  }
                }

                RaiseEndTransfer( 0x00, task.GetFilePath(),
                 task.GetFileName());
              }
            }
          }

          /* Remove completed entries from the list */
          {
            int r = 0;

            while (anyFinished && r < tasks.Count) {
              if (((TransferTask)tasks[r]).IsClosed()) {
                tasks.RemoveAt(r);
              }
              else {
                r++;
              }
            }
          }

          if(pendingWrites == null) {
            OnKeepAliveTick(0x00);
            StartQueuedTransfers(tasks);
          }

          if (tasks.Count <= 0) {
            break;
          }

          // Once more than one task is active, failures are raised as events for the rest of the
          // action.
          throwErrors = (throwErrors && (!(tasks.Count > 1)));
        }
      }
      finally {
        FinishTransfers(tasks);
      }
    }
  }

  /// <summary>
  /// Builds a SETSTAT request that copies the local file's times to the remote file in remotePath.
  /// On failure the error is reported and the request may be null or incomplete; callers send it
  /// only when it is non-null.
  /// </summary>
  private DataEventArgs BuildSetTimesPacket(TransferTask e) {
    DataEventArgs request = null;

    try {
      string path = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, e.GetFileName());

      request = ProtocolHelpers.CreateMessage( 9);
      request.WriteString( path, GetCharset());

      SftpAttributes attributes = new SftpAttributes();

      ScpIO.LocalFileInfo info = new ScpIO.LocalFileInfo( e.GetFilePath());

      attributes.SetFlags( 0x38);
      // CreateTime carries the wire modify time and ModifyTime the wire create time.
      attributes.SetCreateTime( info.GetLastWriteTime());
      attributes.SetAccessTime( info.GetLastAccessTime());
      attributes.SetModifyTime( info.GetCreationTime());

      attributes.WriteTo( request, NegotiatedProtocolVersion);
    }
    catch (System.Exception ex) {
      OnError( 1100, "Failed to set remote file times. (" + EngineException.MessageOf( ex) + ")");
    }

    return request;
  }

  /// <summary>
  /// Does nothing when the CheckInterrupt setting is off; otherwise an interrupt set by
  /// InterruptSession throws ErrorInterrupted here.
  /// </summary>
  private void CheckInterrupted() {
    if (checkInterrupt) {
      lock (SyncRoot) {
        ThreadWaiter.Wait( SyncRoot, 0);

        if (interrupted) {
          throw new EngineException(ErrorInterrupted, "Interrupted.");
        }
      }
    }
  }

  /// <summary>
  /// Adds a trailing "/" so REALPATH treats the path as a directory: "logs" becomes "logs/". Empty
  /// strings, names ending in "/", "." or "..", and every path while normalizeRemotePath is off are
  /// returned unchanged.
  /// </summary>
  private string AppendSlash( string e) {
    if(!BufferHelper.IsEmpty(e) && normalizeRemotePath && !e.EndsWith("/", System.StringComparison.Ordinal)
     && !e.EndsWith(".", System.StringComparison.Ordinal) &&
     !e.EndsWith("..", System.StringComparison.Ordinal)) {
      return e + "/";
    } else {
      return e;
    }
  }

  /// <summary>
  /// Canonicalizes a path with SSH_FXP_REALPATH and returns it with a trailing separator, so
  /// "/srv/data" comes back as "/srv/data/". Status 2 is let through by the receive check and
  /// turned into error 1106 naming the path.
  /// </summary>
  private string ResolvePath(string e) {
    DataEventArgs request = ProtocolHelpers.CreateMessage( 16);

    request.WriteString( e, GetCharset());
    if (realPathControlFlag == 2 ||
     realPathControlFlag == 3) {
      request.WriteByteValue((byte)realPathControlFlag);
    }

    DataEventArgs reply = SendAndReceive( request, 104, 2, "Canonicalize path");

    if (lastStatusCode == 2) {
      string message = "Cannot resolve path \"" + e + "\": path does not exist.";
      throw new EngineException(1106, message);
    }

    // The NAME reply begins with a count, which is skipped; the first name is the resolved path.
    reply.ReadInt32();
    e = reply.ReadString( GetCharset());
    if (!e.EndsWith(SshAlgorithms.PathSeparator, System.StringComparison.Ordinal)) {
      e += SshAlgorithms.PathSeparator;
    }

    return e;
  }

  public bool RemoteFileExists() {
    return FileExists(remoteFile);
  }

  /*
   * Returns true if the remote path exists.
   */
  public bool FileExists(string e) {
    return CheckRemoteEntry(e, false);
  }

  /// <summary>
  /// Reports whether the path exists by sending STAT with status 2 accepted; any other failure
  /// status throws. With o set and forceMakeDirectory on, only a directory counts as existing. When
  /// disconnected it returns false without asking.
  /// </summary>
  public bool CheckRemoteEntry(string e, bool o) {
    if (! IsConnected()) {
      return false;
    }
    if (! e.StartsWith(ProtocolHelpers.ConvertSeparator(allowBackslash, EmptyBytes.RemotePathSeparator),
     System.StringComparison.Ordinal)) {
      e = ProtocolHelpers.CombineUrl(allowBackslash, remotePath, e);
    }

    DataEventArgs request = ProtocolHelpers.CreateMessage( 17);
    request.WriteString( e, GetCharset());
    if (NegotiatedProtocolVersion >= 4) {
      // From version 4 STAT carries a flags word; 0 asks for no attribute fields, only whether the
      // path exists.
      request.WriteInt32( 0); /* flags */
    }

    DataEventArgs reply = SendAndReceive( request, 105, 2, "Get file properties");

    if (SshSession.GetMessageType( reply) == 101) {
      // A STATUS reply here can only carry the accepted status 2, so this reports false.
      return (lastStatusCode != 2);
    }

    SftpAttributes attributes = new SftpAttributes( reply, NegotiatedProtocolVersion);

    return SshSession.GetMessageType( reply) == 105 &&
     (! o || (! forceMakeDirectory || attributes.IsDirectory));
  }

  /// <summary>
  /// Action 13 queries the current RemoteFile with LSTAT or STAT depending on symlinkAttrs and
  /// stores the result in the cache.
  /// </summary>
  public void RefreshFileAttributes() {
    if (useSftpChannel) {
      fileAttributes = sftpSession.GetFileAttributes( false);
      return;
    }
    RequestAction(13);
  }

  public long GetChannelPosition() {
    if (sftpSession != null) {
      return sftpSession.GetActiveRequestOffset();
    }

    return -1;
  }

  public string GetChannelRemoteName() {
    if (sftpSession != null) {
      return sftpSession.GetCurrentWritePath();
    }

    return "";
  }

  /// <summary>
  /// Cached attributes are reused until SetRemoteFile or the GetSymLinkAttrs key drops them.
  /// </summary>
  public SftpAttributes GetFileAttributes() {
    if (fileAttributes == null) {
      RefreshFileAttributes();
    }

    return fileAttributes;
  }

  public void SetFileAttributes( SftpAttributes e) {
    fileAttributes = e;
  }

  /// <summary>
  /// Without a FileTimeFormat value times are formatted with the pattern "MM/dd/yyyy HH:mm:ss".
  /// </summary>
  public string FormatTime(long e) {
    return ProtocolHelpers.FormatTimeWith(e, fileTimeFormat, "MM/dd/yyyy HH:mm:ss", useServerFileTime);
  }

  // Tries to set the file times on a local file.
  private void SetLocalFileTimes(string e, long o, long @as, long by) {
    ScpIO.LocalFileInfo info = new ScpIO.LocalFileInfo( e);

    if (o > 0) {
      try {
        info.SetLastWriteTime( o);
      }
      catch (System.Exception) {
        OnError( 1100, "Failed to set last modified time. (file: " + e + ")");
      }
    }

    if (@as > 0) {
      try {
        info.SetLastAccessTime( @as);
      }
      catch (System.Exception) {
        OnError( 1100, "Failed to set last accessed time. (file: " + e + ")");
      }
    }

    if (by > 0) {
      try {
        info.SetCreationTime( by);
      }
      catch (System.Exception) {
        OnError( 1100, "Failed to set creation time. (file: " + e + ")");
      }
    }
  }

  public override void OnCloseReceived( int e, string o) {
    if (eventHost != null) {
      eventHost. FireConnected( e, o);
    }
  }

  /// <summary>
  /// Turns channel data into SFTP packets: the count of bytes in this message is read first, then
  /// bytes go to the length header or the body depending on readPhase. For example, if a 2-byte
  /// message ends in the middle of the header, the next 7-byte message completes it with 2 bytes
  /// and puts 5 into the body.
  /// </summary>
  protected internal override void NotifyChannelRequest( SshChannel e, DataEventArgs o) {
    const int HeaderLength = 4;

    int remaining = o.ReadInt32();
    int count = 0;

    while (remaining > 0) {
      if (readPhase == 0) {
        /* Reading the packet length. */

        count = Math.Min( remaining, HeaderLength - lengthBytesRead);

        o.ReadBytes( lengthBuffer, lengthBytesRead, count);
        lengthBytesRead += count;
        remaining -= count;

        if (lengthBytesRead >= HeaderLength) {
          packetLength = BufferHelper.ReadInt32( lengthBuffer, 0);

          // A length of 0 or below, or above 0xA00000 (10485760) bytes, is rejected before any
          // buffer is allocated.
          if (packetLength <= 0 ||
                packetLength > 0xA00000) {
            throw new EngineException(ErrorInvalidPacketLength, "Invalid SFTP packet length.");
          }

          // The buffer only grows, so later large replies reuse the space.
          if (packetLength > packetBuffer.Length) { /* Extend buffer size. */
            packetBuffer = new byte[packetLength];
          }

          // The body count is reset here, when a new header is complete; the header count is reset
          // when the body completes.
          packetBytesRead = 0;
          readPhase = 1;
        }
      }
      else {

        count = Math.Min (remaining, packetLength - packetBytesRead);

        o.ReadBytes( packetBuffer, packetBytesRead, count);
        packetBytesRead += count;
        remaining -= count;

        if (packetBytesRead == packetLength) { /* packet complete */
          DataEventArgs packet = new DataEventArgs( packetBuffer, 0, packetLength);
          packet.SkipByte(); /* to the packet type */

          // InsertSorted keeps the queue in the order ReceivePacket and the transfer loops depend
          // on when they compare the first packet's id.
          ProtocolHelpers.InsertSorted( packet, incomingPackets);

          lengthBytesRead = 0;
          readPhase = 0;

          // Wakes threads waiting on SyncRoot for a reply.
          ThreadWaiter.PulseAll( SyncRoot);
        }
      }
    }
  }

  public override void OnConnectionStatus( string e, int o, string @as, string by) {
    if (eventHost != null) {
      eventHost. FireConnectionStatus( e, o, @as);
    }
  }

  /// <summary>
  /// Any channel close outside a logoff closes the whole client.
  /// </summary>
  protected internal override void NotifyChannelClosed( SshChannel e) {
    base.NotifyChannelClosed( e);

    if (! loggingOff) {
      Close(false, false);
    }
  }

  /// <summary>
  /// Drops entries whose name equals an ignoreEntries item in lower case, so an item "Thumbs.db"
  /// only removes an entry named "thumbs.db"; the others are stored and reported to the event host.
  /// </summary>
  public void AddDirectoryEntry( DirectoryEntry e) {
    for (int o = 0; o < ignoreEntries.Length; o++) {
      if (e.GetFileName().Equals(ignoreEntries[o].ToLower(System.Globalization.CultureInfo.InvariantCulture))) {
        return;
      }
    }

    directoryListing.Add( e);

    if (eventHost != null) {
      eventHost.FireDirList( e.GetEntryText(), e.GetFileName(), e.IsDirectory(), e.GetFileSize(), e.GetModifiedTime(), e.IsSymlink());
    }
  }

  public override void OnDisconnectReceived( int e, string o) {
    if (eventHost != null) {
      eventHost. FireDisconnected( e, o);
    }
  }

  public void RaiseEndTransfer( int e, string o, string @as) {
    if (eventHost != null) {
      eventHost. FireEndTransfer( e, o, @as);
    }
  }

  public override void OnErrorReceived( int e, string o) {
    RaiseError( e, o, "", "");
  }

  /// <summary>
  /// The Raise methods do nothing when no IEventHost is attached.
  /// </summary>
  public void RaiseError(int e, string o, string @as, string by) {
    if (eventHost != null) {
      eventHost. FireError( e, o, @as, by);
    }
  }

  public void RaiseStartTransfer( int e, string o, string @as) {
    if (eventHost != null) {
      eventHost. FireStartTransfer( e, o, @as);
    }
  }

  public void RaiseTransfer( int e, string o, string @as, long by, int ce, byte[] @do, bool[] @if) {
    if (eventHost != null) {
      eventHost. FireTransfer( e, o, @as, by, ce, @do, @if);
    }
  }

  public string GetServerBanner() {
    return "";
  }

  public void NotifyAuthPrompt(string e, int o, string @as, string by, string ce) {
    RaiseError( o, @as, by, ce);
  }

  public void NotifyAuthData(string e, int o, string @as, string by, string ce, long @do, int @if,
   byte[] @in, bool[] @is) {
    RaiseTransfer( o, @as, by, @do, @if, @in, @is);
  }

  public void NotifyAuthList(string e, int o, string @as, string by, string ce, string[] @do) {
    RaiseStartTransfer( o, @as, by);
  }

  public void NotifyAuthResult(string e, int o, string @as, string by, string ce) {
    RaiseEndTransfer( o, @as, by);
  }

  public void NotifyProxy(string e, DirectoryEntry o) {
    AddDirectoryEntry( o);
  }

  public void NotifyHostKey(string e, int o, string @as, string by, string ce, string @do) {
  }

  public void NotifyKeyOffer(string e, int o, string @as, string by, string ce, string @do) {
  }

  public void NotifyKeyAccept(string e, int o, string @as, string by, string ce, string @do) {
  }

  public void NotifyChannelOpen(string e, int o, string @as, string by, string ce) {
  }

  public void NotifyChannelClose(string e, int o, string @as, string by, string ce) {
  }

  public void NotifyChannelData(string e, int o, string @as, string by) {
  }

  public void NotifyChannelEof(string e, int o, string @as, string by) {
  }

  public void NotifyChannelRequest(string e, int o, string @as, string by, string ce) {
  }

  public void NotifyChannelReply(string e, int o, string @as, string by, string ce, string @do) {
  }

  public void NotifyChannelState(string e, int o, string @as, string by, string ce) {
  }
}
}
