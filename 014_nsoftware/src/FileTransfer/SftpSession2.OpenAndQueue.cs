/*
 * Opens remote directories and files over SFTP, builds transfer records for queued path pairs, and
 * reads symbolic link targets. When isRemoteMode is set, directory and file opens are handed to
 * entry; otherwise a request packet is built, sent through ReadBlockAsync expecting reply type 102
 * (104 for links), and the handle blob is read from the reply. ProcessUploadQueueAsync drains
 * scratchPacket two items at a time, calling CreateEntryAsync and RenameAsync for each pair. An
 * SshException on one pair goes to ExecuteCommandAsync and the loop moves on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CertificateModel;

#pragma warning disable CS1591


namespace FileTransfer {
    internal partial class SftpSession2:SshSession3,ISftpRequestSender{
        private async Task OpenDirectoryAsync(string path) {
            if (isRemoteMode) {
                await entry.BeginOpenDirectoryAsync(path).ConfigureAwait(false);
                return;
            }
            // Request type 11 carries only the path; the returned handle replaces whatever
            // emptyBytes held before.
            Packet request=FileHelpers.CreateRequest(11);
            request.WriteString(path,GetCharset());
            Packet reply=await ReadBlockAsync(request,102,0,"Open remote directory").ConfigureAwait(false);
            emptyBytes=reply.ReadBlob();
        }

        private async Task<byte[]> OpenFileAsync(string directoryPath,string fileName,bool isText) {
            if (isRemoteMode) {
                return await entry.OpenFileHandleAsync(directoryPath,fileName,isText).ConfigureAwait(false);
            }
            // Mode 4 is used for text opens and 3 otherwise, always from offset zero.
            Packet request=FileHelpers.CreateOpenRequest(directoryPath,fileName,isText ? 4 : 3,0L,RequestCounter,transferMode,isTracing,isWriteEnabled,LicenseChecker._5hC,GetCharset());
            Packet reply=await ReadBlockAsync(request,102,0,"Open remote file").ConfigureAwait(false);
            return reply.ReadBlob();
        }

        private async Task<TransferRequest> CreateEntryAsync(string remoteFileName,long offset) {
            string message="";
            // An empty name is rejected with code 1107 before any packet is sent.
            if (remoteFileName.Length==0) {
                message="You must set RemoteFile before attempting a download or upload.";
                throw new SshException(1107,message);
            }
            FileInfoRecord attributes=null;
            // Attributes are fetched in state 3 unconditionally, and in state 5 only if
            // ExistsAsync finds the file, so a missing file leaves attributes null.
            bool hasAttributes=connectionState==3;
            if ((!hasAttributes)) {
                if (connectionState==5) {
                    hasAttributes=await ExistsAsync(remoteFileName).ConfigureAwait(false);
                }
            }
            if (hasAttributes) {
                attributes=await GetItemAsync(remoteFileName,false).ConfigureAwait(false);
            }
            // connectionState itself is passed as the open mode here, where OpenFileAsync passes 3
            // or 4.
            Packet request=FileHelpers.CreateOpenRequest(directorySeparator,remoteFileName,connectionState,offset,RequestCounter,transferMode,isTracing,isWriteEnabled,LicenseChecker._5hC,GetCharset());
            Packet reply=await ReadBlockAsync(request,102,0,"Open remote file").ConfigureAwait(false);
            TransferRequest transfer=new TransferRequest(remoteFileName,reply.ReadBlob());
            // In state 5 with attributes, the start byte is the existing size: a 500-byte remote
            // file starts at 500 whatever offset was given; otherwise the caller's offset is used.
            if ((connectionState==5 && attributes!=null)) transfer.SetStartByte(attributes.FileSize); else transfer.SetStartByte(offset);
            transfer.ResumeOffset=bytesTotal;
            // Without attributes, these four fields keep whatever the constructor set.
            if (!(attributes==null)) {
                transfer.SetOffset(attributes.FileSize);
                transfer.SetTotalLength(attributes.ChangeTime);
                transfer.SetChunkSize(attributes.ModifiedTime);
                transfer.SetMaxChunk(attributes.AccessTime);
            }
            return transfer;
        }

        private async Task ProcessUploadQueueAsync(AlgorithmList results) {
            // Items are consumed in pairs, so with five queued entries two pairs run and one item
            // stays behind; the loop also stops once results reaches retryLimit.
            while (scratchPacket.Count>=2 && results.Count<retryLimit) {
                if (!IsConnected()) throw new SshException(32000,"Connection closed unexpectedly.");
                string localPath=(string)scratchPacket[0];
                string remotePath=(string)scratchPacket[1];
                // Removing index 0 twice drops both items of the pair just read.
                scratchPacket.RemoveAt(0);
                scratchPacket.RemoveAt(0);
                try {
                    TransferRequest currentFile=null;
                    if (connectionState==3) {
                        currentFile=await CreateEntryAsync(localPath,0L).ConfigureAwait(false);
                        currentFile.BeginDownload(remotePath,isTracing);
                        await RenameAsync(1,currentFile.GetFilePath(),currentFile.GetLocalFile()).ConfigureAwait(false);
                    }
                    else {
                        long[] offsets=new long[1];
                        LocalFileStream localStream=null;
                        try {
                            // OpenForUpload fills offsets[0], which then becomes the transfer
                            // offset.
                            localStream=TransferRequest.OpenForUpload(remotePath,offsets,0L);
                            currentFile=await CreateEntryAsync(localPath,0L).ConfigureAwait(false);
                            (currentFile).SetTransferTarget(remotePath,localStream,true);
                            (currentFile).SetOffset(offsets[0]);
                            await RenameAsync(0,currentFile.GetFilePath(),currentFile.GetLocalFile()).ConfigureAwait(false);
                        }
                        catch ( SshException error) {
                            // The local stream is closed before rethrowing; an IOException from
                            // Close is ignored so the original error surfaces.
                            if (!(localStream==null)) {
                                try {
                                    localStream.Close();
                                }
                                catch ( IOException) {
                                }
                            }
                            throw error;
                        }
                        offsets=null;
                        localStream=null;
                    }
                    if (!(currentFile==null)) results.Add(currentFile);
                }
                catch ( SshException caughtError) {
                    // Only SshException is handled here; the pair's code, message and both paths
                    // are passed on and the next pair is tried.
                    await ExecuteCommandAsync(caughtError.GetCode(),caughtError.GetMessage(),remotePath,localPath).ConfigureAwait(false);
                }
            }
        }

        private async Task<string> ReadTextAsync(string linkPath) {
            Packet request;
            // Versions below 3 fail with 1103, the version number appended to the message.
            if (RequestCounter<3)  throw new SshException(1103,"Not supported for SFTP version " + (RequestCounter).ToString()); else {
                request=FileHelpers.CreateRequest(19);
            }
            request.WriteString(linkPath,GetCharset());
            Packet reply=await ReadBlockAsync(request,104,5,"Read link.").ConfigureAwait(false);
            // A pendingRequests value of 5 after the read is reported as a missing link target
            // with code 1106.
            if (pendingRequests==5) {
                string message="Cannot resolve symbol link \"" + linkPath + "\": link target does not exist.";
                throw new SshException(1106,message);
            }
            // The leading integer is skipped and the first string is taken as the link target.
            reply.ReadInt32();
            linkPath=reply.ReadString(GetCharset());
            return linkPath;
        }
    }
}
