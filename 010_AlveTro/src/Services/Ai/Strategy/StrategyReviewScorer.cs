using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services.Ai.Strategy;

/// <summary>
/// Deterministic composite efficiency scorer. Pure and dependency-free:
/// no database, file, or service access, so it can be unit-tested without the app.
///
/// The score sums five pillar sub-scores plus a hygiene deduction, clamped to 0..100:
///   Coverage             0..30  — volume-weighted: does it reliably reach the SKUs it intends to?
///   Rounding consolidation 0..20  — share of covered volume priced through a meaningful rounding, plus tightness.
///   Non-vendor coverage  0..20  — are non-vendor units themselves covered by a step?
///   Exception burden     0..15  — less volume on exception-container steps = more of the strategy is data-driven.
///   Variability          0..15  — evenness of the pricing footprint across distinct pricing signatures.
///   Hygiene              -15..0 — guardrail deductions with notes.
/// Exceptions affect only the score, never coverage. Volume is units; when the caller could not
/// measure it, the review is flagged as unmeasured.
/// </summary>
public static class StrategyReviewScorer
{
    private const decimal WCoverage = 30m, WRounding = 20m, WNonVendor = 20m, WExceptions = 15m, WVariability = 15m;
    private const decimal HygieneFloor = -15m;

    /// <summary>
    /// Exception SKU count above which we just FLAG it as a management smell. This is a smell, not a volume
    /// threshold — a low-volume strategy with tens of thousands of SKU exceptions is still a generalization
    /// problem. Flag it, don't dock on it beyond the smooth <see cref="ExceptionFullPenaltyShare"/> penalty.
    /// </summary>
    private const int ExceptionCountSmell = 500;

    public static StrategyReview Score(StrategyReviewInput input)
    {
        System.ArgumentNullException.ThrowIfNull(input);

        long total = input.TotalUnits;
        long covered = input.CoveredUnits;
        // Zero or negative total units flags the review as unmeasured and zeroes volume coverage,
        // so the coverage pillar contributes 0.
        bool unmeasured = total <= 0;
        decimal volumeCoverage = total <= 0 ? 0m : (decimal)covered / total;
        // Item coverage is reported only and plays no part in any pillar.
        decimal itemCoverage = input.TotalItems <= 0 ? 0m : (decimal)input.CoveredItems / input.TotalItems;

        // 1. Coverage pillar — 0..30. Reaching the unit-volume of the universe.
        decimal coverage = WCoverage * volumeCoverage;

        // 2. Rounding consolidation pillar — 0..20.
        // Headline measure: the UNIT-volume share of covered items whose step rounds through a pricing scheme
        // with fewer price points than the vendor default (any scheme counts when no vendor default is known).
        int vendorDefault = input.VendorDefaultPricePoints;

        // A rounding is meaningful when it is coarser than the vendor default.
        bool MeaningfulRounding(int pp) => vendorDefault <= 0 || pp < vendorDefault;

        long roundedUnits = 0;
        foreach (var s in input.Steps)
        {
            // The scheme must resolve in PricePointsByScheme. An unknown scheme name contributes
            // no units even when HasRounding is set.
            if (s.HasRounding && s.RoundingScheme != null
                && input.PricePointsByScheme.TryGetValue(s.RoundingScheme, out var pp)
                && MeaningfulRounding(pp))
                roundedUnits += UnitsOf(input, s.Name);
        }

        // Units are summed per step, so the share is only as accurate as the per-rule unit
        // figures. Zero covered units gives 0 rather than a divide-by-zero.
        decimal roundedShare = covered <= 0 ? 0m : (decimal)roundedUnits / covered;

        // Tightness: over DISTINCT rounding schemes that resolve to a price-point table, the average of
        // 1 - (price points / vendor default), floored at 0. Coarser rounding scores higher. Dedupe by scheme so
        // two steps on the same scheme can't double-weight; unresolved scheme names are excluded.
        var distinctRounding = input.Steps
            .Where(s => s.HasRounding && !string.IsNullOrWhiteSpace(s.RoundingScheme))
            .Select(s => s.RoundingScheme!)
            .Distinct()
            .Where(input.PricePointsByScheme.ContainsKey)
            .OrderBy(n => n, System.StringComparer.Ordinal)
            .ToList();
        // Without a vendor default there is no ratio to take, so tightness is 0 even though every
        // scheme counts as meaningful in the share above.
        decimal tightness = distinctRounding.Count == 0 || vendorDefault <= 0
            ? 0m
            : distinctRounding.Average(n => 1m - System.Math.Min(1m, (decimal)input.PricePointsByScheme[n] / vendorDefault));

        // The blend weights are 0.7 and 0.3. For example, a rounded share of 0.8 and a tightness
        // of 0.5 give 20 × (0.56 + 0.15) = 14.2.
        decimal roundingPillar = WRounding * (0.7m * roundedShare + 0.3m * tightness);

        // 3. Non-vendor pillar — 0..20. Fraction of non-vendor UNITS covered by at least one step.
        decimal nonVendorShare = input.TotalNonVendorUnits <= 0
            ? 1m
            : (decimal)input.CoveredNonVendorUnits / input.TotalNonVendorUnits;
        // With no non-vendor units the share is 1, so this pillar awards the full 20.
        decimal nonVendorPillar = WNonVendor * nonVendorShare;

        // 4. Exception-burden pillar — 0..15. Share of covered volume on exception-container steps:
        //    no container volume = full marks; 10% or more of covered volume = zero marks.
        long containerVolume = input.Steps.Where(s => s.IsExceptionContainer).Sum(s => UnitsOf(input, s.Name));
        decimal containerShare = covered <= 0 ? 0m : (decimal)containerVolume / covered;
        // The share is scaled against the 10% cliff. For example, a 5% container share gives 15 ×
        // (1 − 0.5) = 7.5, and 10% or more gives 0.
        decimal exceptionPillar = WExceptions * (1m - System.Math.Min(1m, containerShare / 0.10m));

        // 5. Variability pillar — 0..15. Normalized Shannon evenness of the pricing footprint, volume-weighted.
        //    One effective pricing signature → 0; an even spread across many → higher. Orthogonal to exceptions.
        decimal variability = VariabilityHnorm(input);
        decimal variabilityPillar = WVariability * variability;

        // 6. Hygiene — judgment GUARDRAILS, not data-derived. Kept out of the 0–100 blend on purpose: they encode
        //    someone's belief about what's reliable, so blending them into the number would bake the bias into
        //    every downstream consumer. They surface as warnings and can only SUBTRACT (capped at -15), so a risky
        //    selector or messy authoring loses points without ever helping. Coverage ignores exceptions.
        var (hygiene, hygieneNotes) = Hygiene(input, covered);

        decimal raw = coverage + roundingPillar + nonVendorPillar + exceptionPillar + variabilityPillar + hygiene;
        // Clamping happens before the 1-decimal rounding, so the published total stays within
        // 0..100. Because each figure is rounded on its own, the rounded pillars may not add up
        // exactly to the rounded total.
        decimal total100 = Clamp(0m, 100m, raw); // a guardrail deduction can drag the score below the pillar sum

        return new StrategyReview(
            input.StrategyName,
            Round1(total100),
            Round1(coverage),
            Round1(roundingPillar),
            Round1(nonVendorPillar),
            Round1(exceptionPillar),
            Round1(variabilityPillar),
            Round1(hygiene),
            Round3(volumeCoverage),
            Round3(itemCoverage),
            Round3(roundedShare),
            Round3(tightness),
            Round3(nonVendorShare),
            Round3(containerShare),
            Round3(variability),
            unmeasured,
            hygieneNotes);
    }

    // Pillar weights for the rounding blend: actual rounding share dominates, tightness (how coarse) breaks ties.
    private const decimal ReachWeight = 0.7m, TightnessWeight = 0.3m;

    // Predominantly-exception share at which the exception pillar is fully zeroed (override-heavy cliff).
    private const decimal ExceptionFullPenaltyShare = 0.10m;

    /// <summary>
    /// Volume variability = normalized Shannon entropy (evenness) of the pricing footprint.
    /// Steps with positive units are grouped by pricing signature; p_i = a signature's units ÷ covered units,
    /// H = −Σ p log p, Hnorm = H / log n over n = distinct signatures, clamped to 0..1.
    /// Returns 0 when no units are covered or when at most one distinct signature is active.
    /// </summary>
    private static decimal VariabilityHnorm(StrategyReviewInput input)
    {
        long denominator = input.CoveredUnits;
        // The same covered-units denominator as in Score, so variability is 0 whenever the other
        // volume shares are.
        if (denominator <= 0) return 0m; // no units priced

        // Each step's units by its pricing signature; steps without units are skipped.
        var n = new System.Collections.Generic.List<(string sig, long units)>();
        foreach (var s in input.Steps)
        {
            long u = UnitsOf(input, s.Name);
            // Steps whose name isn't in UnitsByRule resolve to 0 units and are left out of the
            // footprint.
            if (u > 0) n.Add((s.PricingSignature, u));
        }
        var heads = n
            .GroupBy(x => x.sig, System.StringComparer.Ordinal)
            .Select(g => (sig: g.Key, u: g.Sum(x => x.units))) // units per DISTINCT pricing signature
            .OrderBy(x => x.sig, System.StringComparer.Ordinal)
            .ToList();

        int m = heads.Count;
        // A single signature would make the divisor ln 1 = 0, so it returns 0 before the division.
        if (m <= 1) return 0m; // 0 or 1 distinct pricing step = a single footprint = maximally consolidated

        // Evenness measured on volume over the active footprint: 1 = even, 0 = all collapse.
        double activeH = 0;
        foreach (var (_, u) in heads)
        {
            // Shares divide by CoveredUnits, not by the sum of these signature totals. If the
            // per-step units don't add up to CoveredUnits, the shares don't sum to 1, which is why
            // the result is clamped below. Example: signatures with 60 and 40 of 100 covered units
            // give H ≈ 0.673; divided by ln 2 ≈ 0.693, that is Hnorm ≈ 0.971.
            double pi = (double)u / (double)denominator; // units ÷ covered = share of the SKU universe
            if (pi > 0) activeH -= pi * System.Math.Log(pi);
        }
        // Log(m) is positive here because m is at least 2, so the division is defined.
        return (decimal)System.Math.Clamp(activeH / System.Math.Log(m), 0.0, 1.0);
    }

    /// <summary>
    /// Recommendation guardrails. Returns (≤0 deduction, row-level notes).
    /// Hygiene never helps (max 0), capped at -15 so the 0–100 ceiling stays meaningful. Coverage unchanged.
    /// </summary>
    private static (decimal deduction, List<string> notes) Hygiene(StrategyReviewInput input, long vc)
    {
        var notes = new List<string>();

        // Name-token reliance: vendor NAMES aren't stable keys, so never SELECT on them.
        long nameVolume = input.Steps.Where(s => s.UsesNameToken).Sum(s => UnitsOf(input, s.Name));
        // This deduction is scaled by volume. For example, 25% of covered units on name-token
        // steps gives −8 × 0.25 = −2. The note is added whenever any step uses a name token, even
        // a step with zero units.
        decimal nameDeduction = vc <= 0 ? 0m : -8m * ((decimal)nameVolume / vc);
        if (input.Steps.Any(s => s.UsesNameToken))
            notes.Add($"Name-based tokens on {input.Steps.Count(s => s.UsesNameToken)} step(s) — convert to numeric keys (VendorName→VendorNumber, DRAVEZA_TaxonomyNDesc→DRAVEZA_TaxonomyN).");

        // PricingStrategy reliance: uses the retailer's own code, which is not unique per SKU (two items in the same
        // shelf block can carry different codes). Graded, not proscribed: share of covered volume on PS-list steps.
        long psVolume = input.Steps.Where(s => s.UsesPricingStrategyCode).Sum(s => UnitsOf(input, s.Name));
        decimal psShare = vc <= 0 ? 0m : (decimal)psVolume / vc;
        // psShare × 4 reaches the −4 cap at a share of 1.
        decimal psDeduction = -System.Math.Min(4m, psShare * 4m); // soft flag: at most -4
        if (psVolume > 0) notes.Add($"PricingStrategy-code (A/B/C/D) reliance: {psShare:P0} of covered volume — risky (shelf neighbours can carry different PS codes); consider migrating to taxonomy/class.");

        // Collapsibility: a step selecting across multiple hierarchy levels should usually collapse to the lowest.
        int multiLevel = input.Steps.Count(s => s.HierarchyLevelsUsed.Count >= 2);
        // Each multi-level step costs 0.5, so six or more hit the −3 cap.
        decimal collapse = -System.Math.Min(3m, 0.5m * multiLevel);
        if (multiLevel > 0) notes.Add($"{multiLevel} step(s) over-select across hierarchy levels — collapse to the lowest level (Dept < Class < Fineline).");

        // Scope/placement hygiene: a step that can't earn its place, or a broad ALL step that is not last.
        int lastHeadline = -1;
        // This holds the index of the last non-container step, or −1 when every step is a
        // container. Containers after it don't stop a broad ALL step from counting as last.
        for (int i = 0; i < input.Steps.Count; i++) if (!input.Steps[i].IsExceptionContainer) lastHeadline = i;
        int scopeIssues = 0;
        for (int i = 0; i < input.Steps.Count; i++)
        {
            var s = input.Steps[i];
            if (s.IsExceptionContainer) continue;          // containers are judged by the exception pillar
            // Each `continue` stops the later checks, so a step adds at most one scope issue and
            // one note from the first three checks.
            if (!s.Active) { scopeIssues++; notes.Add($"Inactive step '{s.Name}' is retained but never prices."); continue; }
            if (s.IsNoOp) { scopeIssues++; notes.Add($"Step '{s.Name}' has no pricing action (no-op)."); continue; }
            if (s.HasMissingAsset) { scopeIssues++; notes.Add($"Step '{s.Name}' references a missing asset (rounding/min-max/cost-break/selection)."); continue; }
            if (s.IsBroadAll && i != lastHeadline) { scopeIssues++; notes.Add($"Broad 'ALL' step '{s.Name}' is not placed last — a catch-all default belongs last (else it overwrites specifics or is wasted)."); }
        }
        // Each scope issue costs one point, capped at −3.
        decimal scope = -System.Math.Min(3m, scopeIssues);

        // Missing non-vendor scoping.
        int mismatched = input.Steps.Count(s => s.IsCostBreakOrMargin && !s.TargetsNonVendorOnly && !s.IsExceptionContainer);
        // This check only adds a note and has no score effect.
        if (mismatched > 0) notes.Add($"{mismatched} cost-break/margin step(s) not scoped to non-vendor — those belong on non-vendor SKUs; vendor items should use vendor levels.");

        // Sanity: an exception COUNT above this managed-by-hand smell surfaces regardless of volume — a real
        // management smell. No score effect here; exceptions already dock the score via the exception-burden pillar.
        if (input.RawExceptionCount > ExceptionCountSmell) notes.Add($"{input.RawExceptionCount:N0} SKU exceptions — a management smell regardless of volume; consider generalizing into rules.");

        // The individual caps total −8 − 4 − 3 − 3 = −18, so this floor can bind. A strategy
        // hitting every cap gets −15.
        return (System.Math.Max(HygieneFloor, nameDeduction + psDeduction + collapse + scope), notes);
    }

    /// <summary>
    /// A rule name with no entry counts as 0 units rather than throwing.
    /// </summary>
    private static long UnitsOf(StrategyReviewInput input, string ruleName)
        => input.UnitsByRule.TryGetValue(ruleName, out var u) ? u : 0L;

    private static decimal Clamp(decimal lo, decimal hi, decimal v) => System.Math.Max(lo, System.Math.Min(hi, v));

    // Rounding follows MidpointRounding.AwayFromZero (not banker's rounding)
    // so the 1-decimal per-pillar figures are predictable and reproducible.
    private static decimal Round1(decimal v) => System.Math.Round(v, 1, System.MidpointRounding.AwayFromZero);
    /// <summary>
    /// Round3 is used for ratios, so they keep finer resolution than the 1-decimal point figures.
    /// </summary>
    private static decimal Round3(decimal v) => System.Math.Round(v, 3, System.MidpointRounding.AwayFromZero);
}
