/*
 * Forwards completion, start, output and transfer notifications to errorReporter, and routes
 * channel requests to the UploadSession behind an SshChannel2. Each completion raiser first
 * removes its path from operations, then awaits the reporter only when errorReporter is non-null,
 * so that entry is cleared even with no reporter attached. The channel helpers cast their
 * SshChannel2 argument to UploadSession, so a channel of any other type makes the cast throw
 * before any work is done.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class FileTransferClient : SshSession3, ISftpRequestSender {
        /// <summary>
        /// The path is removed from operations before the reporter is awaited, so it is already
        /// gone even if the handler throws.
        /// </summary>
        public virtual async Task RaiseListDirectoryCompleteAsync(string path, int depth, string filter, string sortOrder, CancellationToken cancelToken) { operations.Remove((object)path); if (errorReporter != null) await errorReporter.FireListDirectoryComplete(path, depth, filter, sortOrder, cancelToken).ConfigureAwait(false); }
        /// <summary>
        /// An ScpSession is stored in the session table under its own label before it is closed;
        /// any other channel is only closed.
        /// </summary>
        public async Task CloseChannelAsync(string key, SshChannel2 request) { if (request is ScpSession) CollectionHelper.Put(GetSessionTable(), request.GetLabel(), request); await ((UploadSession)request).CloseAsync().ConfigureAwait(false); }
        public static async Task ProcessChannelRequestAsync(string key, SshChannel2 request, Packet arguments) { await ((UploadSession)request).ProcessRequestAsync(arguments).ConfigureAwait(false); }
        public static async Task RecoverChannelAsync(SshChannel2 request, Packet arguments) { await ((UploadSession)request).RecoverAsync(arguments).ConfigureAwait(false); }
        public virtual async Task RaiseMakeDirectoryCompleteAsync(string path, int mode, string description, string label, CancellationToken cancelToken) { operations.Remove((object)path); if (errorReporter != null) await errorReporter.FireMakeDirectoryComplete(path, mode, description, label, cancelToken).ConfigureAwait(false); }
        /// <summary>
        /// There is no await in the body, so the options are applied synchronously and the returned
        /// task is already complete; results is filled in place by ApplyOptions.
        /// </summary>
        public static async Task ApplyChannelOptionsAsync(string name, SshChannel2 handler, Packet arguments, bool[] results) => ((UploadSession)handler).ApplyOptions(name, arguments, results);
        public virtual async Task RaiseRemoveDirectoryCompleteAsync(string path, int depth, string pattern, string option, string context, CancellationToken cancelToken) { operations.Remove((object)path); if (errorReporter != null) await errorReporter.FireRemoveDirectoryComplete(path, depth, pattern, option, context, cancelToken).ConfigureAwait(false); }
        /// <summary>
        /// Only sourcePath keys the entry removed from operations; targetPath is passed on to the
        /// reporter but not removed.
        /// </summary>
        public virtual async Task RaiseRenameFileCompleteAsync(string sourcePath, int flags, string sourceName, string targetPath, string targetName, string context, CancellationToken cancelToken) { operations.Remove((object)sourcePath); if (errorReporter != null) await errorReporter.FireRenameFileComplete(sourcePath, flags, sourceName, targetPath, targetName, context, cancelToken).ConfigureAwait(false); }
        public virtual async Task RaiseStartTransferAsync(string path, int chunkSize, string fileName, string destination, string checksum, string[] options, CancellationToken cancelToken) { if (errorReporter != null) await errorReporter.FireStartTransfer(path, chunkSize, fileName, destination, checksum, options, cancelToken).ConfigureAwait(false); }
        /// <summary>
        /// Without a caller token, output events pass the token from GetCancellationToken().
        /// </summary>
        public virtual async Task RaiseStderrAsync(string text, byte[] data) { if (errorReporter != null) await errorReporter.FireStderr(text, data, GetCancellationToken()).ConfigureAwait(false); }
        /// <summary>
        /// Like stderr, this passes the token from GetCancellationToken() because callers supply
        /// none.
        /// </summary>
        public virtual async Task RaiseStdoutAsync(string text, byte[] data) { if (errorReporter != null) await errorReporter.FireStdout(text, data, GetCancellationToken()).ConfigureAwait(false); }
        /// <summary>
        /// This overload builds a one-element results array for the reporter to fill, but the value
        /// it sets is not returned to the caller.
        /// </summary>
        public virtual async Task RaiseTransferAsync(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data) { if (errorReporter != null) { bool[] results = new bool[1]; await errorReporter.FireTransfer(path, id, fileName, destination, checksum, offset, length, data, results, GetCancellationToken()).ConfigureAwait(false); } }
        /// <summary>
        /// The caller supplies both the results array and the token, so whatever the reporter
        /// writes into results is visible to the caller afterwards.
        /// </summary>
        public virtual async Task RaiseTransferAsync(string path, int id, string fileName, string destination, string checksum, long offset, int length, byte[] data, bool[] results, CancellationToken cancelToken) { if (errorReporter != null) await errorReporter.FireTransfer(path, id, fileName, destination, checksum, offset, length, data, results, cancelToken).ConfigureAwait(false); }
        /// <summary>
        /// As with the other completion raisers, the operations entry for path is cleared before
        /// the reporter is called.
        /// </summary>
        public virtual async Task RaiseUpdateFileAttributesCompleteAsync(string path, int attributes, string modifiedTime, string createdTime, string accessedTime, CancellationToken cancelToken) { operations.Remove((object)path); if (errorReporter != null) await errorReporter.FireUpdateFileAttributesComplete(path, attributes, modifiedTime, createdTime, accessedTime, cancelToken).ConfigureAwait(false); }
    }
}
