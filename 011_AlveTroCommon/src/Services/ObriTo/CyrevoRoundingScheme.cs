using System.Text.Json.Serialization;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// One band of a rounding scheme or one increment step, per CGPT's create order
/// (CyrevoCreateRoundOrders.php, CyrevoCreateIncOrders.php).
/// </summary>
public readonly record struct CyrevoRoundingBand(decimal From, decimal To, decimal Set);

/// <summary>
/// Increment step math, per CGPT (CyrevoIncrement.php): the price is divided by
/// the increment, rounded per the method (1 floor, 2 ceiling; anything else
/// rounds half away from zero), multiplied back by the increment, offset is
/// added, and the reported value rounds to 4 dp half-up.
/// </summary>
public sealed record CyrevoIncrement(decimal Increment, int Method, decimal AboveAmount,
    decimal Offset);

/// <summary>
/// CGPT's CyrevoPriceRound, plus its increment branch (which does not appear in
/// CyrevoPriceRound.php - it is read from CyrevoIncrement.php and create_inc_orders)
/// and an increment-ONLY mode.
///
/// CGPT's live path (local_price_rules.php) tries increments before rounding
/// orders, and only on the increment's ABSENCE: a present increment row
/// overwrites the value - including 0, which makes the category unpriceable
/// (CyrevoIncrement returns 0 when round is 0). The sales-ready rule makes
/// same-number zeros worklist-only, so those rows never produce lines. In a
/// rounding-shaped category the one non-zero step (the $5 one on the Overstock
/// branch) is awareness-dependent data, handled here: the compiler gives that
/// branch two rules, the plain one per ORDER precedence marks 2 and 3 and the
/// awareness-5 exception per FIND_STRATEGY.php, which finds it ahead of
/// everything.
///
/// PHP semantics: round() rounds half away from zero - AwayFromZero here, never
/// the default banker's rounding. (Matters for the 5449.995 band edge.)
/// </summary>
public sealed record CyrevoRoundingScheme(string Name,
    IReadOnlyList<CyrevoRoundingBand> Bands, decimal UpperLimit = 0,
    CyrevoIncrement? Increment = null)
    {
    /// <summary>
    /// Sorted by From so Lookup can binary-search; ties on From order by To.
    /// </summary>
    private readonly CyrevoRoundingBand[] sorted = Bands.OrderBy(b => b.From)
        .ThenBy(b => b.To).ToArray();

    /// <summary>A price the band edges don't cover looks up as 0, so it prices
    /// as unpriceable.</summary>
    public decimal? Apply(decimal basePrice, decimal currentPrice, bool noDecreases)
    {
        // The band lookup uses the price at cents, while the increment-only path starts from the
        // unrounded base.
        var p = Math.Round(basePrice, 2, MidpointRounding.AwayFromZero);
        // Zero or negative prices give null, distinct from a 0 result.
        if (p <= 0) return null;
        decimal value;
        if (IncrementOnly)
            value = basePrice;
        else
        {
            // A price no band covers returns 0 here and flows on as unpriceable.
            var set = Lookup(p);
            // CGPT CyrevoPriceRound: a band set that reaches the category's absolute MAX
            // prices the raw basePrice instead, overriding both the band set
            // and the no-decrease clamp.
            value = UpperLimit > 0 && set >= UpperLimit ? p
                : noDecreases && set > 0 && set < currentPrice ? currentPrice : set;
        }
        // Increments apply only above AboveAmount and never to a 0 value, so an unpriceable price
        // stays 0.
        if (Increment is { Increment: > 0 } inc && value > 0 && value > inc.AboveAmount)
        {
            var steps = value / inc.Increment;
            // With increment 0.25, 3.10 gives 12.4 steps: floor 12 -> 3.00, ceiling 13 -> 3.25,
            // otherwise 12 -> 3.00.
            steps = inc.Method switch { 1 => Math.Floor(steps), 2 => Math.Ceiling(steps), _ => Math.Round(steps, MidpointRounding.AwayFromZero) };
            var incremented = Math.Round(inc.Increment * steps + inc.Offset, 4, MidpointRounding.AwayFromZero);
            // No net movement at the register is no movement at all and is never
            // drafted: delete-and-reinsert would change the effective date for nothing.
            value = incremented == currentPrice ? 0
                : noDecreases && incremented < currentPrice ? currentPrice : incremented;
        }
        // Final clamp for the increment-only path, which bypasses the band clamp; 0 stays 0.
        if (IncrementOnly && noDecreases && value > 0 && value < currentPrice)
            value = currentPrice;
        return value;
    }

    /// <summary>An increment-driven scheme may carry an empty band list; then
    /// only the increment rule prices.</summary>
    public bool IncrementOnly => Bands.Count == 0 && Increment is { Increment: > 0 };

    /// <summary>Bands per CGPT round_details: no inclusive 0.005 right-edge slack
    /// (that "slack" was about floating-point comparison, not covering domain gaps).</summary>
    private decimal Lookup(decimal p)
    {
        // cand ends at the last band whose From is at or below p, or -1 when none is.
        int lo = 0, hi = sorted.Length - 1, cand = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (sorted[mid].From <= p) { cand = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        // Only that band and the one before it are checked, allowing for two bands sharing a From.
        for (var i = cand; i >= 0 && i >= cand - 1; i--)
            if (p >= sorted[i].From && p <= sorted[i].To) return sorted[i].Set;
        return 0;
    }
    }
