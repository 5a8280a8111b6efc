/*
 * Runs the SFTP protocol over an SSH channel, either as a client that queues and drives requests
 * or as a server that answers requests through ISftpEvents callbacks. OnDataReceived cuts incoming
 * channel data into whole SFTP packets and queues them. On the serving side DispatchServerPackets
 * answers each packet at once. On the client side Process hands each reply to the pending
 * SftpRequest whose id it answers, then advances every request's state machine through
 * ProcessRequests. Public Begin* and range methods build requests from the current settings and
 * either return an id at once or pump Process until the request reaches DoneState, while handles
 * used by ranged transfers sit in a timed, reference-counted cache that is swept after each
 * processing pass.
 */
using AeadCiphers;
namespace AeadCiphers
{
    using System;
    using System.Collections;
    using System.IO;
    using ScpIO;

    /// <summary>Implements SFTP (SSH File Transfer Protocol).</summary>
    internal class SftpSession : Channel
    {
        /// <summary>
        /// Request states. InitializeRequest starts every request at 0, the value of StartState.
        /// The wait loops in WaitForRequest, ReadRangeAndWait and WriteRangeAndWait keep calling
        /// Process until State equals DoneState, 99.
        /// </summary>
        public const int StartState = 0;
        public const int DoneState = 99;
        /// <summary>
        /// Numeric aliases in which several names share one value; for example CodeOne, CodeOneB,
        /// CodeOneC and CodeOneD are all 1, so code comparing against them cannot tell such names
        /// apart. CodeTen, 10, serves both as a request state in the set-attributes and upload
        /// machines and as the SFTP FSETSTAT message type.
        /// </summary>
        public const int CodeOne = 1;
        public const int CodeTwo = 2;
        public const int CodeThree = 3;
        public const int CodeThreeB = 3;
        public const int CodeFour = 4;
        public const int CodeFourB = 4;
        public const int CodeOneB = 1;
        public const int CodeTwoB = 2;
        public const int CodeOneC = 1;
        public const int CodeTwoC = 2;
        public const int CodeThreeC = 3;
        public const int CodeFourC = 4;
        public const int CodeOneD = 1;
        public const int CodeTwoD = 2;
        public const int CodeThreeD = 3;
        public const int CodeFourD = 4;
        public const int CodeFive = 5;
        public const int CodeFiveB = 5;
        public const int CodeFiveC = 5;
        public const int CodeSix = 6;
        public const int CodeSixB = 6;
        public const int CodeSixC = 6;
        public const int CodeSeven = 7;
        public const int CodeEight = 8;
        public const int CodeNine = 9;
        public const int CodeTen = 10;
        /// <summary>
        /// Marks a request whose work is over, whether it succeeded or failed. Each Process* state
        /// machine that uses it then reports the outcome, moves the request to DoneState and
        /// removes it from _requests. Its value, 11, is also passed to CreateMessage as the SFTP
        /// OPENDIR message type in ProcessListDirectory and ProcessOpenDirectory.
        /// </summary>
        public const int FaultedState = 11;
        public const int CodeFiveD = 5;
        /// <summary>
        /// Soft cap on cached handles. Once the cache holds this many, CollectExpiredHandles sweeps
        /// even before _cacheSweepTime, and while more than this remain it repeats with a grace
        /// widened by 500 ms per pass.
        /// </summary>
        public const int CacheCountLimit = 500;
        public const int DefaultWaitMs = 2000;

        /// <summary>
        /// Copied into each request by InitializeRequest. A download refuses to replace an existing
        /// LocalFile when this is false and StartOffset is 0, and the value is passed on to the
        /// open-request builders.
        /// </summary>
        private bool _overwrite;
        /// <summary>
        /// Selects the path style for ProtocolHelpers.ConvertSeparator and CombineUrl. A remote
        /// name counts as absolute when it starts with the separator that ConvertSeparator returns
        /// for this setting, and is then used without joining it to a directory.
        /// </summary>
        private bool _windowsPaths;
        /// <summary>
        /// Client-side protocol version, set by NegotiateProtocol to the smaller of
        /// _maxDraftVersion and the server's reply. It decides packet layouts: from 4 a flags word
        /// follows STAT paths, up to 3 directory entries carry a long name, and above 2 status
        /// replies carry their own text.
        /// </summary>
        private int _protocolVersion;
        /// <summary>
        /// Passed to the open and write builders and copied into requests. In downloads a value of
        /// 1 turns on newline conversion when the text-encoding and newline bytes differ.
        /// </summary>
        private int _transferFlags;
        /// <summary>
        /// Largest data size of one READ or WRITE, kept within 4096..131072 by SetMaxPayloadSize.
        /// Range transfers read the field directly, while whole-file transfers take a per-request
        /// copy as MaxPayload.
        /// </summary>
        private int _maxPayloadSize;
        /// <summary>
        /// True when this side sends requests. It decides whether SendPacket numbers outgoing
        /// packets, whether packets are logged through the client session or through NotifyEntry,
        /// and whether OnDataReceived dispatches at once or leaves packets for Process.
        /// </summary>
        private bool _isClient = true;

        /// <summary>
        /// Reentrancy guard for Process, set and tested under _syncRoot, so that only one thread
        /// drains replies and advances requests at a time.
        /// </summary>
        private bool _processing;
        /// <summary>
        /// Last id assigned by SendPacket. It starts at 0, so the first numbered packet gets id 1;
        /// Reset2 leaves it alone, so ids keep growing over the channel's life.
        /// </summary>
        private int _lastRequestId;
        /// <summary>
        /// Lock for the request and packet lists, and the object that Process waits on and
        /// SendPacket notifies. The session constructor and Open point it at the session's
        /// SyncRoot, so the channel and the session share one monitor.
        /// </summary>
        private object _syncRoot;
        /// <summary>
        /// Time in milliseconds before which CollectExpiredHandles skips its sweep, unless the
        /// cache has reached CacheCountLimit. It starts at 0, so the first pass sweeps; each sweep
        /// moves it _retryDelayMs ahead.
        /// </summary>
        private long _cacheSweepTime;
        /// <summary>
        /// Highest SFTP version offered in INIT and accepted from a client's INIT. Both sides
        /// settle on the smaller of this value and the peer's number.
        /// </summary>
        private int _maxDraftVersion = 3;
        /// <summary>
        /// Text-encoding setting held as bytes; the string overloads convert through BufferHelper.
        /// It is copied into each request and used by the newline conversion of text transfers.
        /// </summary>
        private byte[] _textEncoding = EmptyBytes.DefaultEncoding;
        /// <summary>
        /// Newline bytes. NegotiateProtocol replaces them with the server's "newline" extension
        /// value when the agreed version is above 3, and HandleInit sends them to clients under the
        /// same name.
        /// </summary>
        private byte[] _newline = EmptyBytes.DefaultNewline;

        /// <summary>
        /// Pending client requests with the newest at index 0, since AddRequest inserts at the
        /// front. ProcessRequests and CancelRequestForPath walk from the end, which serves the
        /// oldest first, and removing the current entry then leaves the entries still to visit at
        /// their indexes.
        /// </summary>
        private ObjectList _requests = new ObjectList();
        /// <summary>
        /// Whole packets reassembled by OnDataReceived, oldest first, each with its reader
        /// positioned just past the type byte.
        /// </summary>
        private ObjectList _incomingPackets = new ObjectList();
        /// <summary>
        /// Reassembly state of OnDataReceived: 0 while collecting the 4-byte length prefix, 1 while
        /// collecting the body that prefix announces.
        /// </summary>
        private int _readState;
        private byte[] _lengthBuffer;
        /// <summary>
        /// Count of length-prefix bytes gathered so far; it is reset to 0 after each complete
        /// packet so the next prefix starts fresh.
        /// </summary>
        private int _lengthBytesRead;
        /// <summary>
        /// Body length taken from the prefix, not counting the prefix itself; only values in
        /// 1..10485760 are accepted.
        /// </summary>
        private int _packetLength;
        /// <summary>
        /// Body buffer reused across packets and grown when a longer packet arrives;
        /// SetMaxPayloadSize replaces it with one of baseline size.
        /// </summary>
        private byte[] _packetBuffer;
        private int _packetBytesRead;
        /// <summary>
        /// Reentrancy guard for DispatchServerPackets, so a packet that arrives while a handler
        /// runs is served by the loop already in progress rather than by a nested one.
        /// </summary>
        private bool _dispatching;
        /// <summary>
        /// Version agreed in server mode by HandleInit. The server handlers parse packets by it,
        /// while client code uses _protocolVersion.
        /// </summary>
        private int _serverVersion;
        /// <summary>
        /// Idle lifetime in milliseconds that CacheHandle and TouchCachedHandle give a cached
        /// handle before a sweep may close it.
        /// </summary>
        private int _handleCacheTimeout = 5000;
        /// <summary>
        /// Cached range-transfer handles, keyed by path followed by "True" for a read handle or
        /// "False" for a write handle. Each value is a HandleCacheEntry holding the handle, an
        /// expiry time and a reference count.
        /// </summary>
        private Hashtable _handleCache = new Hashtable();
        /// <summary>
        /// Server-side callbacks, set only when the owning session implements ISftpEvents. The
        /// handlers skip the callback when this is null and then answer with status 0.
        /// </summary>
        private ISftpEvents _sftpEvents;
        /// <summary>
        /// Receives progress, result and error notifications for client requests. The session
        /// constructor sets it only when the session implements IServerEvents, and Open sets it to
        /// the client.
        /// </summary>
        private IServerEvents _serverEvents;

        /// <summary>
        /// Copied into requests. Throttling paces uploads with a DateFormatter timer and turns off
        /// their progress percentage.
        /// </summary>
        private bool _throttleEnabled;
        /// <summary>
        /// Copied into requests. When set, a finished download copies the remote times onto the
        /// local file, and an upload sends the local times to the server.
        /// </summary>
        private bool _preserveTimes;
        /// <summary>
        /// Copied into requests. When set, attribute queries and downloads send LSTAT (7) instead
        /// of STAT (17).
        /// </summary>
        private bool _useLstat;

        /// <summary>
        /// Offset where the next transfer starts. Each download or upload reads it into its request
        /// and then sets it back to 0, so one setting applies to one transfer.
        /// </summary>
        private long _startOffset;
        /// <summary>
        /// Download cap in bytes. Trimming happens only when the value is positive, so 0 means no
        /// cap.
        /// </summary>
        private long _transferLimit;
        /// <summary>
        /// Filled by ProcessQueryFileSystem from a statvfs or space-available reply; a failed query
        /// sets free and total space to 0.
        /// </summary>
        private long _availableSpace;
        private long _freeSpace;
        private long _totalSpace;

        /// <summary>
        /// Base for relative remote names. ChangeRemoteDirectory joins onto it, and Open
        /// canonicalizes it once the channel is up.
        /// </summary>
        private string _remoteWorkingDirectory = "";
        private string _remoteFileName = "";
        private string _localFileName = "";
        /// <summary>
        /// When non-null, GetFileAttributes returns it instead of asking the server;
        /// SetRemoteFileName and ClearCachedAttributes drop it.
        /// </summary>
        private SftpAttributes _cachedAttributes;

        /// <summary>
        /// When set, a download writes to this stream instead of LocalFile, and the request's
        /// CloseStreamOnEnd comes from _serverEvents.IsConnected().
        /// </summary>
        private StreamAdapter _downloadStream;
        /// <summary>
        /// When set, an upload reads from this stream instead of opening LocalFile, after skipping
        /// StartOffset bytes of it.
        /// </summary>
        private StreamAdapter _uploadStream;

        /// <summary>
        /// Language tag appended to each STATUS reply that SendStatus builds.
        /// </summary>
        private string _statusLanguage = "";

        /// <summary>
        /// When true, Open and ChangeRemoteDirectory resolve the working directory through a
        /// blocking REALPATH round trip.
        /// </summary>
        private bool _canonicalizePaths = true;

        /// <summary>
        /// Passed to FileMaskMatcher.Matches when directory listings are filtered.
        /// </summary>
        private bool _matchPatterns = true;
        /// <summary>
        /// Attributes of the directory entry being reported. It is set only while NotifyProxy runs,
        /// so the callback can read it through GetCurrentEntry; at other times it is null.
        /// </summary>
        private SftpAttributes _currentEntry;

        /// <summary>
        /// Handle from BeginOpenDirectory; CloseOpenDirectory closes it and clears this field.
        /// </summary>
        private byte[] _directoryHandle;
        /// <summary>
        /// Start offset and remote path of the range write being reported. Both are set only for
        /// the span of the NotifyAuthData call in ProcessWriteRange and are reset in a finally
        /// block.
        /// </summary>
        private long _activeRequestOffset;
        /// <summary>
        /// REALPATH control value. ProcessCanonicalize sends it as a trailing byte only when it is
        /// 2 or 3, so the default of 1 sends none.
        /// </summary>
        private int _canonicalizeControl = 1;
        /// <summary>
        /// Passed to DateFormatter.Start when an upload is throttled.
        /// </summary>
        private int _transferPriority = 1;
        /// <summary>
        /// Largest number of READ or WRITE packets that a whole-file transfer keeps outstanding;
        /// range transfers use a fixed 5 instead.
        /// </summary>
        private int _pipelineDepth = 8;
        /// <summary>
        /// When non-empty, the remote file name of a listing is split on this separator into
        /// several masks, and an entry is reported if any mask matches.
        /// </summary>
        private string _filterSeparator = "";
        /// <summary>
        /// Passed to ProtocolHelpers.FormatTime when listing entries are formatted.
        /// </summary>
        private string _timeZone = "";
        /// <summary>
        /// Command run with "exec" when the sftp subsystem request fails; when empty, the subsystem
        /// failure is rethrown.
        /// </summary>
        private string _fallbackCommand = "";
        /// <summary>
        /// Interval in milliseconds that CollectExpiredHandles waits before its next sweep.
        /// </summary>
        private int _retryDelayMs = 2000;
        private string _currentWritePath = "";

        // ===============================================
        // Constructors
        // ===============================================

        internal SftpSession(string name) : base(name)
        {
            // Standalone client channel with its own lock object. SetMaxPayloadSize(32768) also
            // allocates the reassembly buffer that OnDataReceived writes into, and the working
            // directory starts at ".".
            _requests.Clear();
            _incomingPackets.Clear();
            _handleCache.Clear();
            BufferData = true;
            _lengthBuffer = new byte[4];
            SetMaxPayloadSize(32768);
            _isClient = true;
            _remoteWorkingDirectory = ".";
            _syncRoot = new object();
        }

        /// <summary>
        /// Channel attached to an existing session. It locks on the session's SyncRoot, so the
        /// channel and the session share one monitor.
        /// </summary>
        internal SftpSession(SshSession session, string channelType, string channelId) : base(session, channelType, channelId)
        {
            _requests.Clear();
            _incomingPackets.Clear();
            _handleCache.Clear();
            BufferData = true;
            _lengthBuffer = new byte[4];
            _syncRoot = session.SyncRoot;
            // A session that implements ISftpEvents makes this the serving side. SendPacket then
            // leaves ids alone, and OnDataReceived hands each packet to DispatchServerPackets.
            _isClient = !(session is ISftpEvents);
            if ((session is IServerEvents))
            {
                _serverEvents = (IServerEvents)session;
            }
            if ((session is ISftpEvents))
            {
                _sftpEvents = (ISftpEvents)session;
            }
        }

        // ===============================================
        // Public Methods
        // ===============================================
        public void SetOverwrite(bool value)
        {
            _overwrite = value;
        }

        public void SetWindowsPaths(bool value)
        {
            _windowsPaths = value;
        }

        public void SetMaxDraftVersion(int value)
        {
            _maxDraftVersion = value;
        }

        public void SetTransferFlags(int value)
        {
            _transferFlags = value;
        }

        /// <summary>
        /// Clamps the payload to 4096..131072 and sizes the reassembly buffer to at least 256 bytes
        /// more, never under 32768. For 200000 the payload becomes 131072 and the buffer 131328;
        /// for 1000 they become 4096 and 32768. The buffer is replaced, so call this only between
        /// packets.
        /// </summary>
        public void SetMaxPayloadSize(int value)
        {
            _maxPayloadSize = Math.Max(4096, Math.Min(value, 131072));
            int size = Math.Max(_maxPayloadSize + 256, 32768);
            _packetBuffer = new byte[size];
        }

        public void SetTextEncoding(byte[] value)
        {
            _textEncoding = value;
        }

        public void SetTextEncoding(string value)
        {
            _textEncoding = BufferHelper.StringToBytes(value);
        }

        public void SetNewline(byte[] value)
        {
            _newline = value;
        }

        public void SetNewline(string value)
        {
            _newline = BufferHelper.StringToBytes(value);
        }

        public void SetStartOffset(long value)
        {
            _startOffset = value;
        }

        public void SetRemoteWorkingDirectory(string value)
        {
            _remoteWorkingDirectory = value;
        }

        /// <summary>
        /// Clearing _cachedAttributes here keeps GetFileAttributes from returning the previous
        /// file's attributes for the new name.
        /// </summary>
        public void SetRemoteFileName(string value)
        {
            _remoteFileName = value;
            _cachedAttributes = null;
        }

        public void SetLocalFileName(string value)
        {
            _localFileName = value;
        }

        public void SetFallbackCommand(string value)
        {
            _fallbackCommand = value;
        }

        public void SetThrottleEnabled(bool value)
        {
            _throttleEnabled = value;
        }

        public void SetPreserveTimes(bool value)
        {
            _preserveTimes = value;
        }

        public void SetUseLstat(bool value)
        {
            _useLstat = value;
        }

        public void SetCanonicalizePaths(bool value)
        {
            _canonicalizePaths = value;
        }

        public void SetMatchPatternsEnabled(bool value)
        {
            _matchPatterns = value;
        }

        public void SetFilterSeparator(string value)
        {
            _filterSeparator = value;
        }

        public void SetTimeZone(string value)
        {
            _timeZone = value;
        }

        public void SetDownloadStream(StreamAdapter value)
        {
            _downloadStream = value;
        }

        public void SetUploadStream(StreamAdapter value)
        {
            _uploadStream = value;
        }

        public void SetPipelineDepth(int value)
        {
            _pipelineDepth = value;
        }

        public void SetTransferLimit(long value)
        {
            _transferLimit = value;
        }

        public void SetTransferPriority(int value)
        {
            _transferPriority = value;
        }

        public void SetRetryDelayMs(int value)
        {
            _retryDelayMs = value;
        }

        // support methods

        public bool IsOverwrite()
        {
            return _overwrite;
        }

        public bool IsWindowsPaths()
        {
            return _windowsPaths;
        }

        public long GetStartOffset()
        {
            return _startOffset;
        }

        public string GetRemoteWorkingDirectory()
        {
            return _remoteWorkingDirectory;
        }

        public string GetRemoteFileName()
        {
            return _remoteFileName;
        }

        public string GetLocalFileName()
        {
            return _localFileName;
        }

        public long GetCacheSweepTime()
        {
            return _cacheSweepTime;
        }

        public bool IsThrottleEnabled()
        {
            return _throttleEnabled;
        }

        public bool ArePreserveTimes()
        {
            return _preserveTimes;
        }

        public bool IsUseLstat()
        {
            return _useLstat;
        }

        public bool IsCanonicalizingPaths()
        {
            return _canonicalizePaths;
        }

        public bool IsMatchPatternsEnabled()
        {
            return _matchPatterns;
        }

        public string GetTextEncoding()
        {
            return BufferHelper.BytesToString(_textEncoding);
        }

        public string GetNewline()
        {
            return BufferHelper.BytesToString(_newline);
        }

        public string GetFilterSeparator()
        {
            return _filterSeparator;
        }

        public string GetTimeZone()
        {
            return _timeZone;
        }

        public string GetFallbackCommand()
        {
            return _fallbackCommand;
        }

        public StreamAdapter GetDownloadStream()
        {
            return _downloadStream;
        }

        public StreamAdapter GetUploadStream()
        {
            return _uploadStream;
        }

        public int GetTransferFlags()
        {
            return _transferFlags;
        }

        public int GetPipelineDepth()
        {
            return _pipelineDepth;
        }

        public long GetTransferLimit()
        {
            return _transferLimit;
        }

        public long GetAvailableSpace()
        {
            return _availableSpace;
        }

        public long GetFreeSpace()
        {
            return _freeSpace;
        }

        public long GetTotalSpace()
        {
            return _totalSpace;
        }

        public int GetTransferPriority()
        {
            return _transferPriority;
        }

        public int GetMaxPayloadSize()
        {
            return _maxPayloadSize;
        }

        public int GetMaxDraftVersion()
        {
            return _maxDraftVersion;
        }

        public int GetProtocolVersion()
        {
            return _protocolVersion;
        }

        public SftpAttributes GetCurrentEntry()
        {
            return _currentEntry;
        }

        public int GetRetryDelayMs()
        {
            return _retryDelayMs;
        }

        /// <summary>
        /// Returns reassembly to waiting for a length prefix and drops any partial packet. Setting
        /// _packetBuffer to null and then calling SetMaxPayloadSize reallocates the buffer, but it
        /// also resets the payload size to 32768 and replaces any earlier setting.
        /// </summary>
        public void Reset2()
        {
            _readState = 0;
            _lengthBuffer = new byte[4];
            _lengthBytesRead = 0;
            _packetLength = 0;
            _packetBuffer = null;
            SetMaxPayloadSize(32768);
        }

        public void ClearCachedAttributes()
        {
            _cachedAttributes = null;
        }
        // events

        protected internal override void OnDataReceived(DataEventArgs packet)
        {
            // The first integer is the count of channel data bytes that follow. The loop spends
            // exactly that many, so one call may finish several packets and one packet may span
            // several calls.
            int remaining = packet.ReadInt32();
            int count = 0;
            while (remaining > 0)
            {
                if (_readState == 0)
                {
                    // Takes only what the prefix still lacks. With 2 prefix bytes already held and
                    // 6 bytes available, count is 2, the prefix completes, and the remaining 4
                    // bytes go to the body on the next turn of the loop.
                    count = Math.Min(remaining, 4 - _lengthBytesRead);
                    packet.ReadBytes(_lengthBuffer, _lengthBytesRead, count);
                    _lengthBytesRead += count;
                    remaining -= count;
                    if (_lengthBytesRead >= 4)
                    {
                        _packetLength = BufferHelper.ReadInt32(_lengthBuffer, 0);
                        // Zero, negative and over-10 MiB lengths are rejected before any
                        // allocation, so a corrupt prefix cannot request a huge buffer.
                        if (_packetLength <= 0 || _packetLength > 10485760)
                        {
                            throw new EngineException(1098, "Invalid SFTP packet length.");
                        }
                        // The buffer only grows and shorter packets reuse it, which is why
                        // _packetLength, not the buffer length, bounds the body.
                        if (_packetLength > _packetBuffer.Length)
                        {
                            _packetBuffer = new byte[_packetLength];
                        }
                        _packetBytesRead = 0;
                        _readState = 1;
                    }
                }
                else
                {
                    // Copies no more than the body still needs and leaves any surplus in remaining
                    // for the next packet's prefix.
                    count = Math.Min(remaining, _packetLength - _packetBytesRead);
                    packet.ReadBytes(_packetBuffer, _packetBytesRead, count);
                    _packetBytesRead += count;
                    remaining -= count;
                    if (_packetBytesRead == _packetLength)
                    {
                        // Wraps the finished body and reads its type byte, so handlers start past
                        // it. GetPacketType still reads the type at offset 0, and the request id
                        // sits at offset 1.
                        DataEventArgs received = new DataEventArgs(_packetBuffer, 0, _packetLength);
                        received.ReadByte();
                        EnqueueIncomingPacket(received);
                        // The serving side answers at once. On the client side the packet waits in
                        // the queue until Process or NegotiateProtocol takes it.
                        if (!_isClient)
                        {
                            DispatchServerPackets();
                        }
                        // Resetting only after the packet is queued lets the loop carry on with
                        // the next prefix in the same chunk.
                        _lengthBytesRead = 0;
                        _readState = 0;
                    }
                }
            }
        }

        // helper methods

        public void EnqueueIncomingPacket(DataEventArgs packet)
        {
            // Appends under _syncRoot, because OnDataReceived and the consumers (Process,
            // DispatchServerPackets, NegotiateProtocol) may run on different threads.
            lock (_syncRoot)
            {
                _incomingPackets.Add(packet);
            }
        }

        /// <summary>
        /// Drops and closes the read and write handles cached for key. The early return skips both
        /// lookups when the cache is empty. BeginCloseHandle waits in WaitForRequest for the CLOSE
        /// reply, and it runs while _syncRoot is held.
        /// </summary>
        public void CloseCachedHandle(string key)
        {
            if (_handleCache.Count == 0)
            {
                return;
            }
            byte[] handle = GetCachedHandle(key, true);
            if (handle != null)
            {
                // Cache keys are the path followed by bool.ToString(): "True" for the read handle
                // and "False" for the write handle, matching CacheHandle.
                _handleCache.Remove(key + true.ToString());
                lock (_syncRoot)
                {
                    BeginCloseHandle(handle);
                }
            }
            handle = GetCachedHandle(key, false);
            if (handle != null)
            {
                _handleCache.Remove(key + false.ToString());
                lock (_syncRoot)
                {
                    BeginCloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Called after a failed open to clear the cached handles for a path. A file name starting
        /// with the separator for the current path style is used as it is; any other name is joined
        /// to directory first.
        /// </summary>
        public void CloseCachedHandleForPath(string directory, string file)
        {
            string path = file;
            if (!path.StartsWith(ProtocolHelpers.ConvertSeparator(_windowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
            {
                path = ProtocolHelpers.CombineUrl(_windowsPaths, directory, file);
            }
            CloseCachedHandle(path);
        }

        private void RemoveFirstPacket()
        {
            lock (_syncRoot)
            {
                _incomingPackets.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reads the oldest queued packet without removing it. Callers check GetPacketCount first
        /// and then call RemoveFirstPacket.
        /// </summary>
        private DataEventArgs PeekPacket()
        {
            return (DataEventArgs)_incomingPackets[0];
        }

        private int GetPacketCount()
        {
            return _incomingPackets.Count;
        }

        /// <summary>
        /// Records a freshly opened handle with an expiry _handleCacheTimeout ms ahead and one
        /// reference for the transfer that opened it, the reference ReadRangeAndWait or
        /// WriteRangeAndWait gives back in its finally. Directory "/d/", file "a" and forRead false
        /// give the key "/d/aFalse".
        /// </summary>
        private void CacheHandle(string key, bool forRead, byte[] handle)
        {
            HandleCacheEntry entry = new HandleCacheEntry(handle);
            entry.ExpiresAt = ArrayHelper.CurrentTimeMillis() + _handleCacheTimeout;
            entry.RefCount++;
            ThreadWaiter.Put(_handleCache, key + forRead.ToString(), entry);
        }

        /// <summary>
        /// Returns the cached handle bytes, or null when no entry exists for this path and
        /// direction.
        /// </summary>
        private byte[] GetCachedHandle(string key, bool forRead)
        {
            HandleCacheEntry entry = (HandleCacheEntry)ThreadWaiter.Get(_handleCache, key + forRead.ToString());
            if (entry == null)
            {
                return null;
            }
            return entry.Handle;
        }

        /// <summary>
        /// Moves the expiry _handleCacheTimeout ms past now. Range transfers call this after each
        /// READ or WRITE they send, so a handle in active use is not swept.
        /// </summary>
        private void TouchCachedHandle(string key, bool forRead)
        {
            HandleCacheEntry entry = (HandleCacheEntry)ThreadWaiter.Get(_handleCache, key + forRead.ToString());
            if (entry != null)
            {
                entry.ExpiresAt = ArrayHelper.CurrentTimeMillis() + _handleCacheTimeout;
            }
        }

        /// <summary>
        /// Counts one more user of a cached handle; a sweep leaves alone every entry whose RefCount
        /// is not 0.
        /// </summary>
        private void AcquireCachedHandle(string key, bool forRead)
        {
            HandleCacheEntry entry = (HandleCacheEntry)ThreadWaiter.Get(_handleCache, key + forRead.ToString());
            if (entry != null)
            {
                entry.RefCount++;
            }
        }

        /// <summary>
        /// Gives back one reference taken by CacheHandle or AcquireCachedHandle. The entry stays
        /// cached and becomes sweepable once its count is 0 and it has expired.
        /// </summary>
        private void ReleaseCachedHandle(string key, bool forRead)
        {
            HandleCacheEntry entry = (HandleCacheEntry)ThreadWaiter.Get(_handleCache, key + forRead.ToString());
            if (entry != null)
            {
                entry.RefCount--;
            }
        }

        /// <summary>
        /// Removes idle, expired entries and returns their handles for closing, or returns null
        /// when no sweep is due.
        /// </summary>
        private ObjectList CollectExpiredHandles()
        {
            // No sweep happens before _cacheSweepTime unless the cache has reached 500 entries. A
            // sweep that runs returns a list, which may be empty.
            if (ArrayHelper.CurrentTimeMillis() < _cacheSweepTime && _handleCache.Count < CacheCountLimit)
            {
                return null;
            }
            long grace = 0L;
            bool anyFree;
            ObjectList expired = new ObjectList();
            // The first pass uses grace 0, so only entries already past ExpiresAt go. If more than
            // 500 remain and some idle entries were kept, the next pass adds 500 ms and also
            // removes entries due within half a second, and so on until at most 500 remain or no
            // idle entry is left. Referenced entries stay.
            do
            {
                anyFree = false;
                IEnumerator keys = ThreadWaiter.GetKeys(_handleCache);
                while (keys.MoveNext())
                {
                    string key = (string)keys.Current;
                    HandleCacheEntry entry = (HandleCacheEntry)ThreadWaiter.Get(_handleCache, key);
                    if (entry.RefCount == 0 && ArrayHelper.CurrentTimeMillis() + grace > entry.ExpiresAt)
                    {
                        _handleCache.Remove(key);
                        expired.Add(entry.Handle);
                    }
                    else if (entry.RefCount == 0)
                    {
                        anyFree = true;
                    }
                }
                grace += (long)500;
            }
            while (_handleCache.Count > CacheCountLimit && anyFree);
            // The next sweep is due _retryDelayMs later, 2000 ms by default.
            _cacheSweepTime = ArrayHelper.CurrentTimeMillis() + (long)_retryDelayMs;
            return expired;
        }

        /// <summary>
        /// Inserts at the front; ProcessRequests iterates from the end, so requests are served in
        /// creation order.
        /// </summary>
        private void AddRequest(SftpRequest request)
        {
            lock (_syncRoot)
            {
                _requests.Insert(0, request);
            }
        }

        private SftpRequest GetRequest(int index)
        {
            return (SftpRequest)_requests[index];
        }

        private void RemoveRequest(SftpRequest request)
        {
            lock (_syncRoot)
            {
                _requests.RemoveItem(request);
            }
        }

        private int GetRequestCount()
        {
            return _requests.Count;
        }

        /// <summary>
        /// Called at the end of every ProcessRequests pass, which already holds _syncRoot. Each
        /// expired handle gets a CLOSE that is not waited for, so a sweep does not block on the
        /// server.
        /// </summary>
        private void CloseExpiredHandles()
        {
            ObjectList expired = CollectExpiredHandles();
            for (int i = 0; expired != null && i < expired.Count; i++)
            {
                QueueCloseHandle((byte[])expired[i]);
            }
        }

        /// <summary>
        /// Sends CLOSE and tracks it with an Operation 19 request that is already in state 2.
        /// ProcessRequests has no case for 19, so only Process finishes it: on a matching reply it
        /// calls ProcessPendingClose, which checks the status and removes the request.
        /// </summary>
        private void QueueCloseHandle(byte[] handle)
        {
            SftpRequest request = new SftpRequest();
            request.Operation = 19;

            DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
            packet.WriteBinaryString(handle);
            int requestId = SendPacket(packet);
            request.AddRequestId(requestId);
            request.State = 2;
            AddRequest(request);
        }

        /// <summary>
        /// Serving-side loop. It answers every queued packet in arrival order, and each handler
        /// sends its own reply.
        /// </summary>
        private void DispatchServerPackets()
        {
            lock (_syncRoot)
            {
                // Another call is already draining the queue and will also reach the packet just
                // queued, so this call leaves.
                if (_dispatching)
                {
                    return;
                }
                _dispatching = true;
            }
            try
            {
                // The queue is checked again after each packet, so packets queued while a handler
                // runs are answered in the same call.
                while (GetPacketCount() > 0)
                {
                    DataEventArgs packet = PeekPacket();
                    RemoveFirstPacket();
                    if (_sftpEvents != null)
                    {
                        // The raw packet goes to NotifyEntry with false before it is handled;
                        // SendPacket reports outgoing packets with true.
                        _sftpEvents.NotifyEntry(packet, false);
                    }
                    byte type = GetPacketType(packet);
                    // The cases are SFTP request types: 1 INIT, 3 OPEN, 4 CLOSE, 5 READ, 6 WRITE,
                    // 7 LSTAT, 8 FSTAT, 9 SETSTAT, 10 FSETSTAT, 11 OPENDIR, 12 READDIR, 13 REMOVE,
                    // 14 MKDIR, 15 RMDIR, 16 REALPATH, 17 STAT, 18 RENAME and 200 EXTENDED.
                    switch (type)
                    {
                        case 1:
                            HandleInit(packet);
                            break;
                        case 16:
                            HandleRealPath(packet);
                            break;
                        case 11:
                            HandleOpenDirectory(packet);
                            break;
                        case 12:
                            HandleReadDirectory(packet);
                            break;
                        case 4:
                            HandleClose(packet);
                            break;
                        case 7:
                        case 8:
                        case 17:
                            HandleStat(packet);
                            break;
                        case 13:
                            HandleRemove(packet);
                            break;
                        case 18:
                            HandleRename(packet);
                            break;
                        case 15:
                            HandleRemoveDirectory(packet);
                            break;
                        case 14:
                            HandleMakeDirectory(packet);
                            break;
                        case 9:
                        case 10:
                            HandleSetStat(packet);
                            break;
                        case 3:
                            HandleOpen(packet);
                            break;
                        case 5:
                            HandleRead(packet);
                            break;
                        case 6:
                            HandleWrite(packet);
                            break;
                        case 200:
                            HandleExtended(packet);
                            break;
                        default:
                            GetSession().LogInfo("Received unsupported SFTP packet type: " + GetPacketType(packet).ToString() + ".");
                            // Any other type is logged and answered with status 8, the SFTP
                            // unsupported-operation code. The type byte was consumed on arrival,
                            // so ReadInt32 yields the request id.
                            SendStatus(packet.ReadInt32(), 8);
                            break;
                    }
                }
            }
            finally
            {
                // Cleared in a finally block, so a handler exception does not block dispatching
                // for later packets.
                lock (_syncRoot)
                {
                    _dispatching = false;
                }
            }
        }

        /// <summary>
        /// Client pump. It moves each queued reply onto the pending request whose id it answers,
        /// then advances every request once through ProcessRequests.
        /// </summary>
        public override void Process()
        {
            if (GetSession() == null)
            {
                return;
            }
            lock (_syncRoot)
            {
                // Another thread is already processing. Waiting up to 20 ms on _syncRoot keeps
                // callers' loops from spinning, and the NotifyAll in SendPacket can end the wait
                // early.
                if (_processing)
                {
                    ThreadWaiter.Wait(_syncRoot, 20);
                    return;
                }
                _processing = true;
            }
            bool completed = true;
            try
            {
                // Replies whose id matches no pending request are taken off the queue and dropped.
                while (GetPacketCount() > 0)
                {
                    DataEventArgs packet = PeekPacket();
                    RemoveFirstPacket();
                    // Offset 1 holds the request id, just after the type byte.
                    int requestId = packet.GetInt32At(1);
                    for (int i = 0; i < GetRequestCount(); i++)
                    {
                        SftpRequest request = GetRequest(i);
                        if (request.HasRequestId(requestId))
                        {
                            request.AddResponse(packet);
                            // A reply to a queued CLOSE from the handle sweep is checked, and its
                            // request removed, right here, because ProcessRequests does not handle
                            // Operation 19.
                            if (request.Operation != 19)
                            {
                                break;
                            }
                            ProcessPendingClose(request);
                            break;
                        }
                    }
                }
                // Only range reads and writes can return false, meaning they are still waiting for
                // a reply.
                completed = ProcessRequests();
            }
            finally
            {
                // Reset outside the lock. The finally keeps an exception from leaving every later
                // Process call stuck in the wait-and-return branch.
                _processing = false;
            }
            // While a range transfer waits, a wait of up to 20 ms lets the loops in
            // ReadRangeAndWait and WriteRangeAndWait poll without spinning.
            if (!completed)
            {
                lock (_syncRoot)
                {
                    ThreadWaiter.Wait(_syncRoot, 20);
                }
                OnWaitIdle();
            }
        }

        /// <summary>
        /// Sets LastError, which the next ProcessRequests pass copies into every pending request;
        /// the Process methods that test Error on entry then throw it, report and finish.
        /// ProcessRequests clears LastError after the pass, so requests created later are
        /// unaffected.
        /// </summary>
        public void CancelAll()
        {
            LastError = new EngineException(1040, "Operation has been canceled.");
            ProcessRequests();
        }

        protected internal void OnWaitIdle()
        {
        }

        /// <summary>
        /// Writes length bytes of buffer at offset and blocks until every WRITE is acknowledged. A
        /// closed channel, a lost connection or an error raised by Process removes the request and
        /// rethrows. The finally gives back the cache reference, whether it came from
        /// AcquireCachedHandle or from CacheHandle after a fresh open.
        /// </summary>
        public void WriteRangeAndWait(string directory, string file, long offset, int length, byte[] buffer)
        {
            SftpRequest request = CreateWriteRequest(directory, file, offset, length, buffer);
            try
            {
                while (request.State != DoneState)
                {
                    if (IsClosed())
                    {
                        throw new EngineException("Channel is closed.");
                    }
                    if (!GetSession().IsConnected())
                    {
                        throw new EngineException("Connection disconnected.");
                    }
                    Process();
                }
            }
            catch (EngineException ex)
            {
                RemoveRequest(request);
                throw ex;
            }
            finally
            {
                ReleaseCachedHandle(directory + file, false);
            }
        }

        /// <summary>
        /// Builds an Operation 18 range write and queues it. A write handle cached for directory +
        /// file is reused and referenced, which lets ProcessWriteRange skip OPEN; without one, the
        /// first pass opens a new handle and caches it.
        /// </summary>
        public SftpRequest CreateWriteRequest(string directory, string file, long offset, int length, byte[] buffer)
        {
            SftpRequest request = new SftpRequest();
            request.Operation = 18;
            request.RemotePath = directory;
            request.RemoteFile = file;
            // InitialOffset keeps the start while Offset advances with each WRITE sent; callbacks
            // see InitialOffset through GetActiveRequestOffset.
            request.InitialOffset = request.Offset = offset;
            request.Length = length;
            request.Buffer = buffer;
            request.Handle = GetCachedHandle(directory + file, false);
            if (request.Handle != null)
            {
                AcquireCachedHandle(directory + file, false);
            }
            request.State = 0;
            AddRequest(request);
            return request;
        }

        /// <summary>
        /// Reads up to length bytes at offset into buffer and returns how many arrived, fewer than
        /// length when the file ends first. Error handling, cache release and the wait rules match
        /// WriteRangeAndWait, but use the read-handle key.
        /// </summary>
        public int ReadRangeAndWait(string directory, string file, long offset, int length, byte[] buffer)
        {
            SftpRequest request = CreateReadRequest(directory, file, offset, length, buffer);
            try
            {
                while (request.State != DoneState)
                {
                    if (IsClosed())
                    {
                        throw new EngineException("Channel is closed.");
                    }
                    if (!GetSession().IsConnected())
                    {
                        throw new EngineException("Connection disconnected.");
                    }
                    Process();
                }
            }
            catch (EngineException ex)
            {
                RemoveRequest(request);
                throw ex;
            }
            finally
            {
                ReleaseCachedHandle(directory + file, true);
            }
            return request.BytesTransferred;
        }

        /// <summary>
        /// Operation 17 range read. It reuses the read handle cached for directory + file, keyed
        /// with "True", and takes a reference on it.
        /// </summary>
        public SftpRequest CreateReadRequest(string directory, string file, long offset, int length, byte[] buffer)
        {
            SftpRequest request = new SftpRequest();
            request.Operation = 17;
            request.RemotePath = directory;
            request.RemoteFile = file;
            request.InitialOffset = request.Offset = offset;
            request.Length = length;
            request.Buffer = buffer;
            request.Handle = GetCachedHandle(directory + file, true);
            if (request.Handle != null)
            {
                AcquireCachedHandle(directory + file, true);
            }
            request.State = 0;
            AddRequest(request);
            return request;
        }

        /// <summary>
        /// Resolves a new working directory. Null or empty means ".", and the name is joined onto a
        /// non-empty current directory. When connected with canonicalization on, the result gets a
        /// trailing slash and goes through a blocking REALPATH round trip, so "docs" under
        /// "/home/u/" becomes the server's canonical form of their join.
        /// </summary>
        public void ChangeRemoteDirectory(string path)
        {
            if (path == null || path.Length == 0)
            {
                path = ".";
            }
            if (!BufferHelper.IsNullOrEmpty(_remoteWorkingDirectory))
            {
                path = ProtocolHelpers.CombineUrl(_windowsPaths, _remoteWorkingDirectory, path);
            }
            if (GetSession() != null && GetSession().IsConnected() && _canonicalizePaths)
            {
                path = CanonicalizePath(EnsureTrailingSlash(path));
            }
            SetRemoteWorkingDirectory(path);
        }

        public long GetActiveRequestOffset()
        {
            return _activeRequestOffset;
        }

        public string GetCurrentWritePath()
        {
            return _currentWritePath;
        }

        /// <summary>
        /// Marks the oldest pending request with this Id as canceled. Only the Process methods that
        /// test Error at the start of a pass act on the mark; the request then reports and finishes
        /// there. An Id that matches nothing changes nothing.
        /// </summary>
        public void CancelRequestForPath(string id)
        {
            lock (_syncRoot)
            {
                for (int i = GetRequestCount() - 1; i >= 0; i--)
                {
                    SftpRequest request = GetRequest(i);
                    if (id.Equals(request.Id))
                    {
                        request.Error = new EngineException(1040, "Operation has been canceled.");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Queues an Operation 14 request, which opens the remote file and closes the handle
        /// straight away. With async the id is returned and later Process calls finish the request;
        /// otherwise WaitForRequest blocks and "" is returned.
        /// </summary>
        public string BeginOpenFile(bool async)
        {
            SftpRequest request = CreateRequest(14);
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Makes one pass over all pending requests, oldest first, under _syncRoot. Each Process
        /// method advances its request as far as it can without waiting, so one pass may send
        /// several packets.
        /// </summary>
        private bool ProcessRequests()
        {
            bool completed = true;
            lock (_syncRoot)
            {
                for (int i = GetRequestCount() - 1; i >= 0; i--)
                {
                    SftpRequest request = GetRequest(i);
                    // A pending CancelAll reaches every request in this pass.
                    if (LastError != null)
                    {
                        request.Error = LastError;
                    }
                    // Operation codes: 18 range write, 17 range read, 4 and 5 uploads, 3 download,
                    // 14 open file, 6 delete, 8 list, 9 make directories, 10 remove directory, 7
                    // rename, 12 set attributes, 20 exists, 13 get attributes, 21 read link, 22
                    // canonicalize, 16 space query, 23 open directory, 24 open handle, 25 close
                    // handle. Queued closes, Operation 19, are left to Process.
                    switch (request.Operation)
                    {
                        case 18:
                            if (!ProcessWriteRange(request))
                            {
                                completed = false;
                            }
                            break;
                        case 17:
                            if (!ProcessReadRange(request))
                            {
                                completed = false;
                            }
                            break;
                        case 4:
                        case 5:
                            ProcessUpload(request);
                            break;
                        case 3:
                            ProcessDownload(request);
                            break;
                        case 14:
                            ProcessOpenFile(request);
                            break;
                        case 6:
                            ProcessDeleteFile(request);
                            break;
                        case 8:
                            ProcessListDirectory(request);
                            break;
                        case 9:
                            ProcessCreateDirectories(request);
                            break;
                        case 10:
                            ProcessRemoveDirectory(request);
                            break;
                        case 7:
                            ProcessRenameFile(request);
                            break;
                        case 12:
                            ProcessSetAttributes(request);
                            break;
                        case 20:
                            ProcessCheckExists(request);
                            break;
                        case 13:
                            ProcessGetAttributes(request);
                            break;
                        case 21:
                            ProcessReadLink(request);
                            break;
                        case 22:
                            ProcessCanonicalize(request);
                            break;
                        case 16:
                            ProcessQueryFileSystem(request);
                            break;
                        case 23:
                            ProcessOpenDirectory(request);
                            break;
                        case 24:
                            ProcessOpenHandle(request);
                            break;
                        case 25:
                            ProcessCloseHandle(request);
                            break;
                    }
                }
                // Cleared after the pass, so a cancel applies only to the requests pending now.
                // Idle expired handles then get their CLOSE packets.
                LastError = null;
                CloseExpiredHandles();
            }
            return completed;
        }

        /// <summary>
        /// Operation 14: open the file, take the handle and close it. States: 0 sends OPEN, 2 waits
        /// for HANDLE, 7 sends CLOSE, 8 waits for its status, then FaultedState.
        /// </summary>
        private void ProcessOpenFile(SftpRequest request)
        {
            try
            {
                // An error set by CancelAll or CancelRequestForPath ends the request before
                // anything is sent.
                if (request.Error != null)
                {
                    throw request.Error;
                }
                // States run back to back until one must wait. A waiting state calls DoEvents,
                // clears running and leaves the request in that state for the next pass.
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                string path = request.RemoteFile;
                                // A name that begins with the separator is absolute; any other
                                // name is joined onto RemotePath.
                                if (!request.RemoteFile.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                                }
                                // CreateOpenRequest gets operation code 14 and offset 0, along
                                // with this request's copies of the transfer flags, overwrite
                                // setting and path style.
                                DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(request.RemotePath, path, request.Operation, (long)0, _protocolVersion, request.TransferFlags, request.Overwrite, request.WindowsPaths, "\\", GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                // Expects a HANDLE (102) reply to this id; a non-zero status or
                                // any other reply type throws. The reader is left just past the
                                // id, where the handle string starts.
                                CheckResponse(response, 102, 0, requestId, "Open remote file");
                                request.Handle = response.ReadBinaryString();
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // Closing right after the open means this request leaves no handle
                                // open on the server.
                                request.State = 7;
                                break;
                            }
                        case 7:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 8;
                                break;
                            }
                        case 8:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Close file handle");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    // FaultedState here only means finished; the tail below
                                    // reports and removes the request.
                                    request.State = FaultedState;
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
                // Any failure is wrapped as an EngineException, reported through NotifyAuthPrompt
                // with the request id and the local and remote names, and ends the request.
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                // The completion event goes out only for requests that have an Id. WaitForRequest
                // blanks the Id, so blocking calls report through the thrown error instead; on
                // success code and text are 0 and "".
                if (!(BufferHelper.IsNullOrEmpty(request.Id)))
                {
                    int code = request.Error == null ? 0 : request.Error.GetCode();
                    string text = request.Error == null ? "" : request.Error.GetErrorText();
                    _serverEvents.NotifyChannelOpen(request.Id, code, text, request.RemoteFile, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 6 delete of RemoteFile. It returns the id for async use, or else
        /// blocks until the server answers.
        /// </summary>
        public string BeginDeleteFile(bool async)
        {
            SftpRequest request = CreateRequest(6);
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// States: 0 sends REMOVE (13) with the absolute or RemotePath-joined name, and 2 waits for
        /// a status that must be 0. An Id-bearing request then reports through NotifyChannelClose.
        /// </summary>
        private void ProcessDeleteFile(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                string path = request.RemoteFile;
                                if (!request.RemoteFile.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(13);
                                packet.WriteString(path, GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    // Only status 0 passes; any other status throws with the
                                    // server's text.
                                    CheckResponse(response, 101, 0, requestId, "File delete");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    _serverEvents.NotifyChannelClose(request.Id, code, text, request.RemoteFile, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 7 rename of RemoteFile to newName; the new name is resolved against
        /// the same RemotePath unless it is absolute.
        /// </summary>
        public string BeginRenameFile(string newName, bool async)
        {
            SftpRequest request = CreateRequest(7);
            request.NewName = newName;
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        private void ProcessRenameFile(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                // The new name is joined only when relative. The old path is built
                                // with CombineUrl from RemotePath and RemoteFile without the
                                // absolute-name test.
                                string newPath = request.NewName;
                                if (!request.NewName.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    newPath = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.NewName);
                                }
                                string oldPath = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                                // RENAME (18) carries the old path, then the new one, both in the
                                // session charset; no flags word is written.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(18);
                                packet.WriteString(oldPath, GetSession().GetCharset());
                                packet.WriteString(newPath, GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "File rename");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    // The completion event also carries the new name.
                    _serverEvents.NotifyChannelReply(request.Id, code, text, request.RemoteFile, request.RemotePath, request.NewName);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Returns whether RemoteFile exists, using STAT. The async form returns false at once, and
        /// its answer stays on the request.
        /// </summary>
        public bool CheckFileExists(bool async)
        {
            SftpRequest request = CreateRequest(20);
            if (async)
            {
                return false;
            }
            WaitForRequest(request);
            return request.Exists;
        }

        /// <summary>
        /// Unlike the delete and rename machines, this one does not test request.Error on entry, so
        /// a cancel does not stop it before the STAT is sent.
        /// </summary>
        private void ProcessCheckExists(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                string path = request.RemoteFile;
                                if (!path.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, path);
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(17);
                                packet.WriteString(path, GetSession().GetCharset());
                                // From version 4, STAT takes an attribute-flags word; 0 asks for
                                // no attributes, since only presence matters.
                                if (_protocolVersion >= 4)
                                {
                                    packet.WriteInt32(0);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    // Status 2, no such file, is allowed, so a missing file is an
                                    // answer rather than an error.
                                    CheckResponse(response, 105, 2, requestId, "Get file properties");
                                    if (GetPacketType(response) == 101)
                                    {
                                        // Offset 5 holds the status code, after the type and id.
                                        // Status 0 gives true and status 2 gives false; an ATTRS
                                        // (105) reply gives true.
                                        request.Exists = response.GetInt32At(5) != 2;
                                    }
                                    else
                                    {
                                        request.Exists = GetPacketType(response) == 105;
                                    }
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Cached attributes answer at once without a request. Otherwise a STAT or LSTAT of
        /// RemoteFile is queued; async returns null and the attributes stay on the request.
        /// </summary>
        public SftpAttributes GetFileAttributes(bool async)
        {
            if (_cachedAttributes != null)
            {
                return _cachedAttributes;
            }
            SftpRequest request = CreateRequest(13);
            if (async)
            {
                return null;
            }
            WaitForRequest(request);
            return request.Attributes;
        }

        /// <summary>
        /// States: 0 sends STAT (17) or LSTAT (7), and 2 parses the ATTRS reply into
        /// request.Attributes. Error is not tested on entry.
        /// </summary>
        private void ProcessGetAttributes(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                string path = request.RemoteFile;
                                if (!path.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, path);
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(request.UseLstat ? (byte)7 : (byte)17);
                                packet.WriteString(path, GetSession().GetCharset());
                                if (_protocolVersion >= 4)
                                {
                                    // From version 4 the flags word 65535 asks for every
                                    // attribute.
                                    packet.WriteInt32(65535);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 105, 0, requestId, "Get file properties");
                                    // SftpAttributes parses from the reader's position, just past
                                    // the id.
                                    request.Attributes = new SftpAttributes(response, _protocolVersion);
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 12 request that carries attributes for RemoteFile; async returns its
        /// id.
        /// </summary>
        public string BeginSetAttributes(SftpAttributes attributes, bool async)
        {
            SftpRequest request = CreateRequest(12);
            request.Attributes = attributes;
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Sets attributes on the file named by the session's _remoteWorkingDirectory and
        /// _remoteFileName at pass time, not by the request's copies. From version 4 it opens a
        /// handle (states 3 and 4), sets attributes by handle (9 and 10) and closes it (7 and 8);
        /// older versions go straight to state 9 and set them by path.
        /// </summary>
        private void ProcessSetAttributes(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                if (request.State == 0)
                {
                    // Only a fresh request is redirected here; a request already past state 0
                    // keeps its state.
                    request.State = _protocolVersion >= 4 ? 3 : 9;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 3:
                            {
                                // Opens with operation code 14 at _startOffset, using the session
                                // fields rather than the request's copies.
                                DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(_remoteWorkingDirectory, _remoteFileName, 14, _startOffset, _protocolVersion, _transferFlags, _overwrite, _windowsPaths, "\\", GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 4;
                                break;
                            }
                        case 4:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 102, 0, requestId, "Open remote file");
                                request.Handle = response.ReadBinaryString();
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                request.State = 9;
                                break;
                            }
                        case 9:
                            {
                                DataEventArgs packet = null;
                                // With a handle this sends FSETSTAT (10) by handle; without one,
                                // SETSTAT (9) by path in the channel charset.
                                if (request.Handle != null)
                                {
                                    packet = ProtocolHelpers.CreateMessage(CodeTen);
                                    packet.WriteBinaryString(request.Handle);
                                }
                                else
                                {
                                    string path = ProtocolHelpers.CombineUrl(_windowsPaths, _remoteWorkingDirectory, _remoteFileName);
                                    packet = ProtocolHelpers.CreateMessage(9);
                                    packet.WriteString(path, GetChannelCharset());
                                }
                                // The attributes are encoded for the agreed version after the
                                // handle or path.
                                request.Attributes.WriteTo(packet, _protocolVersion);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = CodeTen;
                                break;
                            }
                        case 10:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 101, 0, requestId, "Set file properties");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // A handle opened in state 4 must be closed before the request
                                // finishes; a path-based update finishes here.
                                if (request.Handle != null)
                                {
                                    request.State = 7;
                                }
                                else
                                {
                                    request.State = FaultedState;
                                    running = false;
                                }
                                break;
                            }
                        case 7:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 8;
                                break;
                            }
                        case 8:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Close file handle");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    _serverEvents.NotifyChannelState(request.Id, code, text, request.RemoteFile, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 9 request that creates each missing directory along path; async
        /// returns its id.
        /// </summary>
        public string BeginCreateDirectories(string path, bool async)
        {
            SftpRequest request = CreateRequest(9);
            request.TargetPath = path;
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Walks the path one component at a time. State 1 builds the next prefix and STATs it, 2
        /// decides from the reply, 5 sends MKDIR, 6 checks the result, and the walk returns to 1
        /// until no components remain.
        /// </summary>
        private void ProcessCreateDirectories(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                // An absolute target starts from "/", a relative one from
                                // RemotePath.
                                string basePath = "";
                                if (request.TargetPath.StartsWith(SshAlgorithms.PathSeparator, StringComparison.OrdinalIgnoreCase))
                                {
                                    basePath = "/";
                                }
                                else
                                {
                                    basePath = request.RemotePath;
                                }
                                // Example: "a/b" under RemotePath R splits into "a" and "b". The
                                // walk STATs R joined with "a", creates it if absent, then does
                                // the same for that path joined with "b". From here TargetPath
                                // holds the base and grows by one component per round.
                                string[] parts = BufferHelper.Split(request.TargetPath, SshAlgorithms.PathSeparator);
                                request.TargetPath = basePath;
                                for (int i = 0; i < parts.Length; i++)
                                {
                                    request.PathParts.Add(parts[i]);
                                }
                                request.State = 1;
                                break;
                            }
                        case 1:
                            {
                                // No components left means every level either existed or was made.
                                if (request.PathParts.Count == 0)
                                {
                                    request.State = FaultedState;
                                    running = false;
                                    break;
                                }
                                request.TargetPath = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.TargetPath, (string)request.PathParts[0]);
                                request.PathParts.RemoveAt(0);
                                // A prefix that is still relative is anchored to RemotePath before
                                // use.
                                if (!request.TargetPath.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    request.TargetPath = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.TargetPath);
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(17);
                                packet.WriteString(request.TargetPath, GetSession().GetCharset());
                                // From version 4 an empty attribute-flags word follows the path.
                                if (_protocolVersion >= 4)
                                {
                                    packet.WriteInt32(0);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                // Status 2, no such file, is allowed, so an absent level leads to
                                // MKDIR instead of an error.
                                CheckResponse(response, 105, 2, requestId, "Get file properties");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // Status 0 or an ATTRS reply means this level exists and the walk
                                // moves on to the next component; status 2 sends it to state 5 to
                                // create the level.
                                if (GetPacketType(response) == 101)
                                {
                                    if (response.GetInt32At(5) != 2)
                                    {
                                        request.State = 1;
                                        break;
                                    }
                                    request.State = 5;
                                }
                                else
                                {
                                    if (GetPacketType(response) == 105)
                                    {
                                        request.State = 1;
                                        break;
                                    }
                                    request.State = 5;
                                }
                                break;
                            }
                        case 5:
                            {
                                // MKDIR (14) carries the path and an attribute-flags word of 0.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(14);
                                packet.WriteString(request.TargetPath, GetSession().GetCharset());
                                packet.WriteInt32(0);
                                if (_maxDraftVersion >= 4)
                                {
                                    // With _maxDraftVersion at 4 or more, a type byte of 2, the
                                    // directory type of the version 4 attribute layout, follows
                                    // the flags.
                                    packet.AppendByte(2);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 6;
                                break;
                            }
                        case 6:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 101, 0, requestId, "Make directory");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // Back to state 1 for the next component.
                                request.State = 1;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    // Reports through NotifyChannelEof, which carries RemotePath but no file name.
                    _serverEvents.NotifyChannelEof(request.Id, code, text, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 10 removal of the directory path; async returns its id.
        /// </summary>
        public string BeginRemoveDirectory(string path, bool async)
        {
            SftpRequest request = CreateRequest(CodeTen);
            request.TargetPath = path;
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        private void ProcessRemoveDirectory(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                string path = "";
                                // A target that starts with SshAlgorithms.PathSeparator is used as
                                // is; any other target is joined to RemotePath. This test uses
                                // that constant rather than the per-style separator the other
                                // machines use.
                                if (request.TargetPath.StartsWith(SshAlgorithms.PathSeparator, StringComparison.OrdinalIgnoreCase))
                                {
                                    path = request.TargetPath;
                                }
                                else
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.TargetPath);
                                }
                                // RMDIR (15); only status 0 passes.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(15);
                                packet.WriteString(path, GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Remove directory");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    _serverEvents.NotifyChannelRequest(request.Id, code, text, request.TargetPath, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 8 listing of RemotePath, filtered by RemoteFile, with entries
        /// delivered through NotifyProxy. Async returns the id.
        /// </summary>
        public string ListDirectory(bool async)
        {
            SftpRequest request = CreateRequest(8);
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// States: 3 sends OPENDIR, 4 takes the handle and announces the start, 1 sends READDIR, 2
        /// reports a batch and loops back to 1 until end of file, and 7 and 8 close the handle.
        /// State 0 only redirects to 3.
        /// </summary>
        private void ProcessListDirectory(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            request.State = 3;
                            break;
                        case 3:
                            {
                                // FaultedState's value, 11, is the OPENDIR message type.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(FaultedState);
                                packet.WriteString(request.RemotePath, GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 4;
                                break;
                            }
                        case 4:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 102, 0, requestId, "Open remote directory");
                                request.Handle = response.ReadBinaryString();
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                string[] reply = new string[1] { "" };
                                // Start-of-listing notification with direction 1, sent once the
                                // directory is open.
                                _serverEvents.NotifyAuthList(request.Id, 1, "", request.RemoteFile, request.RemotePath, reply);
                                request.State = 1;
                                break;
                            }
                        case 1:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(12);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                // Status 1, end of file, is allowed and ends the listing.
                                CheckResponse(response, 104, 1, requestId, "Read remote directory");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                if (GetPacketType(response) == 104)
                                {
                                    // A NAME reply holds a count and then, for each entry, the
                                    // file name, a long name only up to version 3, and the
                                    // attributes.
                                    int count = response.ReadInt32();
                                    for (int i = 0; i < count; i++)
                                    {
                                        string fileName = response.ReadString(GetSession().GetCharset());
                                        string longName = fileName;
                                        // From version 4 no long name is sent, so the file name
                                        // stands in for it.
                                        if (_protocolVersion <= 3)
                                        {
                                            longName = response.ReadString(GetSession().GetCharset());
                                        }
                                        SftpAttributes attributes = new SftpAttributes(response, _protocolVersion);
                                        // Exposed through GetCurrentEntry for the span of the
                                        // NotifyProxy call, then cleared below.
                                        _currentEntry = attributes;
                                        DirectoryEntry entry = new DirectoryEntry(longName, fileName, attributes.IsDirectory, attributes.IsSymlink, attributes.Size, ProtocolHelpers.FormatTime(attributes.CreateTime, request.TimeZone, "MM/dd/yyyy HH:mm:ss"));
                                        // A null or empty RemoteFile matches every entry.
                                        bool matches = request.RemoteFile == null || request.RemoteFile.Length == 0;
                                        if (!matches)
                                        {
                                            if (!BufferHelper.IsNullOrEmpty(request.FilterSeparator))
                                            {
                                                // With a separator, "*.txt;*.log" split on ";"
                                                // yields two masks, and the first mask that matches
                                                // stops the search.
                                                string[] masks = BufferHelper.Split(request.RemoteFile, request.FilterSeparator, true);
                                                for (int j = 0; j < masks.Length && !matches; j++)
                                                {
                                                    matches = FileMaskMatcher.Matches(fileName, masks[j], request.MatchPatterns);
                                                }
                                            }
                                            else
                                            {
                                                matches = FileMaskMatcher.Matches(fileName, request.RemoteFile, request.MatchPatterns);
                                            }
                                        }
                                        if (matches)
                                        {
                                            _serverEvents.NotifyProxy(request.Id, entry);
                                        }
                                        _currentEntry = null;
                                    }
                                }
                                else if (GetPacketType(response) == 101)
                                {
                                    // A STATUS reply here is end of file or OK, and either one
                                    // ends the listing.
                                    request.State = 7;
                                    break;
                                }
                                // After a batch, another READDIR goes out in the same pass.
                                request.State = 1;
                                break;
                            }
                        case 7:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 8;
                                break;
                            }
                        case 8:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Close file handle");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string text = request.Error == null ? "" : request.Error.GetErrorText();
                // The end-of-listing notification is sent even for requests without an Id;
                // NotifyChannelData follows only when there is one.
                _serverEvents.NotifyAuthResult(request.Id, 1, "", request.RemoteFile, request.RemotePath);
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    _serverEvents.NotifyChannelData(request.Id, code, text, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Reads a symbolic link's target. The blocking form returns it; async returns "" and the
        /// target stays on the request.
        /// </summary>
        public string BeginReadLink(string path, bool async)
        {
            SftpRequest request = CreateRequest(21);
            request.RemotePath = path;
            if (async)
            {
                return "";
            }
            WaitForRequest(request);
            return request.TargetPath;
        }

        /// <summary>
        /// States: 0 sends READLINK (19) with RemotePath, and 2 takes the target from the NAME
        /// reply.
        /// </summary>
        private void ProcessReadLink(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                // READLINK is refused below version 3 with error 1103.
                                if (_protocolVersion < 3)
                                {
                                    throw new EngineException(1103, "Not supported for SFTP version " + _protocolVersion.ToString());
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(19);
                                packet.WriteString(request.RemotePath, GetChannelCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    // Status 5 is allowed so that the next step can turn it into a
                                    // clearer error.
                                    CheckResponse(response, 104, 5, requestId, "Read link.");
                                    // Offset 5 holds the status code of a STATUS reply; the value
                                    // 5 raises error 1106, naming the link.
                                    if (response.GetInt32At(5) == 5)
                                    {
                                        string message = "Cannot resolve symbol link \"" + request.RemotePath + "\": link target does not exist.";
                                        throw new EngineException(1106, message);
                                    }
                                    // Skips the NAME count; the first name is the link target.
                                    response.ReadInt32();
                                    request.TargetPath = response.ReadString(GetChannelCharset());
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Opens RemotePath as a directory synchronously and keeps the handle in _directoryHandle
        /// for CloseOpenDirectory.
        /// </summary>
        public void BeginOpenDirectory(string path)
        {
            SftpRequest request = CreateRequest(23);
            request.RemotePath = path;
            WaitForRequest(request);
        }

        /// <summary>
        /// States: 0 sends OPENDIR (the value 11, through FaultedState), and 2 stores the returned
        /// handle.
        /// </summary>
        private void ProcessOpenDirectory(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(FaultedState);
                                packet.WriteString(request.RemotePath, GetChannelCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 102, 0, requestId, "Open remote directory");
                                    _directoryHandle = response.ReadBinaryString();
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Opens a remote file synchronously and returns its handle without caching it. forWrite
        /// picks operation code 4, otherwise 3, for CreateOpenRequest.
        /// </summary>
        public byte[] OpenFileHandle(string directory, string file, bool forWrite)
        {
            SftpRequest request = CreateRequest(24);
            request.RemotePath = directory;
            request.RemoteFile = file;
            request.ForWrite = forWrite;
            WaitForRequest(request);
            return request.FileHandle;
        }

        private void ProcessOpenHandle(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.ForWrite ? 4 : 3, (long)0, _protocolVersion, request.TransferFlags, request.Overwrite, request.WindowsPaths, "\\", GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 102, 0, requestId, "Open remote file");
                                    request.FileHandle = response.ReadBinaryString();
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Closes the handle from BeginOpenDirectory, blocking for the reply, then forgets it.
        /// </summary>
        public void CloseOpenDirectory()
        {
            SftpRequest request = CreateRequest(25);
            request.FileHandle = _directoryHandle;
            WaitForRequest(request);
            _directoryHandle = null;
        }

        /// <summary>
        /// Closes any handle synchronously with an Operation 25 request; CloseCachedHandle uses it
        /// for cached handles.
        /// </summary>
        public void BeginCloseHandle(byte[] handle)
        {
            SftpRequest request = CreateRequest(25);
            request.FileHandle = handle;
            WaitForRequest(request);
        }

        /// <summary>
        /// States: 0 sends CLOSE (4), and 2 requires status 0.
        /// </summary>
        private void ProcessCloseHandle(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.FileHandle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Close Handle");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queries space for the working directory as it stands at call time and fills the space
        /// getters; async returns the id.
        /// </summary>
        public string BeginQueryFileSystem(bool async)
        {
            SftpRequest request = CreateRequest(16);
            request.RemotePath = _remoteWorkingDirectory;
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        private void ProcessQueryFileSystem(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                // EXTENDED (200) carrying the extension name and the path.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(200);
                                packet.WriteString("statvfs@openssh.com");
                                packet.WriteString(request.RemotePath, GetChannelCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                bool parsed = false;
                                try
                                {
                                    // Expects an EXTENDED_REPLY (201).
                                    CheckResponse(response, 201, 0, requestId, "Statvfs");
                                    long blockSize = 0L;
                                    long blocks = 0L;
                                    long freeBlocks = 0L;
                                    long availableBlocks = 0L;
                                    // Of the eleven 64-bit fields read, only the first (block
                                    // size), third (blocks), fourth (free blocks) and fifth
                                    // (available blocks) are used; the rest are read past.
                                    blockSize = response.ReadInt64();
                                    response.ReadInt64();
                                    blocks = response.ReadInt64();
                                    freeBlocks = response.ReadInt64();
                                    availableBlocks = response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    // Each size is a block count times the block size: a block
                                    // size of 4096 and 1000 blocks give a total of 4,096,000
                                    // bytes.
                                    _availableSpace = availableBlocks * blockSize;
                                    _freeSpace = freeBlocks * blockSize;
                                    _totalSpace = blocks * blockSize;
                                    request.State = FaultedState;
                                    parsed = true;
                                }
                                catch (EngineException statvfsError)
                                {
                                    // On failure, free and total space are zeroed, the error goes
                                    // out through OnError, and it is kept on the request so that
                                    // state 3 tries the other extension.
                                    _freeSpace = _totalSpace = 0L;
                                    _serverEvents.OnError(statvfsError.GetHashCode(), statvfsError.GetErrorText());
                                    request.Error = statvfsError;
                                }
                                if (parsed)
                                {
                                    // On success the request is already in FaultedState, and the
                                    // loop's FaultedState case ends the pass.
                                    break;
                                }
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                if (request.Error != null)
                                {
                                    // The statvfs error is set, so the fallback query runs next.
                                    request.State = 3;
                                }
                                else
                                {
                                    request.State = FaultedState;
                                }
                                break;
                            }
                        case 3:
                            {
                                // space-available fallback for the same path.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(200);
                                packet.WriteString("space-available");
                                packet.WriteString(request.RemotePath, GetChannelCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 4;
                                break;
                            }
                        case 4:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                try
                                {
                                    CheckResponse(response, 201, 0, requestId, "Query available space");
                                    long bytesOnDevice = 0L;
                                    long unusedBytesOnDevice = 0L;
                                    long bytesAvailableToUser = 0L;
                                    long unusedBytesAvailableToUser = 0L;
                                    // The fields are bytes on device, unused bytes on device,
                                    // bytes available to the user, unused bytes available to the
                                    // user, and a 32-bit allocation-unit size that is read past.
                                    bytesOnDevice = response.ReadInt64();
                                    unusedBytesOnDevice = response.ReadInt64();
                                    bytesAvailableToUser = response.ReadInt64();
                                    unusedBytesAvailableToUser = response.ReadInt64();
                                    response.ReadInt32();
                                    // Zero fields fall back. With unused-on-device 0 and
                                    // unused-for-user 500, free space is 500 and available space
                                    // 500. Total prefers bytes on device over bytes for the user.
                                    _freeSpace = unusedBytesOnDevice > 0L ? unusedBytesOnDevice : unusedBytesAvailableToUser;
                                    _availableSpace = unusedBytesAvailableToUser > 0L ? unusedBytesAvailableToUser : _freeSpace;
                                    _totalSpace = bytesOnDevice > 0L ? bytesOnDevice : bytesAvailableToUser;
                                    // Success here clears the statvfs error.
                                    request.Error = null;
                                }
                                catch (EngineException spaceError)
                                {
                                    _freeSpace = _totalSpace = 0L;
                                    request.Error = spaceError;
                                }
                                request.RemoveRequestId();
                                request.RemoveResponse();

                                request.State = FaultedState;
                                break;
                            }
                        // Throws any remaining error so the outer catch reports it; with no error
                        // the request finishes.
                        case FaultedState:
                            if (request.Error != null)
                            {
                                throw request.Error;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues an Operation 3 download of RemoteFile to LocalFile or to DownloadStream; async
        /// returns the id.
        /// </summary>
        public string BeginDownloadFile(bool async)
        {
            SftpRequest request = CreateRequest(3);
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Queues an upload: Operation 4 when overwrite is true, otherwise 5, which writes after
        /// the remote file's current size.
        /// </summary>
        public string BeginUploadFile(bool overwrite, bool async)
        {
            SftpRequest request = CreateRequest(overwrite ? 4 : 5);
            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Download states: 0 prepares the local target, 1 and 2 STAT for the size, 3 and 4 OPEN, 5
        /// sends reads up to PipelineDepth, 6 consumes data and loops back to 5, and 7 and 8 CLOSE.
        /// </summary>
        private void ProcessDownload(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                try
                                {
                                    // Reading resumes at StartOffset.
                                    request.Offset = request.StartOffset;
                                    if (request.DownloadStream != null)
                                    {
                                        // A caller's stream is used as is, and CloseStreamOnEnd
                                        // comes from _serverEvents.IsConnected().
                                        request.CloseStreamOnEnd = _serverEvents.IsConnected();
                                    }
                                    else if (request.LocalFile.Length > 0)
                                    {
                                        LocalFileInfo info = new LocalFileInfo(request.LocalFile);
                                        // An existing file is refused when Overwrite is false and
                                        // the download does not resume. A resumed download
                                        // (StartOffset > 0) requires the file to exist.
                                        if (!request.Overwrite && info.Exists() && request.StartOffset == 0L)
                                        {
                                            string text = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                                            throw new EngineException(1108, text);
                                        }
                                        if (request.StartOffset > 0L && !info.Exists())
                                        {
                                            string text2 = "Cannot download file: LocalFile does not exist and StartByte > 0";
                                            throw new EngineException(1107, text2);
                                        }
                                        try
                                        {
                                            // The second argument is true when not overwriting or
                                            // when resuming.
                                            request.DownloadStream = new WriteFileStream(request.LocalFile, !request.Overwrite || request.StartOffset > 0L);
                                        }
                                        catch (IOException ioError)
                                        {
                                            string text3 = "Cannot create file: " + EngineException.Describe(ioError);
                                            throw new EngineException(306, text3);
                                        }
                                    }
                                }
                                catch (EngineException initError)
                                {
                                    // A setup error closes whatever was opened before it is
                                    // rethrown; a failure while closing is ignored so the first
                                    // error is kept.
                                    try
                                    {
                                        request.CloseStreams();
                                    }
                                    catch (EngineException)
                                    {
                                    }
                                    throw initError;
                                }
                                string[] reply = new string[1] { "" };
                                // Start notification with direction 1, for a download.
                                _serverEvents.NotifyAuthList(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath, reply);
                                // This request has consumed the session offset, so it is reset and
                                // the next transfer starts at 0.
                                _startOffset = 0L;
                                request.State = 1;
                                break;
                            }
                        case 1:
                            {
                                string path = request.RemoteFile;
                                if (!path.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, path);
                                }
                                // Sends LSTAT when UseLstat is set, else STAT; from version 4
                                // every attribute is requested.
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(request.UseLstat ? (byte)7 : (byte)17);
                                packet.WriteString(path, GetSession().GetCharset());
                                if (_protocolVersion >= 4)
                                {
                                    packet.WriteInt32(65535);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 105, 0, requestId, "Get file properties");
                                request.Attributes = new SftpAttributes(response, _protocolVersion);
                                if (request.Attributes != null)
                                {
                                    // The reported size bounds the read loop and drives the
                                    // progress percentage.
                                    request.TotalSize = request.Attributes.Size;
                                }
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                request.State = 3;
                                break;
                            }
                        case 3:
                            {
                                // OPEN with operation code 3 at StartOffset.
                                DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, 3, request.StartOffset, _protocolVersion, request.TransferFlags, request.Overwrite, request.WindowsPaths, "\\", GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 4;
                                break;
                            }
                        case 4:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 102, 0, requestId, "Open remote file");
                                request.Handle = response.ReadBinaryString();
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                request.State = 5;
                                break;
                            }
                        case 5:
                            {
                                // Keeps up to PipelineDepth reads outstanding. For size 100000,
                                // payload 32768, depth 8 and offset 0 it sends reads of 32768,
                                // 32768, 32768 and 1696 bytes, leaving Offset at 100000.
                                while (request.GetPendingCount() < request.PipelineDepth && request.Offset < request.TotalSize || request.TotalSize == 0L)
                                {
                                    // Each read asks for the payload size or what is left,
                                    // whichever is smaller.
                                    int count = (int)(request.MaxPayload < request.TotalSize - request.Offset ? request.MaxPayload : request.TotalSize - request.Offset);
                                    DataEventArgs packet = ProtocolHelpers.CreateReadRequest(request.Handle, request.Offset, count);
                                    int requestId = SendPacket(packet);
                                    request.Offset += (long)count;
                                    request.AddRequestId(requestId);
                                    // When the reported size is 0, only one read is sent per
                                    // round, and its count is TotalSize minus Offset, which is 0
                                    // at offset 0.
                                    if (request.TotalSize == 0L)
                                    {
                                        break;
                                    }
                                }
                                request.State = 6;
                                break;
                            }
                        case 6:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                // DATA (103) is expected; status 1, end of file, is allowed.
                                CheckResponse(response, 103, 1, requestId, "Read remote file");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                bool[] cancel = null;
                                if (response.GetByteAt(0) == 103)
                                {
                                    bool limitReached = false;
                                    int length = response.ReadInt32();
                                    byte[] data = response.ReadBytes(length);
                                    // Caps the bytes kept: with a limit of 1000, 900 already kept
                                    // and 300 received, only 100 are kept and limitReached becomes
                                    // true.
                                    if (request.TransferLimit > 0L && (long)(data.Length + request.BytesTransferred) > request.TransferLimit)
                                    {
                                        data = BufferHelper.SubArray(data, 0, (int)(request.TransferLimit - request.BytesTransferred));
                                        limitReached = true;
                                    }
                                    request.BytesTransferred += data.Length;
                                    StreamAdapter stream = request.DownloadStream;
                                    if (stream != null)
                                    {
                                        try
                                        {
                                            // Text mode (TransferFlags 1) with differing encoding
                                            // and newline bytes converts newlines while writing;
                                            // NewlineState carries the conversion's state from one
                                            // chunk to the next.
                                            if (request.TransferFlags == 1 && ProtocolHelpers.HasDifferentBytes(request.TextEncoding, request.Newline))
                                            {
                                                int[] newlineState = new int[1] { request.NewlineState };
                                                ProtocolHelpers.NormalizeNewlines(stream, data, request.Newline, request.TextEncoding, newlineState);
                                                request.NewlineState = newlineState[0];
                                            }
                                            else
                                            {
                                                stream.Write(data);
                                            }
                                        }
                                        catch (IOException writeError)
                                        {
                                            string text4 = "Cannot write LocalFile: " + EngineException.Describe(writeError);
                                            throw new EngineException(304, text4);
                                        }
                                    }
                                    // Percent is BytesTransferred over TotalSize, so 50000 of
                                    // 200000 gives 25; when the size is 0 it is -1.
                                    int percent = request.TotalSize != 0L ? (int)((double)request.BytesTransferred / (double)request.TotalSize * 100.0) : -1;
                                    // cancel starts as limitReached, so reaching the limit stops
                                    // the transfer even when the callback leaves it false; the
                                    // callback may set it to stop earlier.
                                    cancel = new bool[1] { limitReached };
                                    _serverEvents.NotifyAuthData(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesTransferred, percent, data, cancel);
                                }
                                else if (GetPacketType(response) == 101 && response.GetInt32At(5) == 1)
                                {
                                    // An end-of-file status closes the file at once.
                                    request.State = 7;
                                    break;
                                }
                                // Further reads are still in flight, so the decision waits for
                                // their replies.
                                if (request.GetPendingCount() != 0)
                                {
                                    running = false;
                                    break;
                                }
                                // With every reply in, the transfer stops on cancel or when every
                                // byte has been requested; otherwise the pipeline is refilled.
                                if (cancel[0] || request.Offset == request.TotalSize)
                                {
                                    request.State = 7;
                                }
                                else
                                {
                                    request.State = 5;
                                }
                                break;
                            }
                        case 7:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 8;
                                break;
                            }
                        case 8:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Close file handle");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                // Streams are closed before any other cleanup, so the local file is complete when
                // the events run.
                request.CloseStreams();
                // Error 1103, a failing server status raised by CheckResponse, deletes the file at
                // LocalFile.
                if (request.Error != null && request.Error.GetCode() == 1103)
                {
                    LocalFileInfo info = new LocalFileInfo(request.LocalFile);
                    info.Delete();
                }
                _serverEvents.NotifyAuthResult(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath);
                // Copies the remote times onto the local file; Attributes.CreateTime goes to the
                // parameter named modifiedTime, and ModifyTime to creationTime.
                if (request.PreserveTimes && request.Attributes != null)
                {
                    SetLocalFileTimes(request.LocalFile, request.Attributes.CreateTime, request.Attributes.AccessTime, request.Attributes.ModifyTime);
                }
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    int code = request.Error == null ? 0 : request.Error.GetCode();
                    string text = request.Error == null ? "" : request.Error.GetErrorText();
                    // NotifyHostKey carries the download's final code and text for requests that
                    // have an Id.
                    _serverEvents.NotifyHostKey(request.Id, code, text, request.LocalFile, request.RemoteFile, request.RemotePath);
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Upload states: 0 opens the local source, 1 and 2 STAT the remote file (appends only), 3
        /// and 4 OPEN, 5 sends writes up to PipelineDepth, 6 consumes write statuses and loops back
        /// to 5, 7 and 8 CLOSE, and 9 and 10 set the remote times.
        /// </summary>
        private void ProcessUpload(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                long[] length = new long[1];
                                StreamAdapter stream = null;
                                try
                                {
                                    // Without a caller stream the local file is opened, and its
                                    // length comes back through the one-element array.
                                    if (request.UploadStream == null)
                                    {
                                        stream = TransferTask.OpenForUpload(request.LocalFile, length, request.StartOffset);
                                    }
                                }
                                catch (EngineException openError)
                                {
                                    if (stream != null)
                                    {
                                        try
                                        {
                                            stream.Close();
                                        }
                                        catch (IOException)
                                        {
                                        }
                                    }
                                    throw openError;
                                }
                                request.Offset = request.StartOffset;
                                // Overwrite uploads go straight to OPEN; appends first STAT the
                                // remote file to learn where to write.
                                if (request.Operation == 4)
                                {
                                    request.State = 3;
                                }
                                else if (request.Operation == 5)
                                {
                                    request.State = 1;
                                }
                                try
                                {
                                    if (request.UploadStream != null)
                                    {
                                        try
                                        {
                                            // Skips StartOffset bytes of a caller's stream; a
                                            // failure is reported through OnError 305 and the
                                            // upload carries on.
                                            if (request.StartOffset > 0L)
                                            {
                                                request.UploadStream.Skip(request.StartOffset);
                                            }
                                        }
                                        catch (IOException)
                                        {
                                            _serverEvents.OnError(305, "Failed to skip '" + request.StartOffset.ToString() + "' bytes for upload stream.");
                                        }
                                        request.CloseStreamOnEnd = _serverEvents.IsConnected();
                                        try
                                        {
                                            // The size is the stream length, plus StartOffset for
                                            // Operation 4, because BytesWritten starts at
                                            // StartOffset there. If the length cannot be read,
                                            // TotalSize keeps its earlier value.
                                            request.TotalSize = request.UploadStream.GetLength() + ((request.Operation == 4) ? request.StartOffset : (long)0);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else
                                    {
                                        request.UploadStream = stream;
                                        request.CloseStreamOnEnd = true;
                                        // For a local length of 1000 and StartOffset 200,
                                        // Operation 4 gives a size of 1000 with BytesWritten
                                        // starting at 200, and Operation 5 gives 800.
                                        request.TotalSize = length[0] - ((request.Operation == 4) ? (long)0 : request.StartOffset);
                                    }
                                    if (request.Operation == 4)
                                    {
                                        request.BytesWritten = request.StartOffset;
                                    }
                                }
                                catch (EngineException setupError)
                                {
                                    try
                                    {
                                        request.CloseStreams();
                                    }
                                    catch (EngineException)
                                    {
                                    }
                                    throw setupError;
                                }
                                string[] reply = new string[1] { "" };
                                // Start notification with direction 0, for an upload. The pass
                                // then ends, so the first network step runs on the next pass.
                                _serverEvents.NotifyAuthList(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, reply);
                                running = false;
                                break;
                            }
                        case 1:
                            {
                                string path = request.RemoteFile;
                                if (!path.StartsWith(ProtocolHelpers.ConvertSeparator(request.WindowsPaths, "\\"), StringComparison.OrdinalIgnoreCase))
                                {
                                    path = ProtocolHelpers.CombineUrl(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                                }
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(17);
                                packet.WriteString(path, GetSession().GetCharset());
                                if (_protocolVersion >= 4)
                                {
                                    packet.WriteInt32(65535);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                // A failed STAT is ignored: Attributes stays unset, and the append
                                // then starts at Offset, which is StartOffset.
                                try
                                {
                                    CheckResponse(response, 105, 0, requestId, "Get file properties");
                                    request.Attributes = new SftpAttributes(response, _protocolVersion);
                                }
                                catch (EngineException)
                                {
                                }
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                request.State = 3;
                                break;
                            }
                        case 3:
                            {
                                // OPEN with the upload's operation code and StartOffset.
                                DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.Operation, request.StartOffset, _protocolVersion, request.TransferFlags, request.Overwrite, request.WindowsPaths, "\\", GetSession().GetCharset());
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 4;
                                break;
                            }
                        case 4:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 102, 0, requestId, "Open remote file");
                                request.Handle = response.ReadBinaryString();
                                // An append starts writing at the remote size taken from the STAT.
                                if (request.Operation == 5 && request.Attributes != null)
                                {
                                    request.Offset = request.Attributes.Size;
                                }
                                // The session offset has been consumed, so it is reset.
                                _startOffset = 0L;
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                request.State = 5;
                                break;
                            }
                        case 5:
                            {
                                // While the pipeline has room, this reads one chunk, sends it and
                                // loops back to this state for the next chunk.
                                if (request.GetPendingCount() < request.PipelineDepth)
                                {
                                    // The throttle timer starts on first use, with the request's
                                    // Priority.
                                    if (request.Throttle && request.Throttler == null)
                                    {
                                        request.Throttler = new DateFormatter().Start(request.Priority);
                                    }
                                    // Each chunk gets a fresh buffer; state 6 hands request.Buffer
                                    // to NotifyAuthData.
                                    request.Buffer = new byte[request.MaxPayload];
                                    try
                                    {
                                        int read = request.UploadStream.Read(request.Buffer, 0, request.Buffer.Length);
                                        // At end of input a throttle delay that is still running
                                        // keeps the request in state 5. Otherwise the file is
                                        // closed if nothing is pending, or the pending replies are
                                        // awaited.
                                        if (read <= 0)
                                        {
                                            if (request.Throttle && request.Throttler.GetRemainingDelay(DateFormatter.Now()) > 0)
                                            {
                                                break;
                                            }
                                            if (request.GetPendingCount() == 0)
                                            {
                                                request.State = 7;
                                                break;
                                            }
                                            request.State = 6;
                                            break;
                                        }
                                        int[] newlineState = new int[1] { request.NewlineState };
                                        // CreateWriteRequest applies the text-mode newline
                                        // conversion and updates NewlineState for the next chunk.
                                        DataEventArgs packet = ProtocolHelpers.CreateWriteRequest(request.Handle, request.Offset, request.Buffer, 0, read, request.TransferFlags, request.TextEncoding, request.Newline, newlineState);
                                        request.NewlineState = newlineState[0];
                                        int requestId = SendPacket(packet);
                                        request.AddRequestId(requestId);
                                        request.Offset += read;
                                        request.BytesWritten += read;
                                    }
                                    catch (IOException readError)
                                    {
                                        string text3 = "Cannot read LocalFile: " + EngineException.Describe(readError);
                                        throw new EngineException(305, text3);
                                    }
                                    break;
                                }
                                // The pipeline is full, so the request waits for replies.
                                request.State = 6;
                                break;
                            }
                        case 6:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 101, 0, requestId, "Write remote file");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // Percent is BytesWritten over TotalSize, so 300 of 1200 gives 25;
                                // it is -1 when throttled or when the size is 0.
                                int percent = request.TotalSize != 0L && !request.Throttle ? (int)((double)request.BytesWritten / (double)request.TotalSize * 100.0) : -1;
                                bool[] cancel = new bool[1];
                                _serverEvents.NotifyAuthData(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesWritten, percent, request.Buffer, cancel);
                                // Each acknowledged write restarts the throttle timer.
                                if (request.Throttle)
                                {
                                    request.Throttler = new DateFormatter().Start(request.Priority);
                                }
                                if (request.GetPendingCount() != 0)
                                {
                                    running = false;
                                    break;
                                }
                                // With every reply in, the file is closed on cancel, or when
                                // BytesWritten equals TotalSize and no throttle is set; otherwise
                                // the request goes back for more data. Under throttling only end
                                // of input in state 5 leads to the close.
                                if (cancel[0] || request.BytesWritten == request.TotalSize && !request.Throttle)
                                {
                                    request.State = 7;
                                }
                                else
                                {
                                    request.State = 5;
                                }
                                break;
                            }
                        case 7:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(4);
                                packet.WriteBinaryString(request.Handle);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 8;
                                break;
                            }
                        case 8:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                    running = false;
                                    break;
                                }
                                int requestId = request.GetFirstRequestId();
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 101, 0, requestId, "Close file handle");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                // The handle is cleared here, so the time update in state 9 goes
                                // by path.
                                request.Handle = null;
                                if (GetPacketType(response) != 101)
                                {
                                    running = false;
                                    break;
                                }
                                if (request.PreserveTimes)
                                {
                                    request.State = 9;
                                }
                                else
                                {
                                    request.State = FaultedState;
                                    running = false;
                                }
                                break;
                            }
                        case 9:
                            {
                                // CreateSetTimesRequest builds a SETSTAT by path here, since
                                // Handle is null.
                                DataEventArgs packet = CreateSetTimesRequest(request);
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = CodeTen;
                                break;
                            }
                        case 10:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    CheckResponse(response, 101, 0, requestId, "Set file properties");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.CloseStreams();
                _serverEvents.NotifyAuthResult(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath);
                if (!BufferHelper.IsNullOrEmpty(request.Id))
                {
                    int code = request.Error == null ? 0 : request.Error.GetCode();
                    string text = request.Error == null ? "" : request.Error.GetErrorText();
                    // Completion events differ by operation: NotifyKeyAccept for Operation 5 and
                    // NotifyKeyOffer for Operation 4.
                    if (request.Operation == 5)
                    {
                        _serverEvents.NotifyKeyAccept(request.Id, code, text, request.LocalFile, request.RemoteFile, request.RemotePath);
                    }
                    if (request.Operation == 4)
                    {
                        _serverEvents.NotifyKeyOffer(request.Id, code, text, request.LocalFile, request.RemoteFile, request.RemotePath);
                    }
                }
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Returns byte 0 of a received packet, its SFTP type.
        /// </summary>
        protected internal byte GetPacketType(DataEventArgs packet)
        {
            return packet.GetByteAt(0);
        }

        /// <summary>
        /// Server-side STATUS (101) reply. The id goes at offset 5, after the 4-byte length and the
        /// type, followed by the status, its message from ProtocolHelpers.GetStatusMessage in
        /// UTF-8, and _statusLanguage.
        /// </summary>
        private void SendStatus(int requestId, int status)
        {
            string text = ProtocolHelpers.GetStatusMessage(status);
            DataEventArgs packet = ProtocolHelpers.CreateMessage(101);
            packet.SetInt32At(5, requestId);
            packet.WriteInt32(status);
            packet.WriteString(text, "UTF-8");
            packet.WriteString(_statusLanguage);
            SendPacket(packet);
        }

        /// <summary>
        /// Answers INIT with the smaller of the client's version and _maxDraftVersion, so a client
        /// at 6 and a maximum of 3 give 3. Above version 3 the reply also carries a "newline"
        /// extension holding _newline.
        /// </summary>
        private void HandleInit(DataEventArgs packet)
        {
            int version = packet.ReadInt32();
            // A version of 0 or less counts as 1.
            if (version <= 0)
            {
                version = 1;
            }
            _serverVersion = Math.Min(version, _maxDraftVersion);
            GetSession().LogInfo("Negotiated SFTP protocol draft version: " + _serverVersion.ToString());
            packet = ProtocolHelpers.CreateMessage(2);
            packet.WriteInt32(_serverVersion);
            if (_serverVersion > 3)
            {
                packet.WriteString("newline");
                packet.WriteString(BufferHelper.GetString(_newline));
            }
            SendPacket(packet);
        }

        private void HandleRealPath(DataEventArgs packet)
        {
        }

        /// <summary>
        /// OPENDIR: NotifyLinkTarget fills a handle string and a status. Status 0 sends a HANDLE
        /// reply; any other status sends STATUS. Without _sftpEvents the status stays 0 and an
        /// empty handle is returned.
        /// </summary>
        private void HandleOpenDirectory(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            string[] handle = new string[1] { "" };
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyLinkTarget(path, handle, status);
            }
            if (status[0] == 0)
            {
                DataEventArgs reply = ProtocolHelpers.CreateMessage(102);
                reply.SetInt32At(5, requestId);
                reply.WriteString(handle[0]);
                SendPacket(reply);
                return;
            }
            SendStatus(requestId, status[0]);
        }

        private void HandleReadDirectory(DataEventArgs packet)
        {
        }

        /// <summary>
        /// CLOSE: the handle goes to NotifyPathCheck, and the status it sets is returned.
        /// </summary>
        private void HandleClose(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string handle = packet.ReadString();
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyPathCheck(handle, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// STAT, LSTAT and FSTAT share this handler; for FSTAT the string read is the handle.
        /// Before version 4 no flags word is sent, so 65535 asks for every attribute.
        /// </summary>
        private void HandleStat(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int flags = 65535;
            if (_serverVersion > 3)
            {
                flags = packet.ReadInt32();
            }
            // byHandle is true for FSTAT (8).
            bool byHandle = GetPacketType(packet) == 8;
            int[] status = new int[1];
            SftpAttributes attributes = new SftpAttributes();
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyOpenFile(path, byHandle, flags, attributes, status);
            }
            // Status 0 returns the attributes the callback filled in, as an ATTRS (105) reply.
            if (status[0] == 0)
            {
                DataEventArgs reply = ProtocolHelpers.CreateMessage(105);
                reply.SetInt32At(5, requestId);
                attributes.WriteTo(reply, _serverVersion);
                SendPacket(reply);
                return;
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// REMOVE: the path goes to NotifyRemoteRemove, and its status is returned.
        /// </summary>
        private void HandleRemove(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyRemoteRemove(path, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// RENAME: old and new paths go to NotifyRemoteRename.
        /// </summary>
        private void HandleRename(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string oldPath = packet.ReadString("UTF-8");
            string newPath = packet.ReadString("UTF-8");
            int flags = 0;
            // A flags word follows the paths only above version 4.
            if (_serverVersion > 4)
            {
                flags = packet.ReadInt32();
            }
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyRemoteRename(oldPath, newPath, flags, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// RMDIR: the path goes to NotifyFileStat, and its status is returned.
        /// </summary>
        private void HandleRemoveDirectory(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyFileStat(path, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// MKDIR: the path and its attributes go to NotifyFileInfo.
        /// </summary>
        private void HandleMakeDirectory(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            SftpAttributes attributes = new SftpAttributes(packet, _serverVersion);
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyFileInfo(path, attributes, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// SETSTAT and FSETSTAT; byHandle is true for FSETSTAT (10), in which case the string read
        /// is the handle.
        /// </summary>
        private void HandleSetStat(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            bool byHandle = GetPacketType(packet) == CodeTen;
            SftpAttributes attributes = new SftpAttributes(packet, _serverVersion);
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyDirOpen(path, byHandle, attributes, status);
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// OPEN: the callback returns a handle string and a status, and status 0 answers with
        /// HANDLE.
        /// </summary>
        private void HandleOpen(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int access = 0;
            // From version 5 a desired-access word comes before the flags.
            if (_serverVersion >= 5)
            {
                access = packet.ReadInt32();
            }
            int flags = packet.ReadInt32();
            SftpAttributes attributes = new SftpAttributes(packet, _serverVersion);
            int[] status = new int[1];
            string[] handle = new string[1] { "" };
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyFileRead(path, access, flags, attributes, handle, status);
            }
            if (status[0] == 0)
            {
                DataEventArgs reply = ProtocolHelpers.CreateMessage(102);
                reply.SetInt32At(5, requestId);
                reply.WriteString(handle[0]);
                SendPacket(reply);
                return;
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// READ: the handle, offset and requested length go to NotifyDataWrite.
        /// </summary>
        private void HandleRead(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string handle = packet.ReadString();
            long offset = packet.ReadInt64();
            int length = packet.ReadInt32();
            // The length is clamped so the DATA reply stays within 10485760 bytes, 9 of which go
            // to type, id and data length. A negative or larger request, such as 20 MiB, becomes
            // 10485751.
            int maxReadLength = 10485760 - 9;
            if (length < 0 || length > maxReadLength)
            {
                length = maxReadLength;
            }
            int[] status = new int[1];
            byte[] data = new byte[length];
            // The callback returns how many bytes it placed in data, and exactly that many are
            // sent; without _sftpEvents the count is 0.
            int read = (_sftpEvents == null) ? 0 : _sftpEvents.NotifyDataWrite(handle, offset, length, data, status);
            if (status[0] == 0)
            {
                DataEventArgs reply = ProtocolHelpers.CreateMessage(103);
                reply.SetInt32At(5, requestId);
                reply.WriteBinaryString(data, 0, read);
                SendPacket(reply);
                return;
            }
            SendStatus(requestId, status[0]);
        }

        /// <summary>
        /// WRITE: handle, offset and data go to NotifyBlockWrite, which sets the status returned.
        /// </summary>
        private void HandleWrite(DataEventArgs packet)
        {
            int requestId = packet.ReadInt32();
            string handle = packet.ReadString();
            long offset = packet.ReadInt64();
            byte[] buf = packet.ReadBinaryString();
            int[] status = new int[1];
            if (_sftpEvents != null)
            {
                _sftpEvents.NotifyBlockWrite(handle, buf, offset, status);
            }
            SendStatus(requestId, status[0]);
        }

        private void HandleExtended(DataEventArgs packet)
        {
        }

        /// <summary>
        /// Advances a range write by one step per call and returns false only while waiting for a
        /// reply. States: 1 OPEN, 2 handle or retry, 3 send writes, 4 consume statuses. Errors are
        /// thrown rather than reported, so they reach whichever loop called Process.
        /// </summary>
        private bool ProcessWriteRange(SftpRequest request)
        {
            bool result = true;
            if (request.State == 0)
            {
                // A cached handle lets the request skip OPEN.
                request.State = request.Handle == null ? 1 : 3;
            }
            switch (request.State)
            {
                case 1:
                    {
                        // CreateOpenRequestCore gets the session's transfer flags and path style,
                        // and the value 2 in place of an overwrite setting.
                        DataEventArgs packet = ProtocolHelpers.CreateOpenRequestCore(request.RemotePath, request.RemoteFile, request.Operation, request.Offset, _protocolVersion, _transferFlags, 2, _windowsPaths, "\\", GetSession().GetCharset());
                        int requestId = SendPacket(packet);
                        request.AddRequestId(requestId);
                        request.State = 2;
                        break;
                    }
                case 2:
                    {
                        // No reply yet: reporting not finished makes Process wait 20 ms.
                        if (request.GetResponseCount() == 0)
                        {
                            result = false;
                            break;
                        }
                        int requestId = request.GetFirstRequestId();
                        bool opened = true;
                        DataEventArgs response = request.PeekResponse();
                        // A failed open closes any cached handles for the path and retries from
                        // state 1; once RetryCount exceeds 5, the failure is rethrown.
                        try
                        {
                            CheckResponse(response, 102, 0, requestId, "Open remote file");
                        }
                        catch (EngineException) { opened = false; request.RetryCount++; CloseCachedHandleForPath(request.RemotePath, request.RemoteFile); if (request.RetryCount > 5) { throw; } }
                        if (opened)
                        {
                            request.RetryCount = 0;
                            request.Handle = response.ReadBinaryString();
                        }
                        request.RemoveRequestId();
                        request.RemoveResponse();
                        if (opened)
                        {
                            request.State = 3;
                        }
                        else
                        {
                            request.State = 1;
                        }
                        if (!opened)
                        {
                            break;
                        }
                        // The new handle is cached with one reference, which WriteRangeAndWait
                        // gives back.
                        CacheHandle(request.RemotePath + request.RemoteFile, false, request.Handle);
                        break;
                    }
                case 3:
                    {
                        // At most 5 writes are outstanding. Length 100000 with payload 32768 sends
                        // 32768, 32768, 32768 and 1696 bytes taken from Buffer positions 0, 32768,
                        // 65536 and 98304.
                        while (request.GetPendingCount() < 5 && request.BytesWritten < (long)request.Length)
                        {
                            try
                            {
                                int count = ((request.Length - (int)request.BytesWritten <= _maxPayloadSize) ? (request.Length - (int)request.BytesWritten) : _maxPayloadSize);
                                int[] newlineState = new int[1] { request.NewlineState };
                                DataEventArgs packet = ProtocolHelpers.CreateWriteRequest(request.Handle, request.Offset, request.Buffer, (int)request.BytesWritten, count, _transferFlags, _textEncoding, _newline, newlineState);
                                request.NewlineState = newlineState[0];
                                int requestId = SendPacket(packet);
                                // Each write refreshes the handle's expiry so the sweep leaves it
                                // alone.
                                TouchCachedHandle(request.RemotePath + request.RemoteFile, false);
                                request.Offset += (long)count;
                                request.BytesWritten += (long)count;
                                request.AddRequestId(requestId);
                            }
                            catch (IOException ioError)
                            {
                                throw new EngineException(ioError);
                            }
                        }
                        // A zero Length goes straight to DoneState without sending anything.
                        request.State = ((request.Length == 0) ? DoneState : 4);
                        break;
                    }
                case 4:
                    {
                        if (request.GetResponseCount() == 0)
                        {
                            result = false;
                        }
                        else
                        {
                            int requestId = request.GetFirstRequestId();
                            // The oldest pending id is behind the reply's id, so its own reply has
                            // not arrived yet; the step reports not finished.
                            if (requestId < request.PeekResponse().GetInt32At(1))
                            {
                                result = false;
                            }
                            else
                            {
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 101, 0, requestId, "Write remote file");
                                request.RemoveRequestId();
                                request.RemoveResponse();
                                int percent = -1;
                                bool[] cancel = new bool[1];
                                try
                                {
                                    // The callback can read these through GetActiveRequestOffset
                                    // and GetCurrentWritePath; range writes always report a
                                    // percent of -1.
                                    _activeRequestOffset = request.InitialOffset;
                                    _currentWritePath = request.RemotePath;
                                    _serverEvents.NotifyAuthData(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesWritten, percent, request.Buffer, cancel);
                                }
                                finally
                                {
                                    _activeRequestOffset = 0L;
                                    _currentWritePath = "";
                                }
                                // Finished once all of Length is written and acknowledged;
                                // otherwise the next batch is sent.
                                if (request.GetPendingCount() == 0)
                                {
                                    if (request.BytesWritten == (long)request.Length)
                                    {
                                        request.State = DoneState;
                                        RemoveRequest(request);
                                    }
                                    else
                                    {
                                        request.State = 3;
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Range-read counterpart of ProcessWriteRange: state 1 opens, 2 takes the handle or
        /// retries, 3 sends reads, and 4 copies data into Buffer.
        /// </summary>
        private bool ProcessReadRange(SftpRequest request)
        {
            bool result = true;
            if (request.State == 0)
            {
                request.State = request.Handle == null ? 1 : 3;
            }
            switch (request.State)
            {
                case 1:
                    {
                        // Unlike the write path, this uses CreateOpenRequest and passes
                        // _overwrite.
                        DataEventArgs packet = ProtocolHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.Operation, request.Offset, _protocolVersion, _transferFlags, _overwrite, _windowsPaths, "\\", GetSession().GetCharset());
                        int requestId = SendPacket(packet);
                        request.AddRequestId(requestId);
                        request.State = 2;
                        break;
                    }
                case 2:
                    {
                        if (request.GetResponseCount() == 0)
                        {
                            result = false;
                            break;
                        }
                        int requestId = request.GetFirstRequestId();
                        bool opened = true;
                        DataEventArgs response = request.PeekResponse();
                        // The retry rule matches the write path: cached handles for the path are
                        // closed, and the failure is rethrown once RetryCount exceeds 5.
                        try
                        {
                            CheckResponse(response, 102, 0, requestId, "Open remote file");
                        }
                        catch (EngineException) { opened = false; CloseCachedHandleForPath(request.RemotePath, request.RemoteFile); request.RetryCount++; if (request.RetryCount > 5) { throw; } }
                        if (opened)
                        {
                            request.RetryCount = 0;
                            request.Handle = response.ReadBinaryString();
                        }
                        request.RemoveRequestId();
                        request.RemoveResponse();
                        if (opened)
                        {
                            request.State = 3;
                        }
                        else
                        {
                            request.State = 1;
                        }
                        if (!opened)
                        {
                            break;
                        }
                        CacheHandle(request.RemotePath + request.RemoteFile, true, request.Handle);
                        break;
                    }
                case 3:
                    {
                        // Reads are bounded by the range: InitialOffset 1000 and Length 50000 send
                        // 32768 bytes at 1000 and 17232 at 33768.
                        while (request.GetPendingCount() < 5 && request.Offset - request.InitialOffset < (long)request.Length)
                        {
                            int count = (int)((_maxPayloadSize < request.Length + request.InitialOffset - request.Offset) ? _maxPayloadSize : (request.Length + request.InitialOffset - request.Offset));
                            DataEventArgs packet = ProtocolHelpers.CreateReadRequest(request.Handle, request.Offset, count);
                            int requestId = SendPacket(packet);
                            TouchCachedHandle(request.RemotePath + request.RemoteFile, true);
                            request.Offset += (long)count;
                            request.AddRequestId(requestId);
                        }
                        request.State = 4;
                        break;
                    }
                case 4:
                    {
                        if (request.GetResponseCount() == 0)
                        {
                            result = false;
                        }
                        else
                        {
                            int requestId = request.GetFirstRequestId();
                            if (requestId < request.PeekResponse().GetInt32At(1))
                            {
                                result = false;
                            }
                            else
                            {
                                DataEventArgs response = request.PeekResponse();
                                CheckResponse(response, 103, 1, requestId, "Read remote file");
                                // DATA bytes are appended at BytesTransferred; an end-of-file
                                // status adds nothing.
                                if (response.GetByteAt(0) == 103)
                                {
                                    int length = response.ReadInt32();
                                    response.ReadBytes(request.Buffer, request.BytesTransferred, length);
                                    request.BytesTransferred += length;
                                }
                                request.RemoveResponse();
                                request.RemoveRequestId();
                                if (request.GetPendingCount() == 0)
                                {
                                    // Done when every byte has arrived, or when every read was
                                    // sent and answered, which covers a file that ends inside the
                                    // range.
                                    if (request.BytesTransferred == (long)request.Length || request.Offset - request.InitialOffset == (long)request.Length)
                                    {
                                        request.State = DoneState;
                                        RemoveRequest(request);
                                    }
                                    else
                                    {
                                        request.State = 3;
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Null or empty stays as it is; "a" becomes "a/".
        /// </summary>
        private string EnsureTrailingSlash(string path)
        {
            if (!BufferHelper.IsNullOrEmpty(path) && !path.EndsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                return path + "/";
            }
            return path;
        }

        /// <summary>
        /// Blocking REALPATH round trip that returns the server's path with a trailing separator.
        /// </summary>
        private string CanonicalizePath(string path)
        {
            SftpRequest request = CreateRequest(22);
            request.RemotePath = path;
            WaitForRequest(request);
            return request.RemotePath;
        }

        private void ProcessCanonicalize(SftpRequest request)
        {
            try
            {
                bool running = true;
                while (running)
                {
                    switch (request.State)
                    {
                        case 0:
                            {
                                DataEventArgs packet = ProtocolHelpers.CreateMessage(16);
                                packet.WriteString(request.RemotePath, GetSession().GetCharset());
                                // The control byte is appended only for 2 or 3.
                                if (request.CanonicalizeControl == 2 || request.CanonicalizeControl == 3)
                                {
                                    packet.WriteByte((byte)request.CanonicalizeControl);
                                }
                                int requestId = SendPacket(packet);
                                request.AddRequestId(requestId);
                                request.State = 2;
                                break;
                            }
                        case 2:
                            {
                                if (request.GetResponseCount() == 0)
                                {
                                    GetSession().DoEvents();
                                }
                                else
                                {
                                    int requestId = request.GetFirstRequestId();
                                    DataEventArgs response = request.PeekResponse();
                                    // Status 2 is allowed here and turned below into error 1106,
                                    // naming the path.
                                    CheckResponse(response, 104, 2, requestId, "Canonicalize path");
                                    request.RemoveRequestId();
                                    request.RemoveResponse();
                                    if (response.GetInt32At(5) == 2)
                                    {
                                        string message = "Cannot resolve path \"" + request.RemotePath + "\": path does not exist.";
                                        throw new EngineException(1106, message);
                                    }
                                    // Skips the NAME count; the first name is the canonical path.
                                    response.ReadInt32();
                                    request.RemotePath = response.ReadString(GetSession().GetCharset());
                                    // A trailing separator is added if the server left it off, so
                                    // callers can append file names directly.
                                    if (!request.RemotePath.EndsWith(SshAlgorithms.PathSeparator, StringComparison.OrdinalIgnoreCase))
                                    {
                                        request.RemotePath += SshAlgorithms.PathSeparator;
                                    }
                                    request.State = FaultedState;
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
                request.Error = ex is EngineException ? (EngineException)ex : new EngineException(ex);
                _serverEvents.NotifyAuthPrompt(request.Id, request.Error.GetCode(), request.Error.GetErrorText(), request.LocalFile, request.RemoteFile);
                request.State = FaultedState;
            }
            if (request.State == FaultedState)
            {
                request.State = DoneState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Finishes a queued CLOSE from the handle sweep. It acts only in state 2 with a reply
        /// waiting, checks for status 0 and removes the request.
        /// </summary>
        private void ProcessPendingClose(SftpRequest request)
        {
            if (request.State != 2 || request.GetResponseCount() == 0)
            {
                return;
            }
            DataEventArgs response = request.PeekResponse();
            CheckResponse(response, 101, 0, request.GetFirstRequestId(), "Close file handle");
            request.RemoveRequestId();
            request.RemoveResponse();
            RemoveRequest(request);
        }

        /// <summary>
        /// Builds the packet that copies local file times to the remote file: FSETSTAT by handle
        /// from version 4 when a handle is held, else SETSTAT by the path joined from
        /// _remoteWorkingDirectory and RemoteFile.
        /// </summary>
        private DataEventArgs CreateSetTimesRequest(SftpRequest request)
        {
            DataEventArgs packet = null;
            try
            {
                if (_protocolVersion >= 4 && request.Handle != null)
                {
                    packet = ProtocolHelpers.CreateMessage(CodeTen);
                    packet.WriteBinaryString(request.Handle);
                }
                else
                {
                    string path = ProtocolHelpers.CombineUrl(_windowsPaths, _remoteWorkingDirectory, request.RemoteFile);
                    packet = ProtocolHelpers.CreateMessage(9);
                    packet.WriteString(path, GetSession().GetCharset());
                }
                SftpAttributes attributes = new SftpAttributes();
                LocalFileInfo info = new LocalFileInfo(request.LocalFile);
                // The attribute flags are set to 56 before the three times, which are read from
                // LocalFile.
                attributes.SetFlags(56);
                // CreateTime carries the wire modify time and ModifyTime the wire create time.
                attributes.SetCreateTime(info.GetLastWriteTime());
                attributes.SetAccessTime(info.GetLastAccessTime());
                attributes.SetModifyTime(info.GetCreationTime());
                attributes.WriteTo(packet, _protocolVersion);
            }
            catch (Exception ex)
            {
                // A failure is reported through OnError 1100, and the packet built so far is
                // returned; that is null if the failure came before CreateMessage.
                string text2 = "Failed to set remote file times. (" + EngineException.Describe(ex) + ")";
                _serverEvents.OnError(1100, text2);
            }
            return packet;
        }

        /// <summary>
        /// Applies each positive time separately, so a failure in one is reported through OnError
        /// 1100 and the others are still tried. A value of 0 or less leaves that time unchanged.
        /// </summary>
        private void SetLocalFileTimes(string path, long modifiedTime, long accessedTime, long creationTime)
        {
            LocalFileInfo info = new LocalFileInfo(path);
            if (modifiedTime > 0L)
            {
                try
                {
                    info.SetLastWriteTime(modifiedTime);
                }
                catch (Exception)
                {
                    _serverEvents.OnError(1100, "Failed to set last modified time. (file: " + path + ")");
                }
            }
            if (accessedTime > 0L)
            {
                try
                {
                    info.SetLastAccessTime(accessedTime);
                }
                catch (Exception)
                {
                    _serverEvents.OnError(1100, "Failed to set last accessed time. (file: " + path + ")");
                }
            }
            if (creationTime > 0L)
            {
                try
                {
                    info.SetCreationTime(creationTime);
                }
                catch (Exception)
                {
                    _serverEvents.OnError(1100, "Failed to set creation time. (file: " + path + ")");
                }
            }
        }

        /// <summary>
        /// Sends one packet. It waits for key exchange, fills the length, numbers client requests,
        /// sends, logs, and wakes waiters on _syncRoot. It returns the id assigned, or 0 for INIT
        /// and on the serving side.
        /// </summary>
        private int SendPacket(DataEventArgs packet)
        {
            int result;
            lock (_syncRoot)
            {
                // Holds _syncRoot while pumping DoEvents until the session's key exchange is
                // complete.
                while (!GetSession().IsKexComplete())
                {
                    if (GetSession() != null)
                    {
                        GetSession().DoEvents();
                    }
                }
            }
            int requestId = 0;
            try
            {
                // The length field does not count itself, so a 13-byte packet gets 9.
                packet.SetInt32At(0, packet.GetLength() - 4);
                // Byte 4 is the type, after the length; INIT (1) carries no id. Ids are written at
                // offset 5.
                if (_isClient && packet.GetByteAt(4) != 1)
                {
                    int next = _lastRequestId + 1;
                    _lastRequestId = next;
                    requestId = next;
                    packet.SetInt32At(5, requestId);
                }
                SendData(packet.GetBuffer(), 0, packet.GetLength());
                result = requestId;
            }
            finally
            {
                // Logging runs in a finally block, so a packet is logged even when SendData
                // throws.
                if (_isClient)
                {
                    if (GetSession() is SshTransferClient)
                    {
                        ((SshTransferClient)GetSession()).SendTerminalModes(packet, true);
                    }
                    else
                    {
                        ((SftpClient)GetSession()).LogPacket(packet, true);
                    }
                }
                else if (_sftpEvents != null)
                {
                    _sftpEvents.NotifyEntry(packet, true);
                }
                // Wakes threads waiting in Process.
                lock (_syncRoot)
                {
                    ThreadWaiter.NotifyAll(_syncRoot);
                }
            }
            return result;
        }

        /// <summary>
        /// Validates a reply in place. The id must match except for VERSION (2), a STATUS must
        /// carry 0 or allowedStatus, and any other reply must be of expectedType. The reader is
        /// left past the id, or past the status code of an accepted STATUS, where callers carry on.
        /// Before returning it waits for the remote window to open.
        /// </summary>
        private void CheckResponse(DataEventArgs response, int expectedType, int allowedStatus, int expectedId, string operation)
        {
            // Rewinds first, so the check reads from the start whatever was read before.
            response.Rewind();
            int type = response.ReadByte();
            try
            {
                if (type != 2)
                {
                    int responseId = response.ReadInt32();
                    if (responseId != expectedId)
                    {
                        string str = operation + " failed: received invalid response from server (expected response id " + expectedId.ToString() + "; received " + responseId.ToString() + ").";
                        throw new EngineException(1105, str);
                    }
                }
                if (allowedStatus != -1)
                {
                    // A status of 0 or allowedStatus passes without any check of expectedType, so
                    // callers test GetPacketType when both kinds of reply may arrive.
                    if (type == 101)
                    {
                        int status = response.ReadInt32();
                        if (status != 0 && status != allowedStatus)
                        {
                            string text = null;
                            // From version 3 the server's text follows the status; older versions
                            // use the local message. Status 3 on "File delete" gives "File delete
                            // failed [3]: text.", with a final period added if missing.
                            if (_protocolVersion > 2)
                            {
                                text = response.ReadString(GetSession().GetCharset());
                            }
                            else
                            {
                                text = ProtocolHelpers.GetStatusMessage(status);
                            }
                            string str2 = operation + " failed [" + status.ToString() + "]";
                            if (text != null && text.Length > 0)
                            {
                                str2 = str2 + ": " + text;
                            }
                            if (!str2.EndsWith(".", StringComparison.OrdinalIgnoreCase))
                            {
                                str2 += ".";
                            }
                            throw new EngineException(1103, str2);
                        }
                    }
                    else if (type != expectedType)
                    {
                        // A non-STATUS reply of the wrong type raises error 1105.
                        string str3 = operation + " failed: received invalid response from server (expected response type " + expectedType.ToString() + "; received " + type.ToString() + ").";
                        throw new EngineException(1105, str3);
                    }
                }
                // Waits while the remote window is 0 or less, so the next send has room.
                while (GetRemoteWindowSize() <= 0)
                {
                    if (GetSession() != null)
                    {
                        GetSession().DoEvents();
                    }
                }
            }
            finally
            {
                // Every checked reply is logged or passed to NotifyEntry, even when the check
                // throws.
                if (_isClient)
                {
                    if (GetSession() is SshTransferClient)
                    {
                        ((SshTransferClient)GetSession()).SendTerminalModes(response, false);
                    }
                    else
                    {
                        ((SftpClient)GetSession()).LogPacket(response, false);
                    }
                }
                else if (_sftpEvents != null)
                {
                    _sftpEvents.NotifyEntry(response, false);
                }
            }
        }

        /// <summary>
        /// Client start-up: takes the client as event target and lock, sets UTF-8, clears the
        /// queues and the handle cache, negotiates the protocol, then resolves the working
        /// directory.
        /// </summary>
        public override void Open(SshTransferClient client)
        {
            base.Open(client);
            _serverEvents = client;
            _syncRoot = client.SyncRoot;
            client.SetCharset("UTF-8");
            _requests.Clear();
            _incomingPackets.Clear();
            _handleCache.Clear();
            // Must come before canonicalization, which needs the agreed version.
            NegotiateProtocol(client);
            if (_canonicalizePaths)
            {
                try
                {
                    _remoteWorkingDirectory = CanonicalizePath(EnsureTrailingSlash(_remoteWorkingDirectory));
                }
                catch (EngineException ex)
                {
                    // Keeps the error code and adds the path to the message.
                    string message = "Could not resolve initial remote path \"" + _remoteWorkingDirectory + "\": " + ex.GetErrorText();
                    throw new EngineException(ex.GetCode(), message);
                }
            }
        }

        /// <summary>
        /// Builds a request from the current settings and queues it at once, so later Process calls
        /// can advance it before the caller starts waiting.
        /// </summary>
        public SftpRequest CreateRequest(int operation)
        {
            SftpRequest request = new SftpRequest();
            request.Operation = operation;
            InitializeRequest(request);
            AddRequest(request);
            return request;
        }

        /// <summary>
        /// Blocks by pumping Process until DoneState, then rethrows any error stored on the
        /// request.
        /// </summary>
        public void WaitForRequest(SftpRequest request)
        {
            // Blanking Id turns off the id-keyed completion events, which skip requests with an
            // empty Id.
            request.Id = "";
            try
            {
                while (request.State != DoneState)
                {
                    if (IsClosed())
                    {
                        throw new EngineException("Channel is closed.");
                    }
                    if (!GetSession().IsConnected())
                    {
                        throw new EngineException("Connection disconnected.");
                    }
                    Process();
                }
            }
            catch (EngineException ex)
            {
                RemoveRequest(request);
                throw ex;
            }
            // A request that finished with an error throws it.
            if (request.Error != null)
            {
                RemoveRequest(request);
                throw request.Error;
            }
        }

        /// <summary>
        /// Copies the settings into the request; later setter calls change the session fields, not
        /// the copies held by queued requests. ProcessSetAttributes and the range machines read
        /// some session fields directly.
        /// </summary>
        public void InitializeRequest(SftpRequest request)
        {
            request.Throttle = _throttleEnabled;
            request.MatchPatterns = _matchPatterns;
            request.Overwrite = _overwrite;
            request.PreserveTimes = _preserveTimes;
            request.WindowsPaths = _windowsPaths;
            request.UseLstat = _useLstat;
            request.MaxVersion = _maxDraftVersion;
            request.MaxPayload = _maxPayloadSize;
            request.PipelineDepth = _pipelineDepth;
            request.Priority = _transferPriority;
            request.TransferFlags = _transferFlags;
            request.TransferLimit = _transferLimit;
            request.FilterSeparator = _filterSeparator;
            request.TimeZone = _timeZone;
            request.LocalFile = _localFileName;
            request.StartOffset = _startOffset;
            request.CanonicalizeControl = _canonicalizeControl;
            request.RemotePath = _remoteWorkingDirectory;
            request.RemoteFile = _remoteFileName;
            request.DownloadStream = _downloadStream;
            request.UploadStream = _uploadStream;
            request.TextEncoding = _textEncoding;
            request.Newline = _newline;
            request.State = 0;
            // The default Id comes from _serverEvents.GetServerBanner(); async callers get it back
            // to identify their request.
            request.Id = _serverEvents.GetServerBanner();
        }

        /// <summary>
        /// Starts the sftp subsystem, or the fallback exec command, sends INIT with
        /// _maxDraftVersion, waits for VERSION and fixes _protocolVersion.
        /// </summary>
        protected internal void NegotiateProtocol(SshClientSession session)
        {
            session.OpenChannelRequest(this, null);
            try
            {
                session.StartChannelService(this, "subsystem", "sftp");
            }
            catch (EngineException ex)
            {
                // With no fallback command, the subsystem error is rethrown.
                if (BufferHelper.IsNullOrEmpty(_fallbackCommand))
                {
                    session.LogInfo("Request for sftp subsystem failed, fallback command is empty.");
                    throw ex;
                }
                session.LogInfo("Request for sftp subsystem failed, attempting fallback.");
                session.StartChannelService(this, "exec", _fallbackCommand);
            }
            DataEventArgs init = ProtocolHelpers.CreateMessage(1);
            init.WriteInt32(_maxDraftVersion);
            int requestId = SendPacket(init);
            // In client mode OnDataReceived only queues, so this loop pumps DoEvents until VERSION
            // is in the queue.
            while (GetPacketCount() == 0)
            {
                session.DoEvents();
            }
            DataEventArgs version = PeekPacket();
            RemoveFirstPacket();
            // VERSION carries no id, so CheckResponse skips the id test and leaves the reader at
            // the version number.
            CheckResponse(version, 2, 0, requestId, "FXP initialization");
            _protocolVersion = version.ReadInt32();
            // The smaller version wins: a server at 6 and a maximum of 3 give 3.
            _protocolVersion = Math.Min(_maxDraftVersion, _protocolVersion);
            if (_protocolVersion > 3)
            {
                // Extension name/value pairs follow the version. Only "newline" is used, and the
                // scan stops once it is found.
                while (version.GetPosition() < version.GetLength())
                {
                    string name = version.ReadString();
                    string value = version.ReadString();
                    if (name.Equals("newline"))
                    {
                        _newline = BufferHelper.StringToBytes(value);
                        break;
                    }
                }
            }
            session.LogInfo("Negotiated SFTP protocol draft version: " + _protocolVersion.ToString());
            // Marks the channel open once negotiation has succeeded.
            Opened = true;
        }
    }
}
