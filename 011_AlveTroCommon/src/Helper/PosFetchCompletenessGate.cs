using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Helper;

/// <summary>A fetch outcome with enough detail for the user panel and the log to differ.</summary>
/// <param name="LogReason">Names the specific rule that fired.</param>
public sealed record PosFetchDecision(PosFetchVerdict Verdict, string UserMessage, string LogReason)
{
    /// <summary>
    /// A shared instance; the empty user message means there is nothing to show the user.
    /// </summary>
    public static readonly PosFetchDecision Proceed =
        new(PosFetchVerdict.Proceed, string.Empty, "fetch complete");
}

/// <summary>The per-store numbers the gate decides on (see <see cref="PosFetchCompletenessGate"/>).</summary>
/// <param name="LastKnownRows">
/// How many rows this store returned at its last import. Zero or less skips the shrink check.
/// </param>
public readonly record struct PosStoreGateRow(
    string Store,
    int RowsFetched,
    bool Succeeded,
    int LastKnownRows);

/// <summary>Inputs to <see cref="PosFetchCompletenessGate.Evaluate"/>. Pure — no live connection.</summary>
public sealed record PosFetchGateInput(
    bool ConnectionOpened,
    int StoresDiscovered,
    IReadOnlyList<PosStoreGateRow> Stores,
    // Out-of-range values fall back to PosFetchCompletenessGate.DefaultShrinkFloorPercent.
    int ShrinkFloorPercent = PosFetchCompletenessGate.DefaultShrinkFloorPercent);

/// <summary>
/// THE fetch completeness authority — a synchronous, side-effect-free decision over
/// <em>what the fetch produced</em>.
/// </summary>
/// <remarks>
/// <para><b>Evaluation order.</b> Zero-rows outranks failed stores, which outrank shrink:
/// a wiped store trips the shrink rule as well, and a user told only "Store W returned far
/// fewer items" would not know the run produced NOTHING. The zero-rows rule aborts; failed
/// stores and a shrink below the floor ask for confirmation.
/// </para>
/// </remarks>
public static class PosFetchCompletenessGate
{
    /// <summary>
    /// Default shrink floor. Out-of-range per-call values fall back to this value.
    /// </summary>
    public const int DefaultShrinkFloorPercent = 50;

    public static PosFetchDecision Evaluate(PosFetchGateInput input)
    {
        // A null input is a caller error and throws; null Stores inside it is allowed and treated
        // as empty.
        ArgumentNullException.ThrowIfNull(input);

        // 1. Never connected. Everything downstream of a fetch is meaningless without one.
        if (!input.ConnectionOpened)
        {
            return new PosFetchDecision(
                PosFetchVerdict.Abort,
                "AlveTro could not reach your point of sale, so no data was imported.\n\n"
                + "Your existing data has not been changed. Reconnect to the store network and import again.",
                "connection never opened");
        }

        // 2. Zero stores discovered after a successful open. Proceeding would "import" an
        //    empty dataset and look like a success.
        if (input.StoresDiscovered <= 0)
        {
            return new PosFetchDecision(
                PosFetchVerdict.Abort,
                "AlveTro connected to your point of sale but it reported no stores, "
                + "so there was nothing to import.\n\n"
                + "Your existing data has not been changed. If this keeps happening, contact support.",
                "zero stores discovered");
        }

        // Counts below come from this list, which may differ from StoresDiscovered.
        var stores = input.Stores ?? Array.Empty<PosStoreGateRow>();
        var succeeded = stores.Where(s => s.Succeeded).ToList();
        var failed = stores.Where(s => !s.Succeeded).ToList();

        // 3. Every store failed, or every store returned nothing.
        if (succeeded.Count == 0 || succeeded.Sum(s => (long)s.RowsFetched) == 0L)
        {
            // The log text repeats the failed count because "none returned rows" could mean
            // failures or empty reads.
            var stats = $"no store returned rows ({failed.Count} of {stores.Count} failed)";
            return new PosFetchDecision(
                PosFetchVerdict.Abort,
                "AlveTro reached your point of sale but could not read any data from it.\n\n"
                + "Your existing data has not been changed — nothing was imported. "
                + "This is usually a network interruption. Reconnect to the store network and import again.",
                stats);
        }

        // 4. Per-store completion. A store that failed did NOT finish, whatever rows it did
        //    collect; ask before importing the stores that did read.
        if (failed.Count > 0)
        {
            // Only the zero-rows case aborts; here at least one store has rows, so the user may
            // import it.
            return new PosFetchDecision(
                PosFetchVerdict.ConfirmationRequired,
                "AlveTro could not finish reading your point of sale.\n\n"
                + $"{DescribeStores(failed)} returned no data — the connection was most likely "
                + "interrupted part-way through.\n\n"
                + (failed.Count == 1 ? "That store keeps" : "Those stores keep")
                + " the data from your last successful import. "
                + "The stores that did read successfully can still be updated.\n\n"
                + "Import the stores that did read?",
                $"{failed.Count} of {stores.Count} stores failed: "
                + string.Join(", ", failed.Select(s => s.Store)));
        }

        // 5. Store-scoped shrink: a store far below its last import asks for confirmation.
        var floorPercent = input.ShrinkFloorPercent > 0
                           && input.ShrinkFloorPercent <= 100
            ? input.ShrinkFloorPercent
            : DefaultShrinkFloorPercent;
        // The limit uses long and integer division, so for example 1,000 rows at 50% gives 500,
        // and 499 fetched trips the rule while 500 does not.
        var shrunk = succeeded
            .Where(s => s.LastKnownRows > 0
                        && s.RowsFetched < (long)s.LastKnownRows * floorPercent / 100L)
            .ToList();

        if (shrunk.Count > 0)
        {
            // The worst store has the smallest fetched-to-last ratio; LastKnownRows > 0 above
            // keeps this division safe.
            var worst = shrunk.OrderBy(s => (double)s.RowsFetched / s.LastKnownRows).First();
            var more = shrunk.Count <= 1
                ? string.Empty
                : $"\n\n{shrunk.Count - 1} other {(shrunk.Count == 2 ? "store is" : "stores are")} "
                  + "also well below their usual size.";

            return new PosFetchDecision(
                PosFetchVerdict.ConfirmationRequired,
                $"Store {worst.Store} returned far fewer items than expected.\n\n"
                + $"This import read {Format(worst.RowsFetched)} items. "
                + $"Your last import read {Format(worst.LastKnownRows)}. "
                + "A drop this large usually means the connection to the point of sale was interrupted."
                + more
                + $"\n\nIf you continue, store {worst.Store}'s data will be replaced with "
                + $"these {Format(worst.RowsFetched)} items.\n\n"
                + "Import anyway?",
                $"{shrunk.Count} store(s) below {floorPercent}% of previous row count: "
                + string.Join(", ", shrunk.Select(s =>
                    $"{s.Store} {s.RowsFetched}/{s.LastKnownRows}")));
        }

        return PosFetchDecision.Proceed;
    }

    /// <summary>"Store W", "Stores A and B", "Stores A, B and C"</summary>
    private static string DescribeStores(IReadOnlyList<PosStoreGateRow> stores)
    {
        var names = stores.Select(s => s.Store).ToArray();
        // An empty list would fail in the default branch, but only a non-empty failed list reaches
        // here.
        return names.Length switch
        {
            1 => $"Store {names[0]}",
            2 => $"Stores {names[0]} and {names[1]}",
            _ => $"Stores {string.Join(", ", names[..^1])} and {names[^1]}",
        };
    }

    /// <summary>
    /// Uses the current culture, so separators follow the user's locale in messages only; log
    /// reasons keep raw numbers.
    /// </summary>
    private static string Format(int count) =>
        count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
