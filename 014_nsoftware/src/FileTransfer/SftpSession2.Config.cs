/*
 * Handles configuration options and a few remote operations for an SFTP session. ConfigAsync
 * checks an OptionReader's name against a fixed chain of names, and the first match wins. Most
 * names either report a stored value as a string or store a new one and return an empty string.
 * Some names trigger async work through entry, ReadStatusAsync or the download and append helpers.
 * Names that match nothing are passed to ResolveBaseAsync. The remaining methods copy their
 * arguments into session fields before calling ReadStatusAsync with a code, except
 * RemoveDirectoryAsync when isRemoteMode is set.
 */
using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class SftpSession2 : SshSession3, ISftpRequestSender {
        /// <summary>
        /// Each branch tests IsQuery: a query returns the current value via ToString, so booleans
        /// come back as "True" or "False", and a set returns "". When a name is handled in only one
        /// direction, the other direction skips that branch and continues down the chain, usually
        /// ending at ResolveBaseAsync.
        /// </summary>
        public async Task<string> ConfigAsync(OptionReader option) {
            // handleText is returned as stored, with no formatting or null substitution.
            if (option.Is("FileTimeFormat")) {
                if (option.IsQuery())
                    return handleText;
                handleText = option.GetValue();
                return "";
            }
            if (option.Is("TransferMode")) {
                if (option.IsQuery())
                    return GetTransferMode().ToString();
                // GetInt parses the value before SetTransferMode sees it, so the setter receives
                // an int rather than the raw text.
                SetTransferMode(option.GetInt());
                return "";
            }
            // The stored flag is the inverse of the option: setting "True" calls
            // SetNotifyEnabled(false), and the query negates it again, so it reads back "True".
            if (option.Is("DisableRealPath")) {
                if (option.IsQuery())
                    return (!IsNotifyEnabled()).ToString();
                SetNotifyEnabled(!option.GetBool());
                return "";
            }
            if (option.Is("MaxFileData")) {
                if (option.IsQuery())
                    return GetBufferSize().ToString();
                SetBufferSize(option.GetInt());
                return "";
            }
            if (option.Is("ProtocolVersion")) {
                if (option.IsQuery())
                    return protocolVersion.ToString();
                protocolVersion = option.GetInt();
                return "";
            }
            if (option.Is("IgnoreFileMaskCasing")) {
                if (option.IsQuery())
                    return GetPreserveTimes().ToString();
                SetPreserveTimes(option.GetBool());
                return "";
            }
            // StartByte and TransferredDataLimit use GetLong rather than GetInt, so they accept
            // values above the int range through SetBytesDone and SetBytesTotal.
            if (option.Is("StartByte")) {
                if (option.IsQuery())
                    return GetBytesDone().ToString();
                SetBytesDone(option.GetLong());
                return "";
            }
            if (option.Is("TransferredDataLimit")) {
                if (option.IsQuery())
                    return GetBytesTotal().ToString();
                SetBytesTotal(option.GetLong());
                return "";
            }
            if (option.Is("ResetRemotePath")) {
                if (option.IsQuery())
                    return directorySeparator;
                SetDirectorySeparator(option.GetValue());
                return "";
            }
            // LocalEOL and ServerEOL go through the local and remote path accessors, and a null
            // path reads back as "", so these queries never return null.
            if (option.Is("LocalEOL")) {
                if (option.IsQuery())
                    return GetLocalPath() ?? "";
                SetLocalPath(option.GetValue());
                return "";
            }
            if (option.Is("ServerEOL")) {
                if (option.IsQuery())
                    return GetRemotePath() ?? "";
                SetRemotePath(option.GetValue());
                return "";
            }
            if (option.Is("RealTimeUpload")) {
                if (option.IsQuery())
                    return isCompressed.ToString();
                isCompressed = option.GetBool();
                return "";
            }
            if (option.Is("CheckInterrupt")) {
                if (option.IsQuery())
                    return isVersionNegotiated.ToString();
                isVersionNegotiated = option.GetBool();
                return "";
            }
            if (option.Is("RealTimeUploadAgeLimit")) {
                if (option.IsQuery())
                    return connectionCount.ToString();
                connectionCount = option.GetInt();
                return "";
            }
            // On set, SplitList breaks the value on commas into supportedExtensions. On query, the
            // list is joined again with "," to form a single string.
            if (option.Is("IgnoreEntries")) {
                if (option.IsQuery())
                    return ByteArrayUtil.Join(supportedExtensions, ",");
                supportedExtensions = ByteArrayUtil.SplitList(option.GetValue(), ",", true, false);
                return "";
            }
            if (option.Is("SimultaneousTransferLimit")) {
                if (option.IsQuery())
                    return retryLimit.ToString();
                retryLimit = option.GetInt();
                return "";
            }
            // Query only: a set of NegotiatedProtocolVersion does not match here and falls through
            // toward ResolveBaseAsync.
            if (option.Is("NegotiatedProtocolVersion") && option.IsQuery())
                return RequestCounter.ToString();
            if (option.Is("RealPathControlFlag")) {
                if (option.IsQuery())
                    return waitSeconds.ToString();
                waitSeconds = option.GetInt();
                return "";
            }
            if (option.Is("AllowBackslashInName")) {
                if (option.IsQuery())
                    return isWriteEnabled.ToString();
                isWriteEnabled = option.GetBool();
                return "";
            }
            // ReadLink and SendSFTPPacket are set only, and they return the helper's result rather
            // than "". Their queries fall through.
            if (option.Is("ReadLink") && !option.IsQuery())
                return await ReadTextAsync(option.GetValue()).ConfigureAwait(false);
            if (option.Is("SendSFTPPacket") && !option.IsQuery())
                return await ResolvePathAsync(option.GetValue()).ConfigureAwait(false);
            if (option.Is("AsyncTransfer")) {
                if (option.IsQuery())
                    return useUtf8.ToString();
                useUtf8 = option.GetBool();
                return "";
            }
            if (option.Is("PreserveFileTime")) {
                if (option.IsQuery())
                    return isReadingAhead.ToString();
                isReadingAhead = option.GetBool();
                return "";
            }
            if (option.Is("MaxOutstandingPackets")) {
                if (option.IsQuery())
                    return maxOutstanding.ToString();
                maxOutstanding = option.GetInt();
                return "";
            }
            if (option.Is("FileMaskDelimiter")) {
                if (option.IsQuery())
                    return lastCommand;
                lastCommand = option.GetValue();
                return "";
            }
            if (option.Is("ExcludeFileMask")) {
                if (option.IsQuery())
                    return pendingCommand;
                pendingCommand = option.GetValue();
                return "";
            }
            // The query runs ReadStatusAsync(15) and returns "True" whenever that call completes
            // without throwing.
            if (option.Is("CheckFileHash") && option.IsQuery()) {
                await ReadStatusAsync(15).ConfigureAwait(false);
                return "True";
            }
            // FreeSpace and TotalSpace return cached fields. The GetSpaceInfo branch below assigns
            // these fields from entry when isRemoteMode is true, so querying it first gives values
            // from that query.
            if (option.Is("FreeSpace") && option.IsQuery())
                return writeOffset.ToString();
            if (option.Is("TotalSpace") && option.IsQuery())
                return lastOffset.ToString();
            if (option.Is("GetSpaceInfo") && option.IsQuery()) {
                // isRemoteMode picks the source: entry's file-system query fills length,
                // writeOffset and lastOffset, otherwise ReadStatusAsync(16) runs. Both paths
                // return "".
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
            if (option.Is("GetSymLinkAttrs")) {
                if (option.IsQuery())
                    return isDirty.ToString();
                // Setting the value it already holds is a no-op. A real change also sets
                // cachedInfo to null.
                if (isDirty == option.GetBool())
                    return "";
                isDirty = option.GetBool();
                cachedInfo = null;
                return "";
            }
            if (option.Is("NormalizeRemotePath")) {
                if (option.IsQuery())
                    return directoryMode.ToString();
                directoryMode = option.GetBool();
                return "";
            }
            // Each Attr query reads one field of defaultAttributes. When it is null, text fields
            // return "" and numeric fields (AttrFileType, AttrLinkCount, AttrPermission) return
            // "-1".
            if (option.Is("AttrAccessTime") && option.IsQuery())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes.ModifiedTime);
            if (option.Is("AttrCreationTime") && option.IsQuery())
                return defaultAttributes == null ? "" : FormatTimestamp(defaultAttributes.AccessTime);
            if (option.Is("AttrFileType") && option.IsQuery())
                return defaultAttributes != null ? defaultAttributes.Revision.ToString() : "-1";
            if (option.Is("AttrGroupId") && option.IsQuery())
                return defaultAttributes == null ? "" : defaultAttributes.GroupName;
            if (option.Is("AttrLinkCount") && option.IsQuery())
                return defaultAttributes != null ? defaultAttributes.ExtraFlags.ToString() : "-1";
            if (option.Is("AttrOwnerId") && option.IsQuery())
                return defaultAttributes == null ? "" : defaultAttributes.OwnerName;
            if (option.Is("AttrPermission") && option.IsQuery())
                return defaultAttributes != null ? defaultAttributes.Mode.ToString() : "-1";
            // Both names share sftpServerLookupScript, so setting either one changes what both
            // report.
            if (option.Is("SftpServerExec") || option.Is("ExecFallbackCommand")) {
                if (option.IsQuery())
                    return sftpServerLookupScript;
                sftpServerLookupScript = option.GetValue();
                return "";
            }
            if (option.Is("UseFxpStat")) {
                if (option.IsQuery())
                    return isChecksumEnabled.ToString();
                isChecksumEnabled = option.GetBool();
                return "";
            }
            if (option.Is("UseServerFileTime")) {
                if (option.IsQuery())
                    return isRetrying.ToString();
                isRetrying = option.GetBool();
                return "";
            }
            // Reading this name downloads using entry's current values and returns the bytes
            // converted by ByteArrayUtil.ToHexString.
            if (option.Is("OpenFile") && option.IsQuery())
                return ByteArrayUtil.ToHexString(await DownloadAsync(entry.GetBasePath(), entry.GetTargetName(), true).ConfigureAwait(false));
            // The value is decoded from hex before AppendAsync, so "0A0B" appends two bytes.
            if (option.Is("CloseFile") && !option.IsQuery()) {
                await AppendAsync(ByteArrayUtil.FromHex(option.GetValue())).ConfigureAwait(false);
                return "";
            }
            // The hex value is decoded and written through entry to its base path and target name
            // at offset bytesDone. The byte count is data.Length, so "0A0B" writes 2 bytes.
            if (option.Is("SendFileData") && !option.IsQuery()) {
                byte[] data = ByteArrayUtil.FromHex(option.GetValue());
                // entry.GetBasePath and entry.GetTargetName are read at call time, so they must
                // already hold the intended target.
                await entry.BeginWriteAsync(entry.GetBasePath(), entry.GetTargetName(), bytesDone, data.Length, data).ConfigureAwait(false);
                return "";
            }
            // Both names share isRemoteMode, which also steers the GetSpaceInfo branch and
            // RemoveDirectoryAsync.
            if (option.Is("UseSFTPChannel") || option.Is("EnableDirectUpload")) {
                if (option.IsQuery())
                    return isRemoteMode.ToString();
                isRemoteMode = option.GetBool();
                return "";
            }
            if (option.Is("IgnoreMkdirPathErrors")) {
                if (option.IsQuery())
                    return isSeekable.ToString();
                isSeekable = option.GetBool();
                return "";
            }
            if (option.Is("ForceMakeDirectory")) {
                if (option.IsQuery())
                    return isReadable.ToString();
                isReadable = option.GetBool();
                return "";
            }
            // Unmatched names, and names used in an unhandled direction, get ResolveBaseAsync's
            // answer for the same option.
            return await ResolveBaseAsync(option).ConfigureAwait(false);
        }

        /// <summary>
        /// ReadStatusAsync receives only a code, so the path, position and length are placed in
        /// fields first and stay set after the call.
        /// </summary>
        public async Task ReadRangeAsync(string remotePath, long position, long length) {
            // Assigning before the await is required, because the values are read from these
            // fields rather than passed to ReadStatusAsync.
            serverSoftware = remotePath;
            localSize = position;
            localOffsetStart = length;
            await ReadStatusAsync(28).ConfigureAwait(false);
        }

        /// <summary>
        /// As with ReadRangeAsync, the path goes into serverSoftware before ReadStatusAsync(27)
        /// runs.
        /// </summary>
        public async Task DeleteFileAsync(string remotePath) {
            serverSoftware = remotePath;
            await ReadStatusAsync(27).ConfigureAwait(false);
        }

        /// <summary>
        /// With isRemoteMode set, the path becomes entry's target name and entry._BgB(false) runs.
        /// Otherwise the path is stored by SetRemoteDirectory and ReadStatusAsync(14) runs.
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
