using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using AlveTro.Propello.Export;
using AlveTro.Propello.Timing;

namespace AlveTro.Propello.PriceChanges;

/// <summary>
/// Pushes retail changes into Propello's Price Review queue and verifies each one landed.
/// </summary>
/// <remarks>
/// Pushing is only half the job: the queue accepts a row whether or not every field was
/// applied, and a bulk add processes its own subset. So after every chunk this re-reads
/// Price Review, confirms each requested row is there with the requested retail and
/// date, adds whatever was skipped one row at a time, and records every row that still
/// refused as a <see cref="PriceChangeFailure"/> rather than reporting a partial success.
/// </remarks>
public sealed class PropelloPriceChangeService
{
	// Every store's Price Review collapsed to ONE row per item: the queue is a single document
	// per item, not a row per submission. Each push created a new document that overwrote or
	// sat alongside the previous one, and both applied on 20 Nov — 14pt then 12pt on the same
	// item on the same morning. Resubmission therefore UPDATES the existing document rather
	// than adding another one, which is why an item found in Price Review at every store is
	// routed to the batch save, not multi_cart_add.

	/// <summary>
	/// At or below this many items per store the SKU search answers; above it the whole store
	/// item list is loaded once. Each search parameter is parsed independently, so
	/// searching several SKUs at once leaves the Search Items box empty and matches nothing.
	/// </summary>
	public const int ItemSearchThreshold = 200;

	readonly HttpClient _http;
	readonly PropelloEndpoints _auth;
	readonly PriceChangeEndpoints _endpoints;
	readonly ILogger _log;
	readonly TimeProvider _clock;
	readonly Func<TimeSpan, CancellationToken, Task> _delay;
	readonly ITimingHistory _timings;

	public PropelloPriceChangeService(HttpClient http, ILogger<PropelloPriceChangeService> log, ITimingHistory? timings = null)
		: this(http, new PropelloEndpoints(), new PriceChangeEndpoints(), log, TimeProvider.System, Task.Delay, timings ?? new JsonTimingHistory(JsonTimingHistory.DefaultPath(http.BaseAddress!.Host)))
	{
	}

	internal PropelloPriceChangeService(HttpClient http,
		PropelloEndpoints auth,
		PriceChangeEndpoints endpoints,
		ILogger log,
		TimeProvider clock,
		Func<TimeSpan, CancellationToken, Task> delay,
		ITimingHistory? timings = null)
	{
		_http = http;
		_auth = auth;
		_endpoints = endpoints;
		_log = log;
		_clock = clock;
		_delay = delay;
		// With no history given, estimates fall back to the seed values and timings are not kept.
		_timings = timings ?? NoTimingHistory.Instance;
	}

	/// <summary>
	/// Reports how many items each store has waiting in Price Review and how many of
	/// them differ from the price already in Propello. Read-only: nothing is added,
	/// changed or submitted. This is what the wizard "applies" on the Propello side --
	/// it shows which waiting rows match your calcs before anyone pushes anything.
	/// </summary>
	/// <param name="storeNumbers">Restrict the report to these stores; empty or null means all of them.</param>
	public async Task<IReadOnlyList<PriceReviewSummary>> GetReviewStatusAsync(Uri baseUrl, string username,
		string password, IReadOnlyCollection<string> storeNumbers, CancellationToken ct)
	{
		var session = new PropelloSession(_http, _auth, _log);
		await session.LoginAsync(username, password, ct).ConfigureAwait(false);

		var branches = _endpoints.ReadBranchList(await GetJsonAsync(session,
			_endpoints.BuildBranchesRequest, "branches", ct, app: "Pricing").ConfigureAwait(false));
		if (storeNumbers is { Count: > 0 })
			branches = branches.Where(b => storeNumbers.Contains(b.StoreNumber, StringComparer.OrdinalIgnoreCase)).ToList();

		var summaries = new List<PriceReviewSummary>();
		foreach (var branch in branches)
		{
			var pending = await LoadPendingAsync(session, branch.Id, ct).ConfigureAwait(false);
			// Counts waiting rows by where they came from, keyed by RowSource.
			var bySource = pending.Values.GroupBy(PriceChangeEndpoints.RowSource)
				.ToDictionary(g => g.Key, g => g.Count());
			// A row differs only when it has a new price unequal to the current one; rows with no
			// new price are not counted.
			var differing = pending.Values.Count(r =>
				PriceChangeEndpoints.RowNewPrice(r) is { } n && n != PriceChangeEndpoints.RowCurrentPrice(r));
			summaries.Add(new PriceReviewSummary(branch.StoreNumber, branch.Name, pending.Count, differing,
				bySource));
		}
		return summaries;
	}

	/// <summary>
	/// Runs exactly what <see cref="PushAsync"/> would run -- the same login, the same store
	/// and item resolution, the same Price Review comparison -- and stops before anything is
	/// submitted. A change for an item already waiting in a store's Price Review is shown for
	/// what it would be: updating that waiting row in place, never a second row for the item.
	/// </summary>
	public async Task<IReadOnlyList<PushPreview>> PreviewAsync(PropelloPushOptions options,
		IProgress<PropelloProgress>? progress, CancellationToken ct)
	{
		var session = new PropelloSession(_http, _auth, _log);
		Report(progress, "Login", $"Signing in to {options.BaseUrl.Host} as {options.Username}");
		await session.LoginAsync(options.Username, options.Password, ct).ConfigureAwait(false);

		var branches = _endpoints.ReadBranches(await GetJsonAsync(session,
			_endpoints.BuildBranchesRequest, "branches", ct, app: "Pricing").ConfigureAwait(false));
		var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

		var previews = new List<PushPreview>();
		foreach (var storeGroup in options.Changes.GroupBy(c => c.StoreNumber, StringComparer.OrdinalIgnoreCase))
		{
			var storeNumber = storeGroup.Key;
			var requests = storeGroup.ToList();
			// Store numbers are matched ignoring case in the grouping; the lookup in branches uses
			// whatever comparer that dictionary was built with.
			if (!branches.TryGetValue(storeNumber, out var branchId))
			{
				// Preview must commit to what the push will report.
				var invalid = requests.Select(c => new PriceChangeFailure(c.Sku, storeNumber,
					$"store number '{storeNumber}' does not exist in Propello")).ToList();
				previews.Add(new PushPreview(storeNumber, Array.Empty<PriceChangeRequest>(),
					Array.Empty<PendingDifference>(), Array.Empty<PriceChangeRequest>(), invalid, 0, 0));
				continue;
			}

			var items = await ResolveItemsAsync(session, branchId,
				requests.Select(c => c.Sku).ToList(), ct, progress).ConfigureAwait(false);
			var pending = await LoadPendingAsync(session, branchId, ct).ConfigureAwait(false);

			var toAdd = new List<PriceChangeRequest>();
			var differences = new List<PendingDifference>();
			var alreadyApplied = new List<PriceChangeRequest>();
			var unresolved = new List<PriceChangeFailure>();
			var requestedVariants = new HashSet<int>();

			foreach (var change in requests)
			{
				if (!items.TryGetValue(change.Sku, out var item))
				{
					unresolved.Add(new PriceChangeFailure(change.Sku, storeNumber, "item not found in Propello for this store"));
					continue;
				}
				if (!pending.TryGetValue(item.ProductVariant, out var currentRow))
				{
					// Not in this store's Price Review -> it is a NEW row: multi_cart_add.
					toAdd.Add(change);
					continue;
				}

				requestedVariants.Add(item.ProductVariant);
				// The apply date is the effective date only when it is after today; past, missing
				// or same-day dates apply today. This matches the date SaveAsync writes and
				// checks, so preview and push compare alike.
				var applyDate = (change.EffectiveDate is { } d && d > today ? d : today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				// Price and date must both match for a waiting row to count as already applied;
				// any other row would be updated in place by the push.
				if (PriceChangeEndpoints.RowNewPrice(currentRow) == change.NewRetail
					&& PriceChangeEndpoints.RowApplyDate(currentRow) == applyDate)
					alreadyApplied.Add(change);
				else
					differences.Add(new PendingDifference(change,
						PriceChangeEndpoints.RowNewPrice(currentRow), PriceChangeEndpoints.RowApplyDate(currentRow),
						PriceChangeEndpoints.RowSource(currentRow)));
			}

			// Waiting rows the workbook does not touch are counted so the preview shows what would
			// stay in the queue as it is.
			var untouched = pending
				.Where(kv => !requestedVariants.Contains(kv.Key))
				.Select(kv => kv.Value)
				.ToList();
			var differing = untouched.Count(r =>
				PriceChangeEndpoints.RowNewPrice(r) is { } n && n != PriceChangeEndpoints.RowCurrentPrice(r));
			previews.Add(new PushPreview(storeNumber, alreadyApplied, differences, toAdd, unresolved,
				untouched.Count, differing));
		}

		return previews;
	}

	public async Task<PropelloPushResult> PushAsync(PropelloPushOptions options, IProgress<PropelloProgress>? progress, CancellationToken ct)
	{
		var session = new PropelloSession(_http, _auth, _log);
		Report(progress, "Login", $"Signing in to {options.BaseUrl.Host} as {options.Username}");
		await session.LoginAsync(options.Username, options.Password, ct).ConfigureAwait(false);
		var identity = session.Identity;

		var failures = new List<PriceChangeFailure>();
		var timings = new List<ChunkTiming>();
		var added = 0;
		var updated = 0;

		var branches = _endpoints.ReadBranches(await GetJsonAsync(session,
			_endpoints.BuildBranchesRequest, "branches", ct, app: "Pricing").ConfigureAwait(false));
		var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

		foreach (var storeGroup in options.Changes.GroupBy(c => c.StoreNumber, StringComparer.OrdinalIgnoreCase))
		{
			var storeNumber = storeGroup.Key;
			if (!branches.TryGetValue(storeNumber, out var branchId))
			{
				failures.AddRange(storeGroup.Select(c => new PriceChangeFailure(c.Sku, storeNumber,
					$"store number '{storeNumber}' does not exist in Propello")));
				continue;
			}

			// A workbook can carry two rows for one SKU. Propello keeps both parents
			// and writes two cost decisions -- the second rejected as a conflict --
			// so each item is submitted once, with the last row's retail winning.
			var bySku = new Dictionary<string, PriceChangeRequest>(StringComparer.OrdinalIgnoreCase);
			foreach (var change in storeGroup)
			{
				// The earlier row is reported as a failure, so every workbook row ends up either
				// pushed or listed in Failures.
				if (bySku.TryGetValue(change.Sku, out var earlier))
					failures.Add(new PriceChangeFailure(earlier.Sku, storeNumber,
						$"duplicate row; superseded by a later change to {change.NewRetail:0.00}"));
				bySku[change.Sku] = change;
			}

			// SKUs are already unique per store here, so each item is looked up once.
			var items = await ResolveItemsAsync(session, branchId, [.. bySku.Keys], ct, progress).ConfigureAwait(false);

			// Anything already in Price Review is UPDATED in place -- never added a second
			// time. The queue is one row per item, and two rows for one item is how 14pt and
			// 12pt came to apply on the same item a morning apart.
			var work = new List<(PriceChangeRequest Change, PropelloItem Item)>();
			foreach (var change in bySku.Values)
			{
				if (items.TryGetValue(change.Sku, out var item))
					work.Add((change, item));
				else
					failures.Add(new PriceChangeFailure(change.Sku, storeNumber, "item not found in Propello for this store"));
			}
			// A store with no resolvable items makes no Price Review request at all.
			if (work.Count == 0) continue;

			Report(progress, "Resolve", $"Store {storeNumber}: {work.Count:N0} of {bySku.Count:N0} items found; checking Price Review");
			var pending = await LoadPendingAsync(session, branchId, ct).ConfigureAwait(false);
			var toAdd = work.Where(w => !pending.ContainsKey(w.Item.ProductVariant)).ToList();
			var toUpdate = work.Where(w => pending.ContainsKey(w.Item.ProductVariant)).ToList();
			_log.LogInformation("Store {Store}: {Add} to add, {Update} already in Price Review", storeNumber, toAdd.Count, toUpdate.Count);

			// A chunk size of zero or less is raised to 1, so Chunk never throws; an empty add
			// list yields no chunks.
			var chunks = toAdd.Chunk(Math.Max(1, options.ChunkSize)).ToList();
			var chunkIndex = 0;
			var carry = toUpdate;

			// A workbook where every row for this store is already in Price Review submits
			// no adds, so the add loop below never runs. Save the pending updates as their
			// own chunk.
			if (chunks.Count == 0 && carry.Count > 0)
			{
				var (applied, secs) = await SaveAsync(session, identity, branchId, storeNumber, carry, pending,
					today, options, progress, failures, ct).ConfigureAwait(false);
				updated += applied;
				timings.Add(new ChunkTiming(storeNumber, ++chunkIndex, carry.Count, 0, secs));
			}

			foreach (var chunk in chunks)
			{
				chunkIndex++;
				Report(progress, "Add", $"Store {storeNumber}: chunk {chunkIndex}/{chunks.Count} — adding {chunk.Length:N0} items to Price Review");

				var submittedAt = _clock.GetUtcNow();
				using (var response = await session.SendAsync(
					() => _endpoints.BuildMultiAddRequest(branchId, chunk.Select(w => w.Item.ItemId).ToList()),
					"Pricing", ct).ConfigureAwait(false))
				{
					EnsureSuccess(response, "multi_cart_add");
					var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
					var accepted = _endpoints.ReadAcceptedCount(text);
					_log.LogInformation("Propello accepted {Accepted} of {Requested}: {Text}",
						accepted?.ToString() ?? "?", chunk.Length, text.Trim('"'));
				}

				var addTask = await WaitForTaskAsync(session, identity.UserId, submittedAt,
					options.JobTimeoutOrDefault, "add", "push.add", chunk.Length,
					TimingKeys.PushAddSeed(chunk.Length), progress, ct).ConfigureAwait(false);

				var addSecs = (_clock.GetUtcNow() - submittedAt).TotalSeconds;
				// A failed add task fails the whole chunk and skips its save; carried updates stay
				// in carry for the next chunk's save, or are saved on their own after the last
				// chunk.
				if (addTask.State == TaskState.Failed)
				{
					failures.AddRange(chunk.Select(w => new PriceChangeFailure(w.Change.Sku, storeNumber,
						$"Propello add task {addTask.Id} failed ({addTask.Description})")));
					timings.Add(new ChunkTiming(storeNumber, chunkIndex, chunk.Length, addSecs, 0));

					continue;
				}

				// Re-read after the add task so the landed check and the later save see rows the
				// bulk add created; the listing from before the chunk does not hold them.
				pending = await LoadPendingAsync(session, branchId, ct).ConfigureAwait(false);
				var landed = chunk.Where(w => pending.ContainsKey(w.Item.ProductVariant)).ToList();

				// The bulk add accepts a chunk but silently ignores any row it cannot
				// process itself -- it refused all 2,449 of store 184's items while the
				// full-page load added them without complaint. Rather than leaving those
				// rows unpriced in Propello, anything the bulk add skipped is retried one
				// row at a time, which is the path that known-good store already uses.
				var skipped = chunk.Where(w => !pending.ContainsKey(w.Item.ProductVariant)).ToList();
				if (skipped.Count > 0)
				{
					Report(progress, "Add", $"Store {storeNumber}: {skipped.Count:N0} item(s) skipped by the bulk add; adding them one at a time");
					var singly = await AddSinglyAsync(session, branchId, storeNumber, skipped, today, failures, ct).ConfigureAwait(false);
					if (singly.Count > 0)
					{
						pending = await LoadPendingAsync(session, branchId, ct).ConfigureAwait(false);
						// Only rows the single add accepted are re-checked; rejected rows already
						// have a failure from AddSinglyAsync.
						landed.AddRange(singly.Where(w => pending.ContainsKey(w.Item.ProductVariant)));
						foreach (var lost in singly.Where(w => !pending.ContainsKey(w.Item.ProductVariant)))
							failures.Add(new PriceChangeFailure(lost.Change.Sku, storeNumber,
								"Propello accepted the item but it never appeared in Price Review"));
					}
				}

				Report(progress, "Add", $"Store {storeNumber}: chunk {chunkIndex}/{chunks.Count} — {landed.Count:N0} of {chunk.Length:N0} added in {addSecs:0}s");

				// Updates for items already waiting ride along with the first chunk's save only;
				// carry is emptied next, so later chunks save just their own landed rows and
				// nothing is saved twice.
				var toSave = landed.Concat(carry).ToList();
				carry = [];

				var (savedHere, saveSecs) = await SaveAsync(session, identity, branchId, storeNumber, toSave,
					pending, today, options, progress, failures, ct).ConfigureAwait(false);
				// The save reports one applied count for added and carried rows together, so added
				// rows are counted first. With 8 landed, 3 carried and 10 verified, added gets 8
				// and updated gets 2.
				added += Math.Min(savedHere, landed.Count);
				updated += Math.Max(0, savedHere - landed.Count);
				timings.Add(new ChunkTiming(storeNumber, chunkIndex, chunk.Length, addSecs, saveSecs));
			}

			// Every add chunk failed, so the carried updates never rode along with a save.
			if (chunks.Count > 0 && carry.Count > 0)
			{
				var (carriedApplied, carriedSecs) = await SaveAsync(session, identity, branchId, storeNumber, carry, pending,
					today, options, progress, failures, ct).ConfigureAwait(false);
				updated += carriedApplied;
				timings.Add(new ChunkTiming(storeNumber, ++chunkIndex, carry.Count, 0, carriedSecs));
			}
		}

		var result = new PropelloPushResult(options.Changes.Count, added, updated, failures, timings);
		Report(progress, "Done", $"{result.Uploaded:N0} of {result.Requested:N0} changes are in Price Review; {failures.Count:N0} not uploaded");
		return result;
	}

	/// <summary>
	/// Adds rows to Price Review one at a time. Kept for the rows a bulk add refuses: the
	/// request takes the item, its new retail and its apply date. Verified by the caller
	/// against the re-read Price Review listing, not by this response.
	/// </summary>
	async Task<List<(PriceChangeRequest Change, PropelloItem Item)>> AddSinglyAsync(
		PropelloSession session, int branchId, string storeNumber,
		List<(PriceChangeRequest Change, PropelloItem Item)> rows, DateOnly today,
		List<PriceChangeFailure> failures, CancellationToken ct)
	{
		var created = new List<(PriceChangeRequest, PropelloItem)>();
		foreach (var (change, item) in rows)
		{
			var applyDate = (change.EffectiveDate is { } d && d > today ? d : today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

			using var response = await session.SendAsync(
				() => _endpoints.BuildSingleAddRequest(branchId, item, change.NewRetail, applyDate),
				"Pricing", ct).ConfigureAwait(false);

			// A success status is not proof: the row is kept only as a candidate for the next
			// listing check.
			if (response.IsSuccessStatusCode)
			{
				// Either way the next load of Price Review decides whether the row landed.
				created.Add((change, item));
				continue;
			}
			var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			// EnsureSuccess never runs for this call, so map the permission case here --
			// leaving it as a "row was rejected" reason sent people looking at their data
			// when the real fix is Settings.
			if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
				throw new PropelloPermissionException("single add", (int)response.StatusCode, $"single add returned {(int)response.StatusCode} {response.ReasonPhrase}.");

			var reason = response.StatusCode == System.Net.HttpStatusCode.BadRequest
				? PriceChangeEndpoints.ReadRejection(body)
				: $"{(int)response.StatusCode} {response.ReasonPhrase}";
			_log.LogInformation("Propello rejected {Sku} @ store {Store}: {Reason}", change.Sku, storeNumber, reason);
			failures.Add(new PriceChangeFailure(change.Sku, storeNumber, "Propello rejected it: " + Truncate(reason)));
		}
		return created;
	}

	/// <summary>
	/// Sets the new retail and effective date on rows already waiting in Price Review,
	/// waits for Propello's save task and then re-reads Price Review to verify that each
	/// row carries the requested retail and date.
	/// </summary>
	async Task<(int Applied, double Seconds)> SaveAsync(PropelloSession session, PropelloIdentity identity,
		int branchId, string storeNumber, List<(PriceChangeRequest Change, PropelloItem Item)> rows,
		Dictionary<int, JsonObject> pending, DateOnly today, PropelloPushOptions options,
		IProgress<PropelloProgress>? progress, List<PriceChangeFailure> failures, CancellationToken ct)
	{
		if (rows.Count == 0) return (0, 0);
		Report(progress, "Save", $"Store {storeNumber}: setting new retail on {rows.Count:N0} rows");
		var submittedAt = _clock.GetUtcNow();

		string ApplyDateOf(PriceChangeRequest c)
		{
			var d = c.EffectiveDate is { } e && e > today ? e : today;
			return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		using (var response = await session.SendAsync(
			() => _endpoints.BuildBatchSaveRequest(rows.Select(r =>
				(pending[r.Item.ProductVariant], r.Change.NewRetail, ApplyDateOf(r.Change)))), "Pricing", ct)
			.ConfigureAwait(false))
		{
			// A 400 from the batch save ends the whole push instead of failing rows, because the
			// request shape itself was refused.
			if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
			{
				var bodyText = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
				throw new PropelloEndpointChangedException("batch_save rejected: " + Truncate(bodyText));
			}
			EnsureSuccess(response, "batch_save");
		}

		var task = await WaitForTaskAsync(session, identity.UserId, submittedAt,
			options.JobTimeoutOrDefault, "save", "push.save", rows.Count,
			TimingKeys.PushSaveSeed(rows.Count), progress, ct).ConfigureAwait(false);

		var secs = (_clock.GetUtcNow() - submittedAt).TotalSeconds;
		if (task.State == TaskState.Failed)
		{
			failures.AddRange(rows.Select(r => new PriceChangeFailure(r.Change.Sku, storeNumber,
				$"Propello save task {task.Id} failed ({task.Description})")));
			// The task failed, so no row is counted as applied and every row in this save is
			// reported once.
			return (0, secs);
		}

		// Verify, and say what each miss actually needs: a row that exists but was not
		// applied is reported as such, not as missing from Price Review.
		var persisted = await LoadPendingAsync(session, branchId, ct).ConfigureAwait(false);
		var applied = 0;
		foreach (var r in rows)
		{
			// A row passes only if Propello shows the exact requested retail and apply date; a row
			// present with other values counts as a failure.
			if (persisted.TryGetValue(r.Item.ProductVariant, out var row)
				&& PriceChangeEndpoints.RowNewPrice(row) == r.Change.NewRetail
				&& PriceChangeEndpoints.RowApplyDate(row) == ApplyDateOf(r.Change))
			{
				applied++;
				// The verified row goes back into the caller's map, so a later save in the same
				// store builds from the row as Propello now holds it.
				pending[r.Item.ProductVariant] = row;
				continue;
			}
			failures.Add(new PriceChangeFailure(r.Change.Sku, storeNumber,
				!persisted.ContainsKey(r.Item.ProductVariant)
					? "row disappeared from Price Review during save"
					: $"row exists but the new retail/date were not applied (Propello shows {(PriceChangeEndpoints.RowNewPrice(persisted[r.Item.ProductVariant]) is { } n ? n.ToString("0.00", CultureInfo.InvariantCulture) : "no price")} / {PriceChangeEndpoints.RowApplyDate(persisted[r.Item.ProductVariant]) ?? "no date"})"));
		}
		Report(progress, "Save", $"Store {storeNumber}: {applied:N0} of {rows.Count:N0} rows verified in {secs:0}s");

		return (applied, secs);
	}

	/// <summary>
	/// Waits for the task Propello just created for us. We submit under our own identity,
	/// one job at a time per store, so the task log is searched for that user's task
	/// submitted since we sent the request, until it finishes or the timeout passes.
	/// </summary>
	async Task<PropelloTask> WaitForTaskAsync(PropelloSession session, int userId, DateTimeOffset submittedAt,
		TimeSpan timeout, string what, string timingKey, int units, TimeSpan seed,
		IProgress<PropelloProgress>? progress, CancellationToken ct)
	{
		// The deadline is measured from submission, so time spent before the first poll counts
		// toward the timeout.
		var deadline = submittedAt + timeout;
		var interval = TimeSpan.FromSeconds(5);
		var estimate = _timings.Estimate(timingKey, units, seed);
		Report(progress, "Wait", $"Submitted the {what} to Propello; monitoring job progress (estimated {estimate.TotalMinutes:0}:{estimate.Seconds:00})", TimeSpan.Zero, estimate);

		while (true)
		{
			var logText = await GetJsonAsync(session, _endpoints.BuildTaskLogRequest, "task log", ct,
				app: "Task-Log").ConfigureAwait(false);
			// The task is matched by user and submit time, so a task this user starts elsewhere in
			// that window could be taken for this one.
			var task = _endpoints.FindTask(logText, userId, submittedAt);

			var now = _clock.GetUtcNow();
			var elapsed = now - submittedAt;
			if (task is { IsFinished: true })
			{
				_timings.Record(timingKey, units, elapsed);
				_log.LogDebug("Task {Id} ({What}) finished: {State} in {Elapsed:0}s",
					task.Id, what, task.Description, elapsed.TotalSeconds);
				return task;
			}

			// The finished check comes first, so a task found finished just past the deadline is
			// still returned, not timed out.
			if (now > deadline)
				throw new PropelloReportTimeoutException(
					$"Propello's {what} job did not finish within {timeout.TotalMinutes:0} minutes.");

			var remaining = estimate - elapsed;
			if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
			Report(progress, "Wait", task is null
				? $"Waiting for Propello to start the {what} job ({PropelloProgress.Clock(elapsed)} elapsed)"
				: $"Propello {what} job {task.Id} is {task.Description.ToLowerInvariant()} ({PropelloProgress.Clock(elapsed)} elapsed)",
				elapsed, remaining);

			await _delay(interval, ct).ConfigureAwait(false);
			// Polling starts at 5 s and grows by half each time up to 10 s: 5, 7.5, 10, 10...
			interval = TimeSpan.FromSeconds(Math.Min(10, interval.TotalSeconds * 1.5));
		}
	}

	async Task<Dictionary<string, PropelloItem>> ResolveItemsAsync(PropelloSession session, int branchId,
		IReadOnlyList<string> skus, CancellationToken ct, IProgress<PropelloProgress>? progress)
	{
		// Above the threshold one full item list load replaces one search request per SKU.
		if (skus.Count > ItemSearchThreshold)
		{
			Report(progress, "Resolve", $"{skus.Count:N0} items to match: loading the store's item list");
			return await LoadItemsAsync(session, branchId, ct, progress).ConfigureAwait(false);
		}

		var map = new Dictionary<string, PropelloItem>(StringComparer.OrdinalIgnoreCase);
		var t0 = _clock.GetUtcNow();
		var estimate = _timings.Estimate("push.search", skus.Count, TimingKeys.ItemSearchSeed(skus.Count));
		var n = 0;
		foreach (var sku in skus)
		{
			n++;
			var elapsed = _clock.GetUtcNow() - t0;
			Report(progress, "Resolve", $"Looking up item {n:N0} of {skus.Count:N0} in Propello ({sku})",
				elapsed, estimate - elapsed < TimeSpan.Zero ? TimeSpan.Zero : estimate - elapsed);
			var text = await GetJsonAsync(session,
				() => _endpoints.BuildItemSearchRequest(branchId, sku), "item search", ct, app: "Pricing").ConfigureAwait(false);
			// Only an exact SKU match, ignoring case, is taken from the search results; a partial
			// match on the page is ignored.
			var item = _endpoints.ReadItemPage(text).Items
				.FirstOrDefault(i => string.Equals(i.Sku, sku, StringComparison.OrdinalIgnoreCase));
			// SKUs with no exact match are left out of the map; callers report them as not found.
			if (item is not null) map[item.Sku] = item;
		}
		_timings.Record("push.search", skus.Count, _clock.GetUtcNow() - t0);
		return map;
	}

	async Task<Dictionary<string, PropelloItem>> LoadItemsAsync(PropelloSession session, int branchId, CancellationToken ct, IProgress<PropelloProgress>? progress = null)
	{
		var map = new Dictionary<string, PropelloItem>(StringComparer.OrdinalIgnoreCase);
		var t0 = _clock.GetUtcNow();
		var estimate = _timings.Estimate("push.items", 1, TimingKeys.ItemListSeed);
		for (var page = 1; ; page++)
		{
			var elapsed = _clock.GetUtcNow() - t0;
			Report(progress, "Resolve", $"Loading the store's item list (page {page}, {map.Count:N0} items so far)",
				elapsed, estimate - elapsed < TimeSpan.Zero ? TimeSpan.Zero : estimate - elapsed);
			var text = await GetJsonAsync(session, () => _endpoints.BuildItemPageRequest(branchId, page), "item list", ct, app: "Pricing").ConfigureAwait(false);
			var (items, hasMore) = _endpoints.ReadItemPage(text);
			foreach (var item in items) map[item.Sku] = item;
			// An empty page also stops the loop, so a server that always says there are more pages
			// cannot make this run forever.
			if (!hasMore || items.Count == 0) break;
		}
		_timings.Record("push.items", 1, _clock.GetUtcNow() - t0);
		return map;
	}

	async Task<Dictionary<int, JsonObject>> LoadPendingAsync(PropelloSession session, int branchId, CancellationToken ct)
	{
		var map = new Dictionary<int, JsonObject>();
		for (var page = 1; ; page++)
		{
			var text = await GetJsonAsync(session, () => _endpoints.BuildPendingPageRequest(branchId, page), "price review listing", ct, app: "Pricing").ConfigureAwait(false);
			var (rows, hasMore) = _endpoints.ReadPendingPage(text);
			foreach (var row in rows)
				if (PriceChangeEndpoints.RowVariant(row) is { } variant)
					map[variant] = row;
			if (!hasMore || rows.Count == 0) break;
		}
		return map;
	}

	async Task<JsonNode?> GetJsonAsync(PropelloSession session, Func<HttpRequestMessage> build, string step, CancellationToken ct, string app = "Pricing")
	{
		using var response = await session.SendAsync(build, app, ct).ConfigureAwait(false);
		EnsureSuccess(response, step);
		return PropelloEndpoints.ParseJson(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
	}

	static void EnsureSuccess(HttpResponseMessage response, string step)
	{
		if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
			throw new PropelloPermissionException(step, (int)response.StatusCode, $"{step} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
		if (!response.IsSuccessStatusCode)
			throw new PropelloEndpointChangedException($"{step} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
	}

	/// <summary>
	/// Keeps Propello error bodies to 400 characters plus an ellipsis in failure reasons.
	/// </summary>
	static string Truncate(string text) => text.Length <= 400 ? text : text[..400] + "...";

	void Report(IProgress<PropelloProgress>? progress, string step, string message, TimeSpan? elapsed = null, TimeSpan? remaining = null)
	{
		_log.LogDebug("{Step}: {Message}", step, message);
		progress?.Report(new PropelloProgress(step, message, elapsed, remaining));
	}
}
