using System.Buffers;
using System.Diagnostics;
using AlveTro.Common.Models.DTO;

using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace AlveTro.Common.Services.Blob
{
	/// <summary>
	/// Uploads a file to Azure Blob Storage through the Storage directly, bypassing the web server.
	///
	/// <para>
	/// The file is cut into blocks by <see cref="ResumableBlockPlan"/> — the single place block ids and
	/// byte ranges are decided. See that class for the sizing rule and the id scheme.
	/// </para>
	///
	/// <para>
	/// Where resume comes from: the blob's <i>uncommitted</i> block list. The server accumulates the blocks
	/// we stage; we only swap the final list in with PutBlockList at the end. So re-running after a crash
	/// lists what survived, stages only the blocks that are missing, and commits the complete list.
	/// <see cref="BlobUploadOutcome.BytesResumed"/> is how many bytes of that run were already there.
	/// </para>
	///
	/// <para>
	/// Failed blocks are retried with backoff up to an attempt cap; failures a retry cannot fix are not retried.
	/// </para>
	///
	/// <para>
	/// An expiring or refused token is renewed in flight by calling <see cref="ResumableUploadRequest.RenewSasAsync"/>.
	/// A client is therefore never reused across a renewal — the BlockBlobClient holds the SAS it was
	/// built with.
	/// </para>
	///
	/// <para>
	/// When <see cref="ResumableUploadRequest.ComputeBlockChecksums"/> is set, each block carries an MD5 hash,
	/// which lets Azure refuse a block that arrived corrupted.
	/// </para>
	/// </summary>
	public sealed class ResumableBlobUploader : IResumableBlobUploader
	{
		private readonly ILogger<ResumableBlobUploader> logger;

		/// <summary>How many times a block is tried before the upload gives up.</summary>
		private const int MaxAttempts = 8;

		/// <summary>How close to expiry the token may get before it is renewed ahead of the next request.</summary>
		private static readonly TimeSpan RenewAhead = TimeSpan.FromMinutes(10);

		/// <summary>
		/// A token Azure refuses within this window of being issued counts as a refusal of a fresh token — asking
		/// for another one cannot help and would loop. Two such refusals in a row are reported as a permission
		/// problem rather than looped on.
		/// </summary>
		private static readonly TimeSpan FreshSasWindow = TimeSpan.FromSeconds(60);

		public ResumableBlobUploader(ILogger<ResumableBlobUploader> logger)
		{
			this.logger = logger;
		}

		public async Task<BlobUploadOutcome> UploadAsync(
			ResumableUploadRequest request,
			IProgress<BlobUploadProgress>? progress = null,
			CancellationToken ct = default)
		{
			ArgumentNullException.ThrowIfNull(request);

			var state = new UploadState(request, logger);

			try
			{
				return await RunAsync(state, progress, ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// The filter only matches the caller's token. Cancellations from a sibling's abort
				// are handled inside the workers and never reach here.
				logger.LogInformation("Upload of {BlobName} cancelled after {Staged} block(s); staged blocks left in place for resume", request.BlobName, state.BlocksStaged);
				return state.Fail(BlobUploadFailureKind.Cancelled, null, null, "The upload was cancelled.");
			}
			catch (RequestFailedException ex)
			{
				logger.LogError(ex, "Upload of {BlobName} failed — Azure {Status} {ErrorCode}", request.BlobName, ex.Status, ex.ErrorCode);
				return state.Fail(BlobUploadFailureKind.Fatal, ex.Status, ex.ErrorCode, ex.Message);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Upload of {BlobName} failed", request.BlobName);
				return state.Fail(BlobUploadFailureKind.Fatal, null, null, ex.Message);
			}
		}

		private async Task<BlobUploadOutcome> RunAsync(
			UploadState state,
			IProgress<BlobUploadProgress>? progress,
			CancellationToken ct)
		{
			var request = state.Request;

			// The file may have gone between the request being made and the upload starting. That
			// is reported as a failure rather than thrown.
			if (!File.Exists(request.FilePath))
			{
				return state.Fail(BlobUploadFailureKind.Fatal, null, null, $"The file no longer exists: {request.FilePath}");
			}

			var fileLength = new FileInfo(request.FilePath).Length;

			state.TotalBytes = fileLength;

			//	Normalise once, here, so the planner and the log line below read the same effective size.
			var effectiveBlockSize = ResumableBlockPlan.NormalizeBlockSize(request.BlockSizeBytes, fileLength);

			var plan = ResumableBlockPlan.Plan(fileLength, effectiveBlockSize, request.UploadTag);

			state.TotalBlocks = plan.Count;

			state.Report(progress, BlobUploadPhase.Preparing);

			logger.LogInformation(
				"Upload of {BlobName}: {Bytes:N0} bytes in {Blocks:N0} block(s) of {BlockSize:N0}",
				request.BlobName, fileLength, plan.Count, effectiveBlockSize);

			state.Report(progress, BlobUploadPhase.Scanning);

			//	What survived a previous run.
			var staged = await GetStagedBlocksAsync(state, ct).ConfigureAwait(false);

			var resume = ResumableBlockPlan.Reconcile(plan, staged);

			state.BytesResumed = resume.BytesAlreadyStaged;
			state.BlocksSkipped = resume.AlreadyStaged.Count;

			// Resumed bytes and blocks are counted into the progress totals from the start, so
			// percentages cover the whole file. Report subtracts BytesResumed again when it works
			// out speed.
			state.AddBytes(resume.BytesAlreadyStaged);
			state.AddBlocks(resume.AlreadyStaged.Count);

			if (resume.BytesAlreadyStaged > 0)
			{
				logger.LogInformation(
					"Upload of {BlobName}: resuming — {Blocks:N0} block(s) / {Bytes:N0} bytes already staged, {Remaining:N0} block(s) to send",
					request.BlobName, resume.AlreadyStaged.Count, resume.BytesAlreadyStaged, resume.ToStage.Count);
			}

			state.Report(progress, BlobUploadPhase.Staging);

			if (resume.ToStage.Count > 0)
			{
				//	Asynchronous (overlapped) so the reads proceed without blocking a thread pool thread
				//	while the network is busy.
				using var handle = File.OpenHandle(
					request.FilePath,
					FileMode.Open,
					FileAccess.Read,
					FileShare.Read,
					FileOptions.Asynchronous);

				//	SemaphoreSlim across the whole run: parallelism is capped at MaxConcurrency.
				using var gate = new SemaphoreSlim(Math.Max(1, request.MaxConcurrency));

				//	First failure trips this. The rest of the window stops instead of finishing a file we are
				//	going to abandon anyway — and what they already staged stays, for the next run.
				var failures = new ConcurrentFailureBox();

				// Linked to ct, so a caller cancel also stops workers, while a failure cancels
				// only this run's workers.
				using var abort = CancellationTokenSource.CreateLinkedTokenSource(ct);

				var workers = resume.ToStage.Select(block => StageBlockThroughGateAsync(block)).ToArray();

				await Task.WhenAll(workers).ConfigureAwait(false);

				var first = failures.First;

				if (first is not null)
				{
					return state.Fail(first.Kind, first.Status, first.ErrorCode, first.Message);
				}

				ct.ThrowIfCancellationRequested();

				async Task StageBlockThroughGateAsync(PlannedBlock block)
				{
					//	Waits on abort too, so a worker still queued stands down once a sibling has failed.
					//	Linked with caller ct so cancels still propagate.
					try
					{
						// Every block gets its own task up front, and the gate lets MaxConcurrency
						// of them past at a time. Waiting on abort rather than ct lets queued
						// workers stand down after a sibling fails.
						await gate.WaitAsync(abort.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (abort.Token.IsCancellationRequested && !ct.IsCancellationRequested)
					{
						// The gate was never entered, so this returns before the try whose finally
						// releases it. Releasing here would push the semaphore count above its
						// cap.
						return;
					}

					try
					{
						await StageOneBlockAsync(state, handle, block, progress, abort.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (abort.Token.IsCancellationRequested && !ct.IsCancellationRequested)
					{
						//	Stood down because a sibling failed. The sibling's failure is what gets reported.
					}
					catch (BlockUploadFailedException failure)
					{
						// Capture must come before Cancel. Siblings stopped by the cancel report
						// nothing, so the first real failure is the one kept.
						failures.Capture(failure);
						abort.Cancel();
					}
					finally
					{
						gate.Release();
					}
				}
			}

			//	Committed, not attached. This is the step that makes the blob appear — once, whole, in the
			//	order listed. If this call fails the staged blocks are NOT discarded: a later run will list
			//	them and commit, which is the point of staging separately from committing.
			state.Report(progress, BlobUploadPhase.Committing);

			// The commit list is built from the full plan, not just the blocks sent in this run.
			// Blocks kept from an earlier run are committed as well.
			var commit = ResumableBlockPlan.BuildCommitList(plan);

			var commitOptions = new CommitBlockListOptions();

			if (!string.IsNullOrWhiteSpace(request.ContentType))
			{
				commitOptions.HttpHeaders = new BlobHttpHeaders { ContentType = request.ContentType };
			}

			// Client is read after staging, so the commit uses any client that a renewal swapped
			// in.
			await state.Client.CommitBlockListAsync(commit, commitOptions, ct).ConfigureAwait(false);

			//	One last look at what is actually there. Cheap, and the difference between reporting "done" and
			//	being right about it.
			state.Report(progress, BlobUploadPhase.Verifying);

			try
			{
				var properties = (await state.Client.GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;

				// A mismatch is reported as a failure even though the blob is now committed.
				if (properties.ContentLength != state.TotalBytes)
				{
					logger.LogError(
						"Upload of {BlobName} committed at {Actual:N0} bytes but the file is {Expected:N0}",
						request.BlobName, properties.ContentLength, state.TotalBytes);

					return state.Fail(
						BlobUploadFailureKind.SizeMismatch,
						null,
						null,
						$"The uploaded file is {properties.ContentLength:N0} bytes but the original is {state.TotalBytes:N0} bytes. It was not attached.");
				}
			}
			catch (RequestFailedException exception)
			{
				logger.LogWarning(exception, "Could not verify the committed length of {BlobName}; continuing", request.BlobName);
			}

			state.Report(progress, BlobUploadPhase.Done);

			logger.LogInformation(
				"Upload of {BlobName} complete — {Staged:N0} block(s) sent, {Skipped:N0} resumed, {Bytes:N0} bytes",
				request.BlobName, state.BlocksStaged, state.BlocksSkipped, state.TotalBytes);

			return new BlobUploadOutcome(
				Success: true,
				BlobName: request.BlobName,
				BytesTransferred: state.TotalBytes,
				BytesResumed: state.BytesResumed,
				BlocksStaged: state.BlocksStaged,
				BlocksSkipped: state.BlocksSkipped,
				FailureKind: BlobUploadFailureKind.None);
		}

		/// <summary>
		/// The blocks a previous run staged but never committed. A missing blob, or a list that cannot be read,
		/// means uploading from the start.
		/// </summary>
		private async Task<IReadOnlyList<StagedBlock>> GetStagedBlocksAsync(UploadState state, CancellationToken ct)
		{
			try
			{
				var response = await state.Client.GetBlockListAsync(BlockListTypes.Uncommitted, null, null, ct).ConfigureAwait(false);

				// SizeLong keeps block sizes over 2 GB exact.
				return [.. response.Value.UncommittedBlocks.Select(block => new StagedBlock(block.Name, block.SizeLong))];
			}
			catch (RequestFailedException exception) when (exception.Status == 404)
			{
				// 404 means no blob and no staged blocks yet, which is the ordinary first run.
				return Array.Empty<StagedBlock>();
			}
			catch (RequestFailedException exception)
			{
				logger.LogWarning(exception, "Could not read the staged block list for {BlobName} ({Status} {ErrorCode}); uploading from the start", state.Request.BlobName, exception.Status, exception.ErrorCode);
				return Array.Empty<StagedBlock>();
			}
		}

		private async Task StageOneBlockAsync(
			UploadState state,
			SafeFileHandle handle,
			PlannedBlock block,
			IProgress<BlobUploadProgress>? progress,
			CancellationToken ct)
		{
			// The rented array may be longer than block.Length. Every read and stream below uses
			// only the first block.Length bytes.
			var buffer = ArrayPool<byte>.Shared.Rent(block.Length);

			try
			{
				await ReadExactlyAsync(handle, buffer, block, state.Request.FilePath, ct).ConfigureAwait(false);

				var stageOptions = new BlockBlobStageBlockOptions();

				if (state.Request.ComputeBlockChecksums)
				{
					stageOptions.TransferValidation = new UploadTransferValidationOptions { ChecksumAlgorithm = StorageChecksumAlgorithm.MD5 };
				}

				var attempt = 0;

				while (true)
				{
					ct.ThrowIfCancellationRequested();

					await state.EnsureCredentialIsFreshAsync(ct).ConfigureAwait(false);

					var sentWith = state.Client;

					try
					{
						// A new stream on every attempt, because a failed attempt may have moved
						// the previous stream's position. It wraps the same buffer, so the file is
						// read only once per block.
						using var content = new MemoryStream(buffer, 0, block.Length, writable: false);

						await sentWith.StageBlockAsync(block.BlockId, content, stageOptions, ct).ConfigureAwait(false);

						state.AddBytes(block.Length);
						state.AddBlocks(1);
						state.MarkBlockStaged();
						state.Report(progress, BlobUploadPhase.Staging, attempt + 1);
						return;
					}
					catch (RequestFailedException exception)
					{
						// A RenewSas outcome returns at once with no backoff, but the attempt
						// counter below still advances. Renewals therefore count toward
						// MaxAttempts.
						await HandleBlockFailureAsync(state, block, sentWith, exception.Status, exception.ErrorCode, exception.Message, attempt, ct).ConfigureAwait(false);
					}
					catch (Exception exception) when (exception is IOException or TimeoutException || exception is OperationCanceledException && !ct.IsCancellationRequested)
					{
						await HandleBlockFailureAsync(state, block, sentWith, 0, null, exception.Message, attempt, ct).ConfigureAwait(false);
					}

					attempt++;
				}
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(buffer);
			}
		}

		/// <summary>
		/// Decides what a failed block attempt means: gives up, renews the token, or waits out the backoff
		/// before the next attempt. Giving up is signalled by throwing <see cref="BlockUploadFailedException"/>.
		/// </summary>
		private async Task HandleBlockFailureAsync(
			UploadState state,
			PlannedBlock block,
			BlockBlobClient sentWith,
			int status,
			string? errorCode,
			string message,
			int attempt,
			CancellationToken ct)
		{
			var action = BlobRetryPolicy.Classify(status, errorCode);

			if (action == BlobRetryAction.Fatal)
			{
				logger.LogError("Block {Index} of {BlobName} failed fatally — Azure {Status} {ErrorCode}: {Message}", block.Index, state.Request.BlobName, status, errorCode, message);

				// Only Azure's Md5Mismatch code becomes ChecksumMismatch. That code can only come
				// back when ComputeBlockChecksums sent a hash.
				var kind = string.Equals(errorCode, "Md5Mismatch", StringComparison.OrdinalIgnoreCase)
					? BlobUploadFailureKind.ChecksumMismatch
					: BlobUploadFailureKind.Fatal;

				throw new BlockUploadFailedException(kind, status, errorCode, message);
			}

			if (action == BlobRetryAction.RenewSas)
			{
				if (!await state.RenewCredentialAsync(status, sentWith, ct).ConfigureAwait(false))
				{
					throw new BlockUploadFailedException(BlobUploadFailureKind.SasDenied, status, errorCode, message);
				}

				return;
			}

			// attempt is zero-based, so with MaxAttempts 8 the failure of attempt 7 is the eighth
			// try and ends the block.
			if (attempt + 1 >= MaxAttempts)
			{
				logger.LogError("Block {Index} of {BlobName} failed {Attempts} times; giving up. Staged blocks are kept for resume. Last error: {Message}", block.Index, state.Request.BlobName, attempt + 1, message);
				throw new BlockUploadFailedException(BlobUploadFailureKind.Transient, status, errorCode, message);
			}

			var delay = BlobRetryPolicy.BackoffFor(attempt, state.Jitter);

			// attempt + 2 is the one-based number of the try that follows this wait. After the
			// first failure (attempt 0) it reads "attempt 2 of 8".
			logger.LogWarning("Block {Index} of {BlobName} failed ({Status} {ErrorCode}); retrying in {Delay:n1}s (attempt {Next} of {Max})", block.Index, state.Request.BlobName, status, errorCode, delay.TotalSeconds, attempt + 2, MaxAttempts);

			await Task.Delay(delay, ct).ConfigureAwait(false);
		}

		/// <summary>Reads the block's whole byte range; a file that ends early has changed under the upload.</summary>
		private static async Task ReadExactlyAsync(SafeFileHandle handle, byte[] buffer, PlannedBlock block, string filePath, CancellationToken ct)
		{
			var total = 0;

			while (total < block.Length)
			{
				// RandomAccess.ReadAsync may return fewer bytes than asked, so the loop advances
				// both the buffer slice and the file offset by what arrived.
				var read = await RandomAccess.ReadAsync(handle, buffer.AsMemory(total, block.Length - total), block.Offset + total, ct).ConfigureAwait(false);

				// Zero bytes before the range is full means the file is now shorter than when it
				// was planned. Retrying cannot help, so this fails as Fatal.
				if (read <= 0)
				{
					throw new BlockUploadFailedException(
						BlobUploadFailureKind.Fatal,
						null,
						null,
						$"The file changed while it was being uploaded: expected {block.Length:N0} bytes at offset {block.Offset:N0} of \"{filePath}\" but reached the end after {total:N0}.");
				}

				total += read;
			}
		}

		private sealed class BlockUploadFailedException : Exception
		{
			public BlockUploadFailedException(BlobUploadFailureKind kind, int? status, string? errorCode, string message)
				: base(message)
			{
				Kind = kind;
				Status = status;
				ErrorCode = errorCode;
			}

			public BlobUploadFailureKind Kind { get; }

			public int? Status { get; }

			public string? ErrorCode { get; }
		}

		/// <summary>Keeps the first failure reported by any worker.</summary>
		private sealed class ConcurrentFailureBox
		{
			private readonly object gate = new();

			public BlockUploadFailedException? First { get; private set; }

			public void Capture(BlockUploadFailedException failure)
			{
				lock (gate)
				{
					First ??= failure;
				}
			}
		}

		/// <summary>
		/// Everything one upload run shares between its workers: counters, the current client and the
		/// credential it was built with.
		/// </summary>
		private sealed class UploadState
		{
			private const int MaxRenewals = 30;

			private readonly ILogger logger;
			private readonly TimeSpan skew;
			private long bytesDone;
			private int blocksDone;
			private int blocksStaged;
			private int renewals;
			private int consecutiveRefusals;
			private DateTime? expiresAtUtc;
			private volatile BlockBlobClient client;
			private readonly SemaphoreSlim renewalGate = new(1, 1);
			private readonly Stopwatch clock = Stopwatch.StartNew();
			/// <summary>
			/// MinValue means the first refusal can never be taken for a just-finished renewal.
			/// </summary>
			private DateTime lastRenewalUtc = DateTime.MinValue;
			/// <summary>
			/// The token the request came with is treated as issued when this state is built.
			/// </summary>
			private DateTime credentialIssuedUtc = DateTime.UtcNow;

			public UploadState(ResumableUploadRequest request, ILogger logger)
			{
				Request = request;
				this.logger = logger;
				expiresAtUtc = request.SasExpiresAtUtc;

				//	How far the server's clock is ahead of ours, so expiry is judged on the server's time.
				skew = request.ServerUtcNowAtIssue is { } serverNow ? serverNow - DateTime.UtcNow : TimeSpan.Zero;

				client = new BlockBlobClient(request.BlobUri, BuildClientOptions());
			}

			public Random Jitter { get; } = new();

			public ResumableUploadRequest Request { get; }

			public BlockBlobClient Client => client;

			public long TotalBytes { get; set; }

			public int TotalBlocks { get; set; }

			public long BytesResumed { get; set; }

			public int BlocksSkipped { get; set; }

			public int BlocksStaged => blocksStaged;

			public void AddBytes(long bytes) => Interlocked.Add(ref bytesDone, bytes);

			public void AddBlocks(int count) => Interlocked.Add(ref blocksDone, count);

			public void MarkBlockStaged() => Interlocked.Increment(ref blocksStaged);

			public async Task EnsureCredentialIsFreshAsync(CancellationToken ct)
			{
				if (Request.RenewSasAsync is null || expiresAtUtc is not { } expires)
				{
					return;
				}

				// Expiry is judged on the server's clock. Say the server is 2 minutes ahead and
				// the token expires at 12:00 server time: renewal starts once local time passes
				// 11:48 (local + 2 min skew + 10 min ahead).
				if (DateTime.UtcNow + skew + RenewAhead < expires)
				{
					return;
				}

				await RenewCredentialAsync(null, null, ct).ConfigureAwait(false);
			}

			/// <summary>
			/// Swaps in a new token and a client built with it. <paramref name="refusedStatus"/> is set when Azure
			/// refused the current token. Returns false when no usable token can be had.
			/// </summary>
			public async Task<bool> RenewCredentialAsync(int? refusedStatus, BlockBlobClient? sentWith, CancellationToken ct)
			{
				if (Request.RenewSasAsync is null)
				{
					return false;
				}

				// Renewal is serialized, so counters, expiry and client change together and only
				// one RenewSasAsync call runs at a time.
				await renewalGate.WaitAsync(ct).ConfigureAwait(false);

				try
				{
					// Another worker may have renewed while this one waited on the gate.
					if (!refusedStatus.HasValue && expiresAtUtc is { } current && DateTime.UtcNow + skew + RenewAhead < current)
					{
						return true;
					}

					if (refusedStatus.HasValue)
					{
						//	Another worker renewed after this request was sent; retry with its client.
						if (!ReferenceEquals(sentWith, client))
						{
							return true;
						}

						// A refusal within FreshSasWindow of the last issue counts toward the
						// two-in-a-row limit. A refusal of an older token resets the count, since
						// plain expiry is the likely cause.
						if (DateTime.UtcNow - credentialIssuedUtc < FreshSasWindow)
						{
							consecutiveRefusals++;

							if (consecutiveRefusals >= 2)
							{
								logger.LogError("Azure refused a freshly issued credential for {BlobName} twice; this is a permission problem, not an expiry", Request.BlobName);
								return false;
							}
						}
						else
						{
							consecutiveRefusals = 0;
						}

						//	Another worker has just renewed; retry with its client.
						if (DateTime.UtcNow - lastRenewalUtc < BlobRetryPolicy.MinTimeBetweenRenewals)
						{
							return true;
						}
					}

					if (renewals >= MaxRenewals)
					{
						logger.LogError("Reached the renewal limit ({Max}) for {BlobName}", MaxRenewals, Request.BlobName);
						return false;
					}

					var lease = await Request.RenewSasAsync(ct).ConfigureAwait(false);

					if (lease is null)
					{
						logger.LogError("Could not renew the upload credential for {BlobName}", Request.BlobName);
						return false;
					}

					renewals++;
					lastRenewalUtc = DateTime.UtcNow;
					// Each new token opens a fresh FreshSasWindow for the refusal check.
					credentialIssuedUtc = DateTime.UtcNow;
					expiresAtUtc = lease.ExpiresAtUtc;
					// client is volatile, so workers pick up the new client on their next read of
					// Client. A request already in flight keeps the client it started with.
					client = new BlockBlobClient(lease.BlobUri, BuildClientOptions());

					logger.LogInformation("Renewed the upload credential for {BlobName} (renewal {Count}, expires {Expires:u})", Request.BlobName, renewals, lease.ExpiresAtUtc);

					return true;
				}
				finally
				{
					renewalGate.Release();
				}
			}

			public void Report(IProgress<BlobUploadProgress>? progress, BlobUploadPhase phase, int attempt = 1)
			{
				if (progress is null)
				{
					return;
				}

				var done = Interlocked.Read(ref bytesDone);
				// Speed counts only bytes sent in this run. Example: 300 MB done, 100 MB resumed,
				// 10 s elapsed gives 20 MB/s. With a 500 MB file, 200 MB remain, so about 10 s is
				// left.
				var sentThisRun = Math.Max(0L, done - BytesResumed);
				var elapsedSeconds = clock.Elapsed.TotalSeconds;
				// Under half a second the elapsed time is too short for a meaningful rate, so
				// speed stays 0 and no time remaining is given.
				var bytesPerSecond = elapsedSeconds > 0.5 ? sentThisRun / elapsedSeconds : 0d;

				TimeSpan? remaining = bytesPerSecond > 0d && TotalBytes > done
					? TimeSpan.FromSeconds((TotalBytes - done) / bytesPerSecond)
					: null;

				progress.Report(new BlobUploadProgress(
					phase,
					done,
					TotalBytes,
					Volatile.Read(ref blocksDone),
					TotalBlocks,
					BytesResumed,
					bytesPerSecond,
					remaining,
					attempt,
					null));
			}

			public BlobUploadOutcome Fail(BlobUploadFailureKind kind, int? status, string? errorCode, string message)
			{
				return new BlobUploadOutcome(
					false,
					Request.BlobName,
					Interlocked.Read(ref bytesDone),
					BytesResumed,
					blocksStaged,
					BlocksSkipped,
					kind,
					status,
					errorCode,
					message);
			}

			private static BlobClientOptions BuildClientOptions()
			{
				var options = new BlobClientOptions((BlobClientOptions.ServiceVersion)31);

				options.Retry.Mode = RetryMode.Exponential;
				options.Retry.MaxRetries = 3;
				options.Retry.Delay = TimeSpan.FromSeconds(2);
				options.Retry.MaxDelay = TimeSpan.FromSeconds(30);
				options.Retry.NetworkTimeout = TimeSpan.FromMinutes(10);

				return options;
			}
		}
	}
}
