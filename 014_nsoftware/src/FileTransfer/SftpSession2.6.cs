using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class SftpSession2 : SshSession3, ISftpRequestSender {
        /// <summary>
        /// Dispatches one named setting. For each matched name, a query returns the current value
        /// as text and an assignment stores the new value and returns an empty string. A name that
        /// matches none of the branches falls through to ResolveBaseAsync.
        /// </summary>
        public async Task<string> ConfigAsync(OptionReader option) {
            if (option._FJe("FileTimeFormat")) {
                if (option._Qdd())
                    return handleText;
                handleText = option._ZGB();
                return "";
            }
            if (option._FJe("TransferMode")) {
                if (option._Qdd())
                    return GetTransferMode().ToString();
                SetTransferMode(option._HBC());
                return "";
            }
            // The setting is stored inverted. Setting it to true disables notify, and reading it
            // back returns the negation of IsNotifyEnabled, so a value round-trips unchanged.
            if (option._FJe("DisableRealPath")) {
                if (option._Qdd())
                    return (!IsNotifyEnabled()).ToString();
                SetNotifyEnabled(!option._0hA());
                return "";
            }
            if (option._FJe("MaxFileData")) {
                if (option._Qdd())
                    return GetBufferSize().ToString();
                SetBufferSize(option._HBC());
                return "";
            }
            if (option._FJe("ProtocolVersion")) {
                if (option._Qdd())
                    return protocolVersion.ToString();
                protocolVersion = option._HBC();
                return "";
            }
            if (option._FJe("IgnoreFileMaskCasing")) {
                if (option._Qdd())
                    return GetPreserveTimes().ToString();
                SetPreserveTimes(option._0hA());
                return "";
            }
            if (option._FJe("StartByte")) {
                if (option._Qdd())
                    return GetBytesDone().ToString();
                SetBytesDone(option._CtB());
                return "";
            }
            if (option._FJe("TransferredDataLimit")) {
                if (option._Qdd())
                    return GetBytesTotal().ToString();
                SetBytesTotal(option._CtB());
                return "";
            }
            if (option._FJe("ResetRemotePath")) {
                if (option._Qdd())
                    return directorySeparator;
                SetDirectorySeparator(option._ZGB());
                return "";
            }
            if (option._FJe("LocalEOL")) {
                if (option._Qdd())
                    return GetLocalPath() ?? "";
                SetLocalPath(option._ZGB());
                return "";
            }
            if (option._FJe("ServerEOL")) {
                if (option._Qdd())
                    return GetRemotePath() ?? "";
                SetRemotePath(option._ZGB());
                return "";
            }
            if (option._FJe("RealTimeUpload")) {
                if (option._Qdd())
                    return isCompressed.ToString();
                isCompressed = option._0hA();
                return "";
            }
            if (option._FJe("CheckInterrupt")) {
                if (option._Qdd())
                    return isVersionNegotiated.ToString();
                isVersionNegotiated = option._0hA();
                return "";
            }
            if (option._FJe("RealTimeUploadAgeLimit")) {
                if (option._Qdd())
                    return connectionCount.ToString();
                connectionCount = option._HBC();
                return "";
            }
            if (option._FJe("IgnoreEntries")) {
                // Reading joins the stored list with commas. Writing splits the text on commas, so
                // setting "a,b" and reading it back gives "a,b".
                if (option._Qdd())
                    return ByteArrayUtil._EWD(supportedExtensions, ",");
                supportedExtensions = ByteArrayUtil._ryd(option._ZGB(), ",", true, false);
                return "";
            }
            if (option._FJe("SimultaneousTransferLimit")) {
                if (option._Qdd())
                    return retryLimit.ToString();
                retryLimit = option._HBC();
                return "";
            }
            // This one can only be read. An assignment to this name does not match here and falls
            // through to the later checks.
            if (option._FJe("NegotiatedProtocolVersion") && option._Qdd())
                return RequestCounter.ToString();
            if (option._FJe("RealPathControlFlag")) {
                if (option._Qdd())
                    return waitSeconds.ToString();
                waitSeconds = option._HBC();
                return "";
            }
            if (option._FJe("AllowBackslashInName")) {
                if (option._Qdd())
                    return isWriteEnabled.ToString();
                isWriteEnabled = option._0hA();
                return "";
            }
            // This name is acted on only when assigned. The assigned text is passed to
            // ReadTextAsync, and its result is returned in place of an empty string.
            if (option._FJe("ReadLink") && !option._Qdd())
                return await ReadTextAsync(option._ZGB()).ConfigureAwait(false);
            if (option._FJe("SendSFTPPacket") && !option._Qdd())
                return await ResolvePathAsync(option._ZGB()).ConfigureAwait(false);
            if (option._FJe("AsyncTransfer")) {
                if (option._Qdd())
                    return useUtf8.ToString();
                useUtf8 = option._0hA();
                return "";
            }
            if (option._FJe("PreserveFileTime")) {
                if (option._Qdd())
                    return isReadingAhead.ToString();
                isReadingAhead = option._0hA();
                return "";
            }
            if (option._FJe("MaxOutstandingPackets")) {
                if (option._Qdd())
                    return maxOutstanding.ToString();
                maxOutstanding = option._HBC();
                return "";
            }
            if (option._FJe("FileMaskDelimiter")) {
                if (option._Qdd())
                    return lastCommand;
                lastCommand = option._qJF();
                return "";
            }
            if (option._FJe("ExcludeFileMask")) {
                if (option._Qdd())
                    return pendingCommand;
                pendingCommand = option._qJF();
                return "";
            }
            // Reading this name issues status request 15 and always returns "True", whatever that
            // request reports.
            if (option._FJe("CheckFileHash") && option._Qdd()) {
                await ReadStatusAsync(15).ConfigureAwait(false);
                return "True";
            }
            // These values are filled only by the GetSpaceInfo query. They read as whatever was
            // last stored until that query is made.
            if (option._FJe("FreeSpace") && option._Qdd())
                return writeOffset.ToString();
            if (option._FJe("TotalSpace") && option._Qdd())
                return lastOffset.ToString();
            // The space query takes one of two paths depending on isRemoteMode. The remote path
            // updates length, writeOffset and lastOffset from entry. The other path issues status
            // request 16 and does not touch those fields here.
            if (option._FJe("GetSpaceInfo") && option._Qdd()) {
                if (isRemoteMode) {
                    await entry.BeginQueryFileSystemAsync(false).ConfigureAwait(false);
                    length = entry._B0f();
                    writeOffset = entry._YfA();
                    lastOffset = entry._xFb();
                } else {
                    await ReadStatusAsync(16).ConfigureAwait(false);
                }
                return "";
            }
            if (option._FJe("GetSymLinkAttrs")) {
                if (option._Qdd())
                    return isDirty.ToString();
                // If the flag is assigned its current value, the method returns early and
                // cachedInfo is kept. Only a real change clears the cache.
                if (isDirty == option._0hA())
                    return "";
                isDirty = option._0hA();
                cachedInfo = null;
                return "";
            }
            if (option._FJe("NormalizeRemotePath")) {
                if (option._Qdd())
                    return directoryMode.ToString();
                directoryMode = option._0hA();
                return "";
            }
            // Every attribute query reports a placeholder when no attributes are held. Text fields
            // give an empty string and numeric fields give "-1", so callers must treat both as "no
            // data".
            if (option._FJe("AttrAccessTime") && option._Qdd())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes._SDB);
            if (option._FJe("AttrCreationTime") && option._Qdd())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes._xqD);
            if (option._FJe("AttrFileType") && option._Qdd())
                return defaultAttributes != null ? defaultAttributes._eAe.ToString() : "-1";
            if (option._FJe("AttrGroupId") && option._Qdd())
                return defaultAttributes == null ? "" : defaultAttributes._3zd;
            if (option._FJe("AttrLinkCount") && option._Qdd())
                return defaultAttributes != null ? defaultAttributes._c6.ToString() : "-1";
            if (option._FJe("AttrOwnerId") && option._Qdd())
                return defaultAttributes == null ? "" : defaultAttributes._Ayd;
            if (option._FJe("AttrPermission") && option._Qdd())
                return defaultAttributes != null ? defaultAttributes._HuA.ToString() : "-1";
            // Two names share the same backing field, so setting either one changes what both
            // return.
            if (option._FJe("SftpServerExec") || option._FJe("ExecFallbackCommand")) {
                if (option._Qdd())
                    return sftpServerLookupScript;
                sftpServerLookupScript = option._ZGB();
                return "";
            }
            if (option._FJe("UseFxpStat")) {
                if (option._Qdd())
                    return isChecksumEnabled.ToString();
                isChecksumEnabled = option._0hA();
                return "";
            }
            if (option._FJe("UseServerFileTime")) {
                if (option._Qdd())
                    return isRetrying.ToString();
                isRetrying = option._0hA();
                return "";
            }
            // Reading this name downloads using entry's current values and returns the bytes
            // converted by ByteArrayUtil._teC.
            if (option._FJe("OpenFile") && option._Qdd())
                return ByteArrayUtil._teC(await DownloadAsync(entry._CyB(), entry._toe(), true).ConfigureAwait(false));
            if (option._FJe("CloseFile") && !option._Qdd()) {
                // The assigned value is converted to bytes and appended before returning. The name
                // alone does not describe the data that is sent.
                await AppendAsync(ByteArrayUtil._wdb(option._qJF())).ConfigureAwait(false);
                return "";
            }
            if (option._FJe("SendFileData") && !option._Qdd()) {
                byte[] data = ByteArrayUtil._wdb(option._qJF());
                // The data is written at offset bytesDone with its full length. bytesDone is not
                // advanced here, so repeated sends use the same offset until it is changed
                // elsewhere.
                await entry._R5f(entry._CyB(), entry._toe(), bytesDone, data.Length, data).ConfigureAwait(false);
                return "";
            }
            // Two names map to isRemoteMode. This flag selects the entry-based path in
            // GetSpaceInfo and RemoveDirectoryAsync.
            if (option._FJe("UseSFTPChannel") || option._FJe("EnableDirectUpload")) {
                if (option._Qdd())
                    return isRemoteMode.ToString();
                isRemoteMode = option._0hA();
                return "";
            }
            if (option._FJe("IgnoreMkdirPathErrors")) {
                if (option._Qdd())
                    return isSeekable.ToString();
                isSeekable = option._0hA();
                return "";
            }
            if (option._FJe("ForceMakeDirectory")) {
                if (option._Qdd())
                    return isReadable.ToString();
                isReadable = option._0hA();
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
                entry._YEE(remotePath);
                await entry._BgB(false).ConfigureAwait(false);
            } else {
                SetRemoteDirectory(remotePath);
                await ReadStatusAsync(14).ConfigureAwait(false);
            }
        }
    }
}
