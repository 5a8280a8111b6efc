/*
 * Serves file requests (remove directory, open, read, close, delete) for one session against a
 * local store, reporting each outcome through status[0], where zero means success. Each path
 * method first maps the request path with ResolvePath; a null result hands the original path to
 * PrepareDirectoryAsync instead. Otherwise a host callback runs twice, first with true and then
 * with false, around the local work, and a nonzero status after the first call skips the rest.
 * OpenFileAsync registers a FileHandle under a name that ReadFileAsync and CloseFileAsync later
 * look up.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
namespace FileTransfer {
internal partial class CacheService : SshSession2, ISftpOperations {
internal async System.Threading.Tasks.Task RemoveDirectoryAsync(string path, int[] status) {
string original;
original = path;
path = ResolvePath(original);
if (path == null) {
await PrepareDirectoryAsync(original, status).ConfigureAwait(false);
return;
}
await ApplyFilterAsync(GetConnectionId(), GetOwner(), path, true, status).ConfigureAwait(false);
if (status[0] != 0) return;
// Without a local directory, only the two callbacks run and the status they leave is kept.
if (HasDirectory()) {
try {
// A false result from Delete sets status 22, which the second callback still sees.
if (!new CertificateModel.FilePath(ResolveStorePath(path)).Delete()) status[0] = 22;
}
catch (SshException error) {
status[0] = 2;
await HandleError(error).ConfigureAwait(false);
}
}
await ApplyFilterAsync(GetConnectionId(), GetOwner(), path, false, status).ConfigureAwait(false);
}
internal async System.Threading.Tasks.Task CloseSessionAsync(int code, string description) {
CloseAllTransfers();
await ForwardErrorAsync(code, description).ConfigureAwait(false);
}
protected internal override async System.Threading.Tasks.Task HandleError(SshException error) {
if (host != null) {
await host.NotifyErrorAsync(GetConnectionId(), error.GetCode(), error.GetMessage()).ConfigureAwait(false);
}
}
internal async System.Threading.Tasks.Task CloseFileAsync(string handleName, int[] status) {
FileHandle handle = FindTransfer(handleName);
if (handle == null) {
status[0] = 9;
return;
}
// The handle is closed before its metadata is sent and before it is removed, so the listing
// reflects the finished file.
handle.Close();
FileInfoRecord info = handle.GetMetadata();
if (info != null) await SendListingAsync(info, status, handle.GetPath()).ConfigureAwait(false);
RemoveTransfer(handle);
await ResolvePathAsync(GetConnectionId(), GetOwner(), handle.GetPath(), handle.GetName(), status).ConfigureAwait(false);
}
internal async System.Threading.Tasks.Task OpenFileAsync(string path, int mode, int flags, FileInfoRecord entry, string[] handleNames, int[] status, System.Threading.CancellationToken token) {
FileHandle handle = null;
// This starts as true so that a failure before the existence check never deletes anything in the
// finally block.
bool existed = true;
try {
string original;
original = path;
path = ResolvePath(original);
if (path == null) {
await PrepareDirectoryAsync(original, status).ConfigureAwait(false);
return;
}
await ProcessBatchAsync(GetConnectionId(), GetOwner(), path, mode, flags, entry, handleNames, true, status).ConfigureAwait(false);
if (status[0] != 0) return;
handle = new FileHandle(path, false);
if (HasDirectory()) {
string storePath;
storePath = ResolveStorePath(path);
handle.SetBasePath(storePath);
existed = new CertificateModel.FilePath(storePath).Exists();
status[0] = handle.Open(mode, flags, entry, listStyle);
if (status[0] == 0) {
// If neither the caller nor the first callback supplied a name, a fresh id is used so the handle
// can be found later.
if (StringHelper.IsEmpty(handleNames[0])) handleNames[0] = NextId();
handle.SetName(handleNames[0]);
}
}
else {
// With no local directory, the handle is still registered, but closed. Reads on it then skip the
// local read and return only what the callback supplies.
handle.MarkClosed();
}
await ProcessBatchAsync(GetConnectionId(), GetOwner(), path, mode, flags, entry, handleNames, false, status).ConfigureAwait(false);
if (status[0] == 0) {
if (!StringHelper.IsEmpty(handleNames[0])) RegisterTransferWithId(handle, handleNames[0]);
else {
RegisterTransfer(handle);
handleNames[0] = handle.GetName();
}
}
}
catch (SshException error) {
status[0] = 4;
SetTag(error.GetMessage());
await ReportErrorAsync(error.GetCode(), error.GetMessage(), token).ConfigureAwait(false);
}
catch (Exception ex) {
string message;
message = "Could not open file: " + SshException.Describe(ex);
SetTag(message);
status[0] = 4;
await ReportErrorAsync(-1, message, token).ConfigureAwait(false);
}
finally {
// On any failure, a file this call created is deleted again, but a file that existed beforehand is
// left in place.
if ((status[0] != 0) && (handle != null)) {
try {
handle.Close();
CertificateModel.FilePath created = new CertificateModel.FilePath(handle.GetBasePath());
if (!existed && created.Exists()) created.Delete();
}
catch (Exception) { }
}
}
}
internal async System.Threading.Tasks.Task<int> ReadFileAsync(string handleName, byte[] buffer, long offset, int length, int[] status, System.Threading.CancellationToken token) {
// payload is reset so that a replacement by CopyEntryAsync can be detected by a reference check
// afterwards.
payload = LicenseChecker.EmptyBuffer;
FileHandle handle = FindTransfer(handleName);
if ((handle == null) || handle.IsListing()) {
status[0] = 9;
return 0;
}
int count;
count = 0;
if (!handle.IsClosed()) {
if (!handle.CanRead()) {
status[0] = 9;
return 0;
}
try {
count = handle.Read(buffer, offset);
// A zero-byte read sets status 1. A short read copies only the bytes read, so reading 100 bytes
// into a 4096-byte buffer gives a 100-byte payload.
if (count == 0) status[0] = 1;
else payload = (count == buffer.Length) ? buffer : StringHelper.CopyRange(buffer, 0, count);
}
catch (System.IO.IOException ex) {
string message;
message = "Can't read from file \"" + handle.GetPath() + "\": " + SshException.Describe(ex);
await ReportErrorAsync(305, message, token).ConfigureAwait(false);
status[0] = 4;
SetTag(message);
}
}
byte[] previous;
previous = payload;
await CopyEntryAsync(GetConnectionId(), GetOwner(), handleName, offset, length, status).ConfigureAwait(false);
// If the callback replaced payload, its bytes overwrite the start of buffer and its length becomes
// the return value. This assumes the buffer is large enough to hold them.
if (previous != payload) {
count = payload.Length;
System.Array.Copy(payload, 0, buffer, 0, count);
}
return count;
}
internal async System.Threading.Tasks.Task DeleteFileAsync(string path, int[] status) {
string original;
original = path;
path = ResolvePath(original);
if (path == null) {
await PrepareDirectoryAsync(original, status).ConfigureAwait(false);
return;
}
await RemoveEntryAsync(GetConnectionId(), GetOwner(), path, true, status).ConfigureAwait(false);
if (status[0] != 0) return;
if (HasDirectory()) {
try {
string storePath;
storePath = ResolveStorePath(path);
CertificateModel.FilePath file = new CertificateModel.FilePath(storePath);
if (!file.Delete()) {
// For an encrypted session, a failed delete is retried once after cancelling any transfer on that
// path, and success there clears the status.
if (encrypted && CancelTransfer(storePath) && file.Delete()) status[0] = 0;
else status[0] = 4;
}
}
catch (SshException error) {
status[0] = 4;
SetTag(error.GetMessage());
await HandleError(error).ConfigureAwait(false);
}
}
await RemoveEntryAsync(GetConnectionId(), GetOwner(), path, false, status).ConfigureAwait(false);
}
}
}
