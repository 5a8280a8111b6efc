/*
 * These partial-class methods carry out file operations on the session (rename, write at an
 * offset, metadata reads and path expansion) and route channel requests. Most of them resolve the
 * given path first. When it resolves to null, they pass the original string to
 * PrepareDirectoryAsync and return. Results travel through single-element arrays: status[0] is
 * read after callees set it, and a nonzero value stops further steps. For rename and write, any
 * local work sits between a call passing true and a matching call passing false.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

#pragma warning disable 1591

namespace FileTransfer
{
    internal partial class CacheService : SshSession2, ISftpOperations
    {
        private async Task RenameEntryAsync(string sourcePath, string targetPath, int[] status, int overwrite)
        {
            // The unresolved strings are kept so that PrepareDirectoryAsync gets the name as the
            // caller gave it, not the null that ResolvePath returned.
            string originalSource = sourcePath;
            string originalTarget = targetPath;
            sourcePath = ResolvePath(sourcePath);
            targetPath = ResolvePath(targetPath);
            if (sourcePath == null)
            {
                await PrepareDirectoryAsync(originalSource, status).ConfigureAwait(false);
                return;
            }
            if (targetPath == null)
            {
                await PrepareDirectoryAsync(originalTarget, status).ConfigureAwait(false);
                return;
            }
            // The rename is bracketed by a pre-call (true) and the final call below (false); a
            // non-zero status from the pre-call cancels it and skips the final call too. When a
            // local store directory exists, the rename is applied there as well.
            await ExportEntryAsync(GetConnectionId(), GetOwner(), sourcePath, targetPath, overwrite, true, status).ConfigureAwait(false);
            if (status[0] != 0)
                return;
            if (HasDirectory())
            {
                try
                {
                    string nativeSourcePath = ResolveStorePath(sourcePath);
                    string nativeTargetPath = ResolveStorePath(targetPath);
                    // If RenameTo returns false without throwing, status becomes 4 and a message
                    // goes to SetTag. The final ExportEntryAsync still runs and sees that nonzero
                    // status.
                    if (!(new FilePath(nativeSourcePath).RenameTo(new FilePath(nativeTargetPath))))
                    {
                        status[0] = 4;
                        SetTag("Cannot rename file \"" + sourcePath + "\" to \"" + targetPath + "\".");
                    }
                }
                catch (SshException failure)
                {
                    // An SshException from ResolveStorePath or the rename sets status to 2 and
                    // goes to HandleError. Control then falls through to the final call as well.
                    status[0] = 2;
                    await HandleError(failure).ConfigureAwait(false);
                }
            }
            await ExportEntryAsync(GetConnectionId(), GetOwner(), sourcePath, targetPath, overwrite, false, status).ConfigureAwait(false);
        }

        private async Task WriteBytesAsync(byte[] data, string path, int[] status, long offset, CancellationToken token)
        {
            // The payload field is assigned before any check, so it holds data even when the write
            // is rejected below.
            payload = data;
            FileHandle handle = FindTransfer(path);
            // A missing handle, or one that is a listing, sets status to 9 and returns before
            // either CopyEntryChunkAsync call.
            if (handle == null || handle.IsListing())
            {
                status[0] = 9;
                return;
            }
            // For a closed handle, both the pre-call and the local write are skipped, and only the
            // final call with false runs.
            if (!handle.IsClosed())
            {
                if (!handle.CanWrite())
                {
                    status[0] = 9;
                    return;
                }
                await CopyEntryChunkAsync(GetConnectionId(), GetOwner(), path, offset, true, status).ConfigureAwait(false);
                if (status[0] != 0)
                    return;
                try
                {
                    // An IOException here is sent to ReportErrorAsync with code 304. Then status
                    // becomes 4 and the same message is stored through SetTag, and the final call
                    // still follows.
                    handle.WriteData(data, offset);
                }
                catch (IOException error)
                {
                    string errorMessage = "Can't write to file \"" + handle.GetPath() + "\": " + SshException.Describe(error);
                    await ReportErrorAsync(304, errorMessage, token).ConfigureAwait(false);
                    status[0] = 4;
                    SetTag(errorMessage);
                }
            }
            await CopyEntryChunkAsync(GetConnectionId(), GetOwner(), path, offset, false, status).ConfigureAwait(false);
            handle = null;
        }

        private async Task ProcessFileAsync(bool isExisting, string name, int[] status, FileInfoRecord options, int timeout)
        {
            string resolvedPath = null;
            // With isExisting true, the name is looked up as an open transfer and that handle's
            // path is used. Otherwise the name is resolved as a path.
            if (isExisting)
            {
                FileHandle handle = FindTransfer(name);
                if (handle == null)
                {
                    status[0] = 9;
                    return;
                }
                resolvedPath = handle.GetPath();
            }
            else if ((resolvedPath = ResolvePath(name)) == null)
            {
                await PrepareDirectoryAsync(name, status).ConfigureAwait(false);
                return;
            }
            if (HasDirectory())
            {
                try
                {
                    // TryReadMetadata fills options from the store copy, using the listStyle and
                    // secure fields. A false result sets status 2 but does not return.
                    if (!FileHelpers.TryReadMetadata(ResolveStorePath(resolvedPath), options, listStyle, secure))
                    {
                        status[0] = 2;
                    }
                }
                catch (SshException failure)
                {
                    status[0] = 2;
                    await HandleError(failure).ConfigureAwait(false);
                }
            }
            // hostName is cleared before ProcessItemAsync. ApplyListingPermissions then runs on
            // options whatever status holds.
            hostName = "";
            await ProcessItemAsync(GetConnectionId(), GetOwner(), resolvedPath, timeout, options, status).ConfigureAwait(false);
            ApplyListingPermissions(options);
        }

        private async Task CopyFilesAsync(string currentPath, string[] patterns, int[] status, string[] results, int mode)
        {
            // The patterns are joined onto the current path before resolving. For example, a
            // current path and one pattern yield a single combined string that ResolvePath then
            // checks.
            string combinedPath = FileHelpers.CombinePaths(currentPath, patterns);
            currentPath = ResolvePath(combinedPath);
            if (currentPath == null)
            {
                await PrepareDirectoryAsync(combinedPath, status).ConfigureAwait(false);
                return;
            }
            // results[0] gets the resolved path before ProcessEntryAsync, which receives the same
            // array.
            results[0] = currentPath;
            await ProcessEntryAsync(GetConnectionId(), GetOwner(), currentPath, mode, results, status).ConfigureAwait(false);
        }

        private async Task OpenChannelAsync(SshChannel2 request, CancellationToken token)
        {
            // A label equal to username clears it to "". After that, TransferAsync compares labels
            // against an empty string.
            if (StringHelper.AreEqual(username, request.GetLabel()))
                username = "";
            await ForwardSyncAsync(request, token).ConfigureAwait(false);
        }

        private async Task TransferAsync(SshChannel2 request, Packet options, CancellationToken token)
        {
            // A label that differs from username is forwarded with its options. A matching label
            // instead has the options serialized and sent directly through SendPayloadAsync.
            if (!username.Equals(request.GetLabel()))
            {
                await ForwardSyncOptionsAsync(request, options, token).ConfigureAwait(false);
            }
            else
            {
                await SendPayloadAsync(options.ToBytes()).ConfigureAwait(false);
            }
        }

        private async Task ReopenChannelAsync(SshChannel2 request, CancellationToken token)
        {
            // The session is closed before the request is forwarded.
            await CloseAsync().ConfigureAwait(false);
            await ForwardSyncRequestAsync(request, token).ConfigureAwait(false);
        }

        private async Task ListAsync(string sourceFile, string destinationDir, string searchPattern, string excludePattern, bool[] success, bool[] matches, string[] excluded, string filter)
        {
            // resultFiles starts as "". So if host is null or leaves it unchanged while success[0]
            // is true, SetRootPath receives "".
            string[] resultFiles = new string[1] { "" };
            if (host != null)
            {
                await host.EvaluateAsync(GetConnectionId(), sourceFile, destinationDir, searchPattern, excludePattern, success, matches, excluded, resultFiles, filter).ConfigureAwait(false);
            }

            // success[0] is read even when host is null, so its value is then whatever the caller
            // supplied.
            if (success[0])
            {
                SetRootPath(resultFiles[0]);
                SetOwner(sourceFile);
            }
        }
    }
}

#pragma warning restore 1591
