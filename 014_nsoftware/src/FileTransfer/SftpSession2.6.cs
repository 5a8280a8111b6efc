using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class SftpSession2 : SshSession3, ISftpRequestSender {
        /// <summary>
        /// Dispatches one named setting. For each matched name, a query returns the current value
        /// as text and an assignment stores the new value and returns an empty string. A name that
        /// matches none of the branches falls through to ResolveBaseAsync.
        /// </summary>
        public async Task<string> ConfigAsync(OptionReader option) {
            if (option._CO("FileTimeFormat")) {
                if (option._L6c())
                    return handleText;
                handleText = option._KWC();
                return "";
            }
            if (option._CO("TransferMode")) {
                if (option._L6c())
                    return GetTransferMode().ToString();
                SetTransferMode(option._pT());
                return "";
            }
            // The setting is stored inverted. Setting it to true disables notify, and reading it
            // back returns the negation of IsNotifyEnabled, so a value round-trips unchanged.
            if (option._CO("DisableRealPath")) {
                if (option._L6c())
                    return (!IsNotifyEnabled()).ToString();
                SetNotifyEnabled(!option._IUF());
                return "";
            }
            if (option._CO("MaxFileData")) {
                if (option._L6c())
                    return GetBufferSize().ToString();
                SetBufferSize(option._pT());
                return "";
            }
            if (option._CO("ProtocolVersion")) {
                if (option._L6c())
                    return protocolVersion.ToString();
                protocolVersion = option._pT();
                return "";
            }
            if (option._CO("IgnoreFileMaskCasing")) {
                if (option._L6c())
                    return GetPreserveTimes().ToString();
                SetPreserveTimes(option._IUF());
                return "";
            }
            if (option._CO("StartByte")) {
                if (option._L6c())
                    return GetBytesDone().ToString();
                SetBytesDone(option._7V());
                return "";
            }
            if (option._CO("TransferredDataLimit")) {
                if (option._L6c())
                    return GetBytesTotal().ToString();
                SetBytesTotal(option._7V());
                return "";
            }
            if (option._CO("ResetRemotePath")) {
                if (option._L6c())
                    return directorySeparator;
                SetDirectorySeparator(option._KWC());
                return "";
            }
            if (option._CO("LocalEOL")) {
                if (option._L6c())
                    return GetLocalPath() ?? "";
                SetLocalPath(option._KWC());
                return "";
            }
            if (option._CO("ServerEOL")) {
                if (option._L6c())
                    return GetRemotePath() ?? "";
                SetRemotePath(option._KWC());
                return "";
            }
            if (option._CO("RealTimeUpload")) {
                if (option._L6c())
                    return isCompressed.ToString();
                isCompressed = option._IUF();
                return "";
            }
            if (option._CO("CheckInterrupt")) {
                if (option._L6c())
                    return isVersionNegotiated.ToString();
                isVersionNegotiated = option._IUF();
                return "";
            }
            if (option._CO("RealTimeUploadAgeLimit")) {
                if (option._L6c())
                    return connectionCount.ToString();
                connectionCount = option._pT();
                return "";
            }
            if (option._CO("IgnoreEntries")) {
                // Reading joins the stored list with commas. Writing splits the text on commas, so
                // setting "a,b" and reading it back gives "a,b".
                if (option._L6c())
                    return ByteArrayUtil._EWD(supportedExtensions, ",");
                supportedExtensions = ByteArrayUtil._ryd(option._KWC(), ",", true, false);
                return "";
            }
            if (option._CO("SimultaneousTransferLimit")) {
                if (option._L6c())
                    return retryLimit.ToString();
                retryLimit = option._pT();
                return "";
            }
            // This one can only be read. An assignment to this name does not match here and falls
            // through to the later checks.
            if (option._CO("NegotiatedProtocolVersion") && option._L6c())
                return RequestCounter.ToString();
            if (option._CO("RealPathControlFlag")) {
                if (option._L6c())
                    return waitSeconds.ToString();
                waitSeconds = option._pT();
                return "";
            }
            if (option._CO("AllowBackslashInName")) {
                if (option._L6c())
                    return isWriteEnabled.ToString();
                isWriteEnabled = option._IUF();
                return "";
            }
            // This name is acted on only when assigned. The assigned text is passed to
            // ReadTextAsync, and its result is returned in place of an empty string.
            if (option._CO("ReadLink") && !option._L6c())
                return await ReadTextAsync(option._KWC()).ConfigureAwait(false);
            if (option._CO("SendSFTPPacket") && !option._L6c())
                return await ResolvePathAsync(option._KWC()).ConfigureAwait(false);
            if (option._CO("AsyncTransfer")) {
                if (option._L6c())
                    return useUtf8.ToString();
                useUtf8 = option._IUF();
                return "";
            }
            if (option._CO("PreserveFileTime")) {
                if (option._L6c())
                    return isReadingAhead.ToString();
                isReadingAhead = option._IUF();
                return "";
            }
            if (option._CO("MaxOutstandingPackets")) {
                if (option._L6c())
                    return maxOutstanding.ToString();
                maxOutstanding = option._pT();
                return "";
            }
            if (option._CO("FileMaskDelimiter")) {
                if (option._L6c())
                    return lastCommand;
                lastCommand = option._5lc();
                return "";
            }
            if (option._CO("ExcludeFileMask")) {
                if (option._L6c())
                    return pendingCommand;
                pendingCommand = option._5lc();
                return "";
            }
            // Reading this name issues status request 15 and always returns "True", whatever that
            // request reports.
            if (option._CO("CheckFileHash") && option._L6c()) {
                await ReadStatusAsync(15).ConfigureAwait(false);
                return "True";
            }
            // These values are filled only by the GetSpaceInfo query. They read as whatever was
            // last stored until that query is made.
            if (option._CO("FreeSpace") && option._L6c())
                return writeOffset.ToString();
            if (option._CO("TotalSpace") && option._L6c())
                return lastOffset.ToString();
            // The space query takes one of two paths depending on isRemoteMode. The remote path
            // updates length, writeOffset and lastOffset from entry. The other path issues status
            // request 16 and does not touch those fields here.
            if (option._CO("GetSpaceInfo") && option._L6c()) {
                if (isRemoteMode) {
                    await entry.BeginQueryFileSystemAsync(false).ConfigureAwait(false);
                    length = entry.GetBytesSent();
                    writeOffset = entry.GetBytesReceived();
                    lastOffset = entry.GetBytesTransferred();
                } else {
                    await ReadStatusAsync(16).ConfigureAwait(false);
                }
                return "";
            }
            if (option._CO("GetSymLinkAttrs")) {
                if (option._L6c())
                    return isDirty.ToString();
                // If the flag is assigned its current value, the method returns early and
                // cachedInfo is kept. Only a real change clears the cache.
                if (isDirty == option._IUF())
                    return "";
                isDirty = option._IUF();
                cachedInfo = null;
                return "";
            }
            if (option._CO("NormalizeRemotePath")) {
                if (option._L6c())
                    return directoryMode.ToString();
                directoryMode = option._IUF();
                return "";
            }
            // Every attribute query reports a placeholder when no attributes are held. Text fields
            // give an empty string and numeric fields give "-1", so callers must treat both as "no
            // data".
            if (option._CO("AttrAccessTime") && option._L6c())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes.AccessTime);
            if (option._CO("AttrCreationTime") && option._L6c())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes.ChangeTime);
            if (option._CO("AttrFileType") && option._L6c())
                return defaultAttributes != null ? defaultAttributes.Revision.ToString() : "-1";
            if (option._CO("AttrGroupId") && option._L6c())
                return defaultAttributes == null ? "" : defaultAttributes.GroupName;
            if (option._CO("AttrLinkCount") && option._L6c())
                return defaultAttributes != null ? defaultAttributes.ExtraFlags.ToString() : "-1";
            if (option._CO("AttrOwnerId") && option._L6c())
                return defaultAttributes == null ? "" : defaultAttributes.OwnerName;
            if (option._CO("AttrPermission") && option._L6c())
                return defaultAttributes != null ? defaultAttributes.Mode.ToString() : "-1";
            // Two names share the same backing field, so setting either one changes what both
            // return.
            if (option._CO("SftpServerExec") || option._CO("ExecFallbackCommand")) {
                if (option._L6c())
                    return sftpServerLookupScript;
                sftpServerLookupScript = option._KWC();
                return "";
            }
            if (option._CO("UseFxpStat")) {
                if (option._L6c())
                    return isChecksumEnabled.ToString();
                isChecksumEnabled = option._IUF();
                return "";
            }
            if (option._CO("UseServerFileTime")) {
                if (option._L6c())
                    return isRetrying.ToString();
                isRetrying = option._IUF();
                return "";
            }
            // Reading this name downloads using entry's current values and returns the bytes
            // converted by ByteArrayUtil._teC.
            if (option._CO("OpenFile") && option._L6c())
                return ByteArrayUtil._OiC(await DownloadAsync(entry.GetBasePath(), entry.GetTargetName(), true).ConfigureAwait(false));
            if (option._CO("CloseFile") && !option._L6c()) {
                // The assigned value is converted to bytes and appended before returning. The name
                // alone does not describe the data that is sent.
                await AppendAsync(ByteArrayUtil._wdb(option._5lc())).ConfigureAwait(false);
                return "";
            }
            if (option._CO("SendFileData") && !option._L6c()) {
                byte[] data = ByteArrayUtil._wdb(option._5lc());
                // The data is written at offset bytesDone with its full length. bytesDone is not
                // advanced here, so repeated sends use the same offset until it is changed
                // elsewhere.
                await entry.BeginWriteAsync(entry.GetBasePath(), entry.GetTargetName(), bytesDone, data.Length, data).ConfigureAwait(false);
                return "";
            }
            // Two names map to isRemoteMode. This flag selects the entry-based path in
            // GetSpaceInfo and RemoveDirectoryAsync.
            if (option._CO("UseSFTPChannel") || option._CO("EnableDirectUpload")) {
                if (option._L6c())
                    return isRemoteMode.ToString();
                isRemoteMode = option._IUF();
                return "";
            }
            if (option._CO("IgnoreMkdirPathErrors")) {
                if (option._L6c())
                    return isSeekable.ToString();
                isSeekable = option._IUF();
                return "";
            }
            if (option._CO("ForceMakeDirectory")) {
                if (option._L6c())
                    return isReadable.ToString();
                isReadable = option._IUF();
                return "";
            }
            // Names not handled above are passed to the base resolver with the reader left
            // unchanged.
            return await ResolveBaseAsync(option).ConfigureAwait(false);
        }

        /// <summary>
        /// The arguments are stored in fields before request 28 is sent. Those fields must hold
        /// these values when ReadStatusAsync builds the request, so the assignments have to come
        /// first.
        /// </summary>
        public async Task ReadRangeAsync(string remotePath, long position, long length) {
            serverSoftware = remotePath;
            localSize = position;
            localOffsetStart = length;
            await ReadStatusAsync(28).ConfigureAwait(false);
        }

        /// <summary>
        /// The path is stored in the field that request 27 reads, and it must be set before the
        /// request is sent.
        /// </summary>
        public async Task DeleteFileAsync(string remotePath) {
            serverSoftware = remotePath;
            await ReadStatusAsync(27).ConfigureAwait(false);
        }

        /// <summary>
        /// Removal follows isRemoteMode. When it is true, the path goes through entry. Otherwise
        /// the directory is set first and then status request 14 is sent.
        /// </summary>
        public async Task RemoveDirectoryAsync(string remotePath) {
            if (isRemoteMode) {
                entry.SetTargetName(remotePath);
                await entry._BgB(false).ConfigureAwait(false);
            } else {
                SetRemoteDirectory(remotePath);
                await ReadStatusAsync(14).ConfigureAwait(false);
            }
        }
    }
}
