/*
 * Implements the remote path and session-state operations of the SFTP session: existence checks,
 * path canonicalization, free-space queries, resetting the session to defaults, pausing the
 * connection loop and logging attribute packets. Path requests are built with
 * FileHelpers.CreateRequest, path strings are encoded with GetFilenameEncoding, and each request
 * is sent through ReadBlockAsync with the reply type it expects. The outcome of a request is then
 * judged from the reply's message type and from pendingRequests, where the value 2 marks a failed
 * lookup. ResetSessionAsync clears the same fields that the other methods fill in, such as the
 * space figures, the stream handles and the buffers.
 */
using System;

namespace FileTransfer{
        internal partial class SftpSession2:SshSession3, ISftpRequestSender {
    /// <summary>
    /// Forwards the chunk unchanged to WriteBlockAsync, so the flags array and the data buffer are
    /// shared with that call rather than copied here.
    /// </summary>
    private async System.Threading.Tasks.Task WriteChunkAsync(int handle, string remotePath, string localPath, long offset, int length, byte[] data, bool[] flags) {
        await this.WriteBlockAsync(handle, remotePath, localPath, offset, length, data, flags).ConfigureAwait(false);
    }
    private async System.Threading.Tasks.Task EmptyAsync() {
    }
    private async System.Threading.Tasks.Task VoidAsync() {
    }
    /// <summary>
    /// Reports a path as existing when the properties request succeeds; with isRequired false, a
    /// path that is a file counts as present as well as a directory.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> ExistsAsync(string path) {
        return await this.TryMoveAsync(path, false).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<bool> TryMoveAsync(string path, bool isRequired) {
        // Without a ready connection no request is sent and the answer is simply false.
        if (!this.IsConnectionReady()) return false;
        // A path that does not already begin with the root form is joined onto the host's
        // directory separator first, so relative names are resolved before they are sent.
        if (!path.StartsWith(FileHelpers.ConvertBackslashRoot(this.isWriteEnabled, LicenseChecker.RootPath), StringComparison.Ordinal)) {
            path = FileHelpers.JoinPathForHost(this.isWriteEnabled, this.directorySeparator, path);
        }
        Packet request = FileHelpers.CreateRequest(17);
        request.WriteEncodedString(path, this.GetFilenameEncoding());
        // When RequestCounter is 4 or more, an extra zero uint32 follows the path. FileInfoRecord
        // also parses the reply using RequestCounter, so the request and the parsing must agree on
        // that value.
        if (this.RequestCounter >= 4) {
            request.WriteUInt32(0);
        }
        Packet response = await this.ReadBlockAsync(request, 105, 2, "Get file properties").ConfigureAwait(false);
        // A status-type reply means no attributes came back, and it is read as success unless
        // pendingRequests is 2. For example, a status reply with pendingRequests 0 returns true.
        if (SshSessionBase.ReadMessageType(response) == 101) {
            return !(this.pendingRequests == 2);
        }
        FileInfoRecord info = new FileInfoRecord(response, this.RequestCounter);
        // An attribute reply passes when isRequired is false, when isReadable is false, or when
        // the entry is a directory. For example, with isRequired true, isReadable true and a plain
        // file, the result is false.
        return SshSessionBase.ReadMessageType(response) == 105 && (!isRequired || !this.isReadable || info.IsDirectory);
    }
    /// <summary>
    /// Checks that localDirectory exists on the remote side by going through ExistsAsync.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ProbeAsync() {
        return await this.ExistsAsync(this.localDirectory).ConfigureAwait(false);
    }
    public async System.Threading.Tasks.Task<string> CanonicalizePathAsync(string path) {
        Packet request = FileHelpers.CreateRequest(16);
        request.WriteEncodedString(path, this.GetFilenameEncoding());
        // A single extra byte carrying waitSeconds is appended only for the values 2 and 3; any
        // other value sends the path alone.
        if (this.waitSeconds==2 || this.waitSeconds==3) {
            request.WriteByte((byte)(this.waitSeconds));
        }
        var response = await this.ReadBlockAsync(request, 104, 2, "Canonicalize path").ConfigureAwait(false);
        // pendingRequests equal to 2 marks a failed lookup here, and it is surfaced as
        // SshException 1106 instead of returning a path.
        if (this.pendingRequests == 2) {
            var message = "Cannot resolve path \"" + (path) + "\": path does not exist.";
            throw new SshException(1106, message);
        }
        // The leading uint32 of the reply is skipped before the name is read.
        response.ReadUInt32();
        path=response.ReadEncodedString(this.GetFilenameEncoding());
        // A trailing separator is always ensured, so a reply of "/home/u" comes back as "/home/u"
        // followed by PathSeparator.
        if (!path.EndsWith(SshAlgorithmLists.PathSeparator, StringComparison.Ordinal)) {
            path = path + SshAlgorithmLists.PathSeparator;
        }
        return path;
    }
    /// <summary>
    /// Fills length with available bytes, writeOffset with free bytes and lastOffset with total
    /// bytes. It tries the statvfs extension first and, if that fails, falls back to the
    /// space-available request.
    /// </summary>
    private async System.Threading.Tasks.Task QuerySpaceAsync() {
        Packet request = FileHelpers.CreateRequest(200);
        request.WriteString("statvfs@openssh.com");
        request.WriteString(this.directorySeparator);
        Packet response = new Packet();
        try {
            response = await this.ReadBlockAsync(request, 201, 0, "Statvfs").ConfigureAwait(false);
            long blockSize = response.ReadUInt64();
            response.ReadUInt64();
            long totalBlocks = response.ReadUInt64();
            long freeBlocks = response.ReadUInt64();
            long availableBlocks = response.ReadUInt64();
            response.ReadUInt64();
            response.ReadUInt64();
            response.ReadUInt64();
            response.ReadUInt64();
            response.ReadUInt64();
            response.ReadUInt64();
            // Each figure is a block count times blockSize. For example, blockSize 4096 with
            // availableBlocks 1000 gives a length of 4,096,000.
            this.length = availableBlocks * blockSize;
            this.writeOffset = freeBlocks * blockSize;
            this.lastOffset = totalBlocks * blockSize;
            return;
        } catch (Exception ex) {
            // A failed statvfs request is reported through OnErrorWithTokenAsync, and then control
            // falls through to the second request.
            this.writeOffset = this.lastOffset = 0;
            await this.OnErrorWithTokenAsync(ex.GetHashCode(), SshException.GetErrorMessage(ex), this.GetCancellationToken()).ConfigureAwait(false);
        }
        request = FileHelpers.CreateRequest(200);
        request.WriteString("space-available");
        request.WriteString(this.directorySeparator);
        response = new Packet();
        try {
            response = await this.ReadBlockAsync(request, 201, 0, "Query available space").ConfigureAwait(false);
        } catch (Exception ex) {
            this.writeOffset = this.lastOffset = 0;
            await this.OnErrorWithTokenAsync(ex.GetHashCode(), SshException.GetErrorMessage(ex), this.GetCancellationToken()).ConfigureAwait(false);
            return;
        }
        try {
            long bytesOnDevice = response.ReadUInt64();
            long unusedBytesOnDevice = response.ReadUInt64();
            long bytesAvailableToUser = response.ReadUInt64();
            long unusedBytesAvailableToUser = response.ReadUInt64();
            response.ReadUInt32();
            // Device-wide figures take priority and user figures are used when the device figure
            // is zero. For example, unusedBytesOnDevice 0 with unusedBytesAvailableToUser 500 sets
            // both writeOffset and length to 500.
            this.writeOffset = unusedBytesOnDevice > 0 ? unusedBytesOnDevice : unusedBytesAvailableToUser;
            this.length = unusedBytesAvailableToUser > 0 ? unusedBytesAvailableToUser : this.writeOffset;
            this.lastOffset = bytesOnDevice > 0 ? bytesOnDevice : bytesAvailableToUser;
        } catch (Exception) {
            this.writeOffset = this.lastOffset = 0;
        }
    }
    /// <summary>
    /// Returns every field to its starting value, closes any open control and data streams, and
    /// then re-applies the default options.
    /// </summary>
    private async System.Threading.Tasks.Task ResetSessionAsync() {
        this.RequestCounter=0;
        this.protocolVersion=3;
        this.transferMode=0;
        this.isAborted=false;
        this.isClosing=false;
        this.isPaused=false;
        this.pendingRequests=0;
        this.errorCount=0;
        this.connectionState=0;
        this.currentTransfer=null;
        this.isNotifyEnabled=true;
        this.directorySeparator="";
        this.localDirectory="";
        this.remoteDirectory="";
        this.currentFileName="";
        this.preserveTimes=true;
        this.bytesDone=0;
        this.bytesTotal=0;
        this.maxPacketSize = 0;
        this.length=0;
        this.writeOffset=0;
        this.lastOffset=0;
        this.lengthBuffer=null;
        this.readCursor=0;
        this.bufferEnd=0;
        this.sendBuffer=null;
        this.pendingBytes=0;
        this.outgoingPacket=new CertificateModel.AlgorithmList();
        this.retryCount=0;
        this.requestId=0;
        this.requestBuffer.Clear();
        this.emptyBytes=LicenseChecker.EmptyValue;
        this.cachedInfo=null;
        this.handleText="";
        this.responsePacket=new CertificateModel.AlgorithmList();
        this.isTracing=false;
        this.isWriteEnabled=false;
        this.useUtf8=true;
        this.isReadingAhead=false;
        this.maxOutstanding=32;
        this.remoteEncodedPath=LicenseChecker.DefaultRemoteEncodedPath;
        this.localEncodedPath=LicenseChecker.DefaultLocalEncodedPath;
        this.isCompressed=false;
        this.isVersionNegotiated=true;
        this.connectionCount=1;
        this.scratchPacket=new CertificateModel.AlgorithmList();
        this.retryLimit=5;
        this.waitSeconds=1;
        this.supportedExtensions=new string[0];
        this.lastCommand="";
        // Close failures with an IOException are ignored so the reset can finish, and the stream
        // reference is cleared in either case.
        if (this.controlStream!=null) {
            try {
                this.controlStream.Close();
            } catch (System.IO.IOException) {
            }
            this.controlStream=null;
        }
        if (this.dataStream!=null) {
            try {
                this.dataStream.Close();
            } catch (System.IO.IOException) {
            }
            this.dataStream=null;
        }
        // The four-byte length buffer is recreated only after the streams are closed, replacing
        // the null that was set earlier in the reset.
        this.lengthBuffer=new byte[4];
        this.SetFirstOption(true);
        this.SetSecondOption(true);
        this.SetBufferSize(32 * 1024);
        this.SetCharset("UTF-8");
        this.SetMaxQueueSize(1024 * 1024);
    }
    /// <summary>
    /// Sets isPaused once under syncRoot and wakes any waiters. A second caller that finds isPaused
    /// already set returns at once.
    /// </summary>
    private async System.Threading.Tasks.Task ConnectLoopAsync() {
        if (!this.IsConnectionReady()) return;
        bool notTerminal = !this.IsTerminal();
        lock (this.syncRoot) {
            if (this.isPaused) return;
            this.isPaused = true;
            CollectionHelper.NotifyAll(this.syncRoot);
        }
        // In the non-terminal case, a final read is performed and completed instead of waiting.
        if (notTerminal) {
            await this.ReadBaseAsync().ConfigureAwait(false);
            await this.CompleteReadAsync(false, false).ConfigureAwait(false);
            return;
        }
        // No wait happens on the owner context. Any other caller loops until connectionState
        // differs from the value captured before the loop.
        if (ReferenceEquals(CollectionHelper.GetCurrentContext(), this.GetOwnerContext())) return;
        int savedMode = this.connectionState;
        while (this.connectionState == savedMode) {
            await this.WaitForStateChangeAsync().ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Attribute packets are logged only when the protocol minor is above 1, and minor values above
    /// 2 change the formatting.
    /// </summary>
    private async System.Threading.Tasks.Task InfoAsync(Packet attributes, bool verbose) {
        if (this.GetProtocolMinor() <= 1) return;
        await this.ReportStatusAsync(this.GetProtocolMinor(), FormatPacketLog(attributes, verbose, this.GetProtocolMinor() > 2, this.GetIsPasswordAuth()), "Info", this.GetCancellationToken()).ConfigureAwait(false);
    }
}
}
