/*
 * Applies attribute options to an entry named either by an open transfer handle or by a path, and
 * passes listing, filter, copy and export calls on to host. Results come back through int arrays
 * the caller supplies, with element zero read as a status. Every forwarder does nothing when host
 * is null, leaving the caller's arrays untouched.
 */
using System.Threading.Tasks;

namespace FileTransfer
{
	partial class CacheService : SshSession2, ISftpOperations
	{
		/// <summary>
		/// useEntry picks whether key names an open transfer or a path; the listing steps run only
		/// once a path is known.
		/// </summary>
		public virtual async Task SetStatAsync(bool useEntry, string key, int[] status, FileInfoRecord options)
		{
			string path = null;
			if (useEntry)
			{
				FileHandle handle = FindTransfer(key);
				if (handle == null)
				{
					// An unknown transfer key sets status[0] to 9 and stops before any listing
					// work.
					status[0] = 9;
					return;
				}
				else if (!handle.HasNoStream())
				{
					// A handle with a stream takes the options directly; path stays null, so the
					// listing steps below are skipped.
					handle.SetMetadata(options);
				}
				else
				{
					path = handle.GetPath();
				}
			}
			else
			{
				path = ResolvePath(key);
				// When no path resolves, preparing the directory is the only work done.
				if (path == null)
					await PrepareDirectoryAsync(key, status).ConfigureAwait(false);
			}
			if (path != null)
			{
				// The refresh=true pass runs first, and a non-zero status stops the sequence
				// before SendListingAsync and the refresh=false pass. With host null, status[0]
				// keeps the caller's value.
				await ListEntriesAsync(GetConnectionId(), GetOwner(), path, options, true, status).ConfigureAwait(false);
				if (status[0] != 0)
					return;
				await SendListingAsync(options, status, path).ConfigureAwait(false);
				await ListEntriesAsync(GetConnectionId(), GetOwner(), path, options, false, status).ConfigureAwait(false);
			}
		}

		public async Task ListEntriesAsync(string key, string scope, string label, FileInfoRecord options, bool refresh, int[] counts)
		{
			// Arguments pass through unchanged, and the host call writes its results into counts.
			if (host != null)
				await host.ListEntriesAsync(key, scope, label, options, refresh, counts).ConfigureAwait(false);
		}

		public async Task ApplyFilterAsync(string key, string scope, string label, bool refresh, int[] counts)
		{
			if (host != null)
				await host.ApplyFilterAsync(key, scope, label, refresh, counts).ConfigureAwait(false);
		}

		public async Task FilterEntriesAsync(string key, string scope, string label, bool refresh, int[] counts)
		{
			if (host != null)
				await host.FilterEntriesAsync(key, scope, label, refresh, counts).ConfigureAwait(false);
		}

		public async Task ForwardCallFourAsync(string key, string scope, string label, string suffix, int[] counts)
		{
			if (host != null)
				await host.ForwardCallFourAsync(key, scope, label, suffix, counts).ConfigureAwait(false);
		}

		public async Task ForwardCallFiveAsync(string key, string scope, string label, int limit, int offset, FileInfoRecord options, string[] tags, bool refresh, int[] counts)
		{
			if (host != null)
				await host.ForwardCallFiveAsync(key, scope, label, limit, offset, options, tags, refresh, counts).ConfigureAwait(false);
		}

		public async Task CopyEntryAsync(string key, string scope, string label, long ticks, int size, int[] counts)
		{
			if (host != null)
				await host.CopyEntryAsync(key, scope, label, ticks, size, counts).ConfigureAwait(false);
		}

		public async Task ForwardCallSevenAsync(string key, string scope, string label, bool refresh, int[] counts)
		{
			if (host != null)
				await host.ForwardCallSevenAsync(key, scope, label, refresh, counts).ConfigureAwait(false);
		}

		public async Task ExportEntryAsync(string key, string scope, string label, string suffix, int limit, bool refresh, int[] counts)
		{
			if (host != null)
				await host.ExportEntryAsync(key, scope, label, suffix, limit, refresh, counts).ConfigureAwait(false);
		}

		/// <summary>
		/// This overload takes a refresh flag where the other takes an int size.
		/// </summary>
		public async Task CopyEntryAsync(string key, string scope, string label, long ticks, bool refresh, int[] counts)
		{
			if (host != null)
				await host.CopyEntryAsync(key, scope, label, ticks, refresh, counts).ConfigureAwait(false);
		}

		public async Task ForwardCallTenAsync(string key, string scope, string label, int limit, FileInfoRecord options, int[] counts)
		{
			if (host != null)
				await host.ForwardCallTenAsync(key, scope, label, limit, options, counts).ConfigureAwait(false);
		}

		public async Task ForwardCallElevenAsync(string key, string scope, string label, int limit, string[] tags, int[] counts)
		{
			if (host != null)
				await host.ForwardCallElevenAsync(key, scope, label, limit, tags, counts).ConfigureAwait(false);
		}
	}
}
