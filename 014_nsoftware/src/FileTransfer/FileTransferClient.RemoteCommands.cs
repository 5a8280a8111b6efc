/*
 * Public async entry points of the file transfer client: each checks the active channel type,
 * validates required settings and hands the request to WaitForOperationAsync with an operation
 * code. It returns that operation's text when a result is wanted. Channel type 3 uses the SFTP
 * channel, 2 the SCP channel, and 0 and 1 take commands, with 1 going through the shell channel.
 * DispatchItemsAsync differs: it processes pending packets, then walks the active sessions to
 * finalize finished ones and drop spent SCP sessions.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer {
internal partial class FileTransferClient : SshSession3, ISftpRequestSender {
public async Task<string> CreateFileTextAsync(string remoteFile)
{
RequireChannelType(3);
// Only a zero-length name is rejected here, whereas the download paths test with
// StringHelper.IsEmpty.
if(remoteFile.Length == 0)
throw new SshException(1107, "You must set RemoteFile before attempting a download or upload.");
// The query operation yields the server's text, while CreateFileAsync runs CreateFileOp and
// discards any result.
return (await WaitForOperationAsync(CreateFileQueryOp, remoteFile).ConfigureAwait(false));
}
public async Task CreateFileAsync(string remoteFile)
{
RequireChannelType(3);
if(remoteFile.Length == 0)
throw new SshException(1107, "You must set RemoteFile before attempting a download or upload.");
await WaitForOperationAsync(CreateFileOp, remoteFile).ConfigureAwait(false);
}
public async Task<string> DeleteFileTextAsync(string remotePath)
{
RequireChannelType(3);
// Unlike the create methods, deletion has no empty-path check, so the path goes straight to the
// operation.
return (await WaitForOperationAsync(DeleteFileQueryOp, remotePath).ConfigureAwait(false));
}
public async Task DeleteFileAsync(string remotePath)
{
RequireChannelType(3);
await WaitForOperationAsync(DeleteFileOp, remotePath).ConfigureAwait(false);
}
public async Task DispatchItemsAsync()
{
// A packet failure is captured rather than rethrown, so its code and message can be stamped on
// each session before finalization.
SshException failure = null;
try
{
await ProcessPacketAsync(0).ConfigureAwait(false);
}
catch(SshException ex)
{
failure = ex;
}
Hashtable items = GetSessionTable();
AlgorithmList removals = new AlgorithmList();
// Keys come from activeSessions but values come from the session table, so a key absent from that
// table yields a null item, which every branch skips.
IEnumerator enumerator = CollectionHelper.GetKeyEnumerator(activeSessions);
while(enumerator.MoveNext())
{
string key = (string)enumerator.Current;
UploadSession item = (UploadSession)CollectionHelper.GetValue(items, key);
if(failure != null && item != null)
item.SetStatus(failure.GetErrorCode(), failure.GetErrorMessage());
if(item is CommandSession)
{
// Command sessions finalize only once completed and attempted at least once.
if(item != null && item.IsCompleted() && item.GetAttempts() != 0)
await item.FinalizeAsync().ConfigureAwait(false);
}
else if(item is TerminalSession)
{
if(item != null && item.IsCompleted())
await item.FinalizeAsync().ConfigureAwait(false);
}
else if(item is ScpSession)
{
if(item != null && item.IsCompleted())
{
await item.FinalizeAsync().ConfigureAwait(false);
// An SCP session is dropped only if finalizing left it disposed and not started.
if(item.IsDisposed() && !item.IsStarted())
removals.Add(item.GetLabel());
}
}
else if(item is SftpSession && item != null && !item.IsDisposed())
{
await item.FinalizeAsync().ConfigureAwait(false);
}
}
// Removal waits until the walk ends, so the collection being enumerated is not changed mid-walk.
for (int index = removals.Count - 1; index >= 0; index--)
{
activeSessions.Remove(removals[index]);
}
}
public async Task<string> DownloadWithResultAsync()
{
ValidateChannelTypes(2, 3);
if(channelType == 2)
{
// SCP needs a destination, either a stream or a local path; a missing setting is reported through
// the error callback and returns empty text rather than throwing as the SFTP branch does.
if(scpChannel.GetFileStream() == null && StringHelper.IsEmpty(scpChannel.GetLocalPath()))
{
await OnErrorWithTokenAsync(1101, "You must set LocalFile or DownloadStream before attempting to download.", GetCancellationToken()).ConfigureAwait(false);
return "";
}
if(StringHelper.IsEmpty(scpChannel.GetRemoteName()) && StringHelper.IsEmpty(scpChannel.GetRemoteDirectory()))
{
await OnErrorWithTokenAsync(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.", GetCancellationToken()).ConfigureAwait(false);
return "";
}
// Code 6 is the text-returning SCP download, while DownloadAsync uses code 5.
return (await WaitForOperationAsync(6, null).ConfigureAwait(false));
}
else if(channelType == 3)
{
if(StringHelper.IsEmpty(sftpChannel.GetTargetName()))
throw new SshException(1107, "You must set RemoteFile before attempting a download or upload.");
return (await WaitForOperationAsync(SftpDownloadQueryOp, null).ConfigureAwait(false));
}
return "";
}
public async Task DownloadAsync()
{
ValidateChannelTypes(2, 3);
if(channelType == 2)
{
if(scpChannel.GetFileStream() == null && StringHelper.IsEmpty(scpChannel.GetLocalPath()))
{
await OnErrorWithTokenAsync(1101, "You must set LocalFile or DownloadStream before attempting to download.", GetCancellationToken()).ConfigureAwait(false);
return;
}
if(StringHelper.IsEmpty(scpChannel.GetRemoteName()) && StringHelper.IsEmpty(scpChannel.GetRemoteDirectory()))
{
await OnErrorWithTokenAsync(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.", GetCancellationToken()).ConfigureAwait(false);
return;
}
await WaitForOperationAsync(5, null).ConfigureAwait(false);
}
else if(channelType == 3)
{
if(StringHelper.IsEmpty(sftpChannel.GetTargetName()))
throw new SshException(1107, "You must set RemoteFile before attempting a download or upload.");
await WaitForOperationAsync(SftpDownloadOp, null).ConfigureAwait(false);
}
}
public async Task<string> SendCommandAsync(string command)
{
ValidateChannelTypes(0, 1);
if(StringHelper.IsEmpty(command))
{
// An empty command returns empty text without starting any operation.
return "";
}
if(channelType == 0)
{
return (await WaitForOperationAsync(2, command).ConfigureAwait(false));
}
else if(channelType == 1)
{
string result = await WaitForOperationAsync(4, command).ConfigureAwait(false);
// Shell input is cleared after each command, so the next call starts with no leftover input.
shellChannel.SetInputText("");
shellChannel.SetInputBuffer(null);
return result;
}
else
{
return "";
}
}
}
}
