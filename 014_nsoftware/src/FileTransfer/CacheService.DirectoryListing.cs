/*
 * Creates directories, opens directory listings and steps through their entries for the SFTP
 * session. Each method reports its outcome in the first slot of the int array o, where zero means
 * success, and hands results back through the first slot of a string array. Creation and listing
 * resolve the path first and defer to PrepareDirectoryAsync when it resolves to null. Their work
 * sits between a before call (flag true) and an after call (flag false), and they stop early when
 * the before call leaves a nonzero code. A listing is registered as a transfer and its name is
 * returned, and NextListingEntryAsync looks up a transfer by the string it receives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using CertificateModel;

#pragma warning disable  // Disable all warnings

namespace FileTransfer
{
    internal partial class CacheService : SshSession2, ISftpOperations
    {
        /// <summary>
        /// Shared empty array that resets the extensions before and after a listing.
        /// </summary>
        private static readonly string[] EmptyPaths = new string[0];

        private async Task MakeDirectoryAsync(string e, int[] o, FileInfoRecord @as, CancellationToken by)
        {
            string ce = ResolvePath(e);
            if (ce == null)
            {
                await PrepareDirectoryAsync(e, o).ConfigureAwait(false);
                return;
            }
            // A nonzero code left by this before call stops creation, so the closing after call is
            // skipped too.
            await WriteEntryAsync(GetConnectionId(), GetOwner(), ce, @as, true, o).ConfigureAwait(false);
            if (o[0] != 0)
            {
                return;
            }
            // Without a directory, the before and after calls still run but nothing is created.
            if (HasDirectory())
            {
                try
                {
                    if (!new FilePath(ResolveStorePath(ce)).CreateDirectory())
                    {
                        // The creation failure is recorded with code 4, but SetStatAsync still runs
                        // for the path.
                        o[0] = 4;
                        SetTag("Cannot create directory \"" + ce + "\".");
                    }
                    await SetStatAsync(ce, false, @as, o, by).ConfigureAwait(false);
                }
                catch (Exception @if)
                {
                    string @in = "Could not create directory \"" + ce + "\": " + SshException.DescribeException(@if);
                    // An exception sets code 2 and raises error 2002, then still falls through to
                    // the after call.
                    o[0] = 2;
                    await FireErrorAsync(2002, @in, by).ConfigureAwait(false);
                }
            }
            // Runs after success or failure, so it sees whatever code o[0] holds.
            await WriteEntryAsync(GetConnectionId(), GetOwner(), ce, @as, false, o).ConfigureAwait(false);
        }

        private async Task ListDirectoryAsync(string e, int[] o, string[] @as, CancellationToken by)
        {
            try
            {
                string ce = ResolvePath(e);
                if (ce == null)
                {
                    await PrepareDirectoryAsync(e, o).ConfigureAwait(false);
                    return;
                }
                SetExtensions(EmptyPaths);
                await ApplyFilterCheckAsync(GetConnectionId(), GetOwner(), ce, true, o).ConfigureAwait(false);
                if (o[0] != 0)
                {
                    return;
                }
                FileHandle @do = new FileHandle(ce, true);
                if (HasDirectory())
                {
                    string @if = ResolveStorePath(ce);
                    @do.SetBasePath(@if);
                    // The open result becomes the status, and the after check below still runs
                    // with it.
                    o[0] = @do.Open(0, allowPassive ? 0 : 1, null, listStyle);
                }
                else
                {
                    @do.MarkClosed();
                }
                // Cleared just before the after check, so a true value afterwards means entries
                // from GetExtensions replace the handle's own and the handle is closed.
                entriesChanged = false;
                await ApplyFilterCheckAsync(GetConnectionId(), GetOwner(), ce, false, o).ConfigureAwait(false);
                if (o[0] == 0)
                {
                    if (entriesChanged)
                    {
                        @do.SetEntries(GetExtensions());
                        @do.MarkClosed();
                    }
                    RegisterTransfer(@do);
                    SetExtensions(EmptyPaths);
                    @as[0] = @do.GetName();
                }
            }
            catch (SshException @if)
            {
                // The status is 4 for both exception kinds, but the event carries the
                // SshException's own code, or -1 for other exceptions.
                o[0] = 4;
                SetTag(@if.GetMessage());
                await FireErrorAsync(@if.GetCode(), @if.GetMessage(), by).ConfigureAwait(false);
            }
            catch (Exception @in)
            {
                string @is = "Could not get directory listing: " + SshException.DescribeException(@in);
                o[0] = 4;
                SetTag(@is);
                await FireErrorAsync(-1, @is, by).ConfigureAwait(false);
            }
        }

        private async Task NextListingEntryAsync(string e, int[] o, string[] @as, FileInfoRecord by, CancellationToken ce)
        {
            FileHandle @do = FindTransfer(e);
            if (@do == null || !@do.IsListing())
            {
                // Code 9 when no transfer is found or it is not a listing.
                o[0] = 9;
            }
            else if (@do.NextEntry(@as, by, secure))
            {
                // The entry name is joined to the listing path so its attributes can be read into
                // the record before listing permissions are applied.
                string @if = FileHelpers.CombinePath(@do.GetPath(), @as[0], true);
                await GetAttributesAsync(@if, false, 0, by, o, ce).ConfigureAwait(false);
                ApplyListingPermissions(by);
            }
            else
            {
                // Code 1 when NextEntry returns false.
                o[0] = 1;
            }
        }

    }

}
