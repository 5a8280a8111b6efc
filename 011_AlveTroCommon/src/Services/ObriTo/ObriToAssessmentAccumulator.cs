/*
 * Folds assessment rows into per-cell running totals kept in Cells, plus a list of pack-size
 * suspect rows and a first-seen code description map. Add normalizes the row's codes and
 * awareness, records descriptions, and creates the cell on first sight with one rounded lever
 * table per context scheme. It then calls Accumulate, which fills the cell's counters, projections
 * and fit statistics. Accumulate returns true for a pack-size suspect so that Add can record the
 * row. The context supplies the profile, the rounding schemes and the margin bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>Incremental assessment write model. Rows are consumed and never
/// retained; memory is bounded by the number of distinct cells (store,
/// taxonomy, awareness code, under-$10 flag), independent of item count.</summary>
public sealed class ObriToAssessmentAccumulator
{
    /// <summary>
    /// Code maps null or whitespace to this value, so an empty code means "no code": Describe skips
    /// it and a suspect reports a null department.
    /// </summary>
    public const string BlankDepartment = "";
    private readonly CyrevoContext _context;

    public ObriToAssessmentAccumulator(CyrevoContext context)
    {
        _context = context;
    }

    public Dictionary<CyrevoCellKey, CyrevoCell> Cells { get; } = new();
    public List<CyrevoPackSizeSuspect> PackSizeSuspects { get; } = new();

    /// <summary>(depth, code) -> description; the first description seen wins.
    /// Depth 1-4 corresponds to CyrevoRow.Dept/Category/SubCategory/ProductGroup
    /// respectively.</summary>
    public Dictionary<(int Depth, string Code), string> Descriptions { get; } = new();

    public void Add(CyrevoRow row)
    {
        var dept = Code(row.Dept);
        var category = Code(row.Category);
        var subCategory = Code(row.SubCategory);
        var productGroup = Code(row.ProductGroup);
        Describe(1, dept, row.DeptDesc);
        Describe(2, category, row.CategoryDesc);
        Describe(3, subCategory, row.SubCategoryDesc);
        Describe(4, productGroup, row.ProductGroupDesc);
        var awareness = _context.Profile.Normalize(row.Awareness);
        var price = row.CurrentPrice;
        // A decimal of 1000 at scale 2 is 10.00, so a price of 9.99 sets the flag and 10.00 or 0
        // clears it. The store is trimmed but not uppercased, unlike the taxonomy codes.
        var key = new CyrevoCellKey(
            row.Store.Trim(), dept,
            awareness,
            price > 0m && price < new decimal(1000, 0, 0, false, 2),
            category, subCategory, productGroup);
        if (!Cells.TryGetValue(key, out var cell))
        {
            // DeptDesc comes from whichever row creates the cell. RoundedLevers gets one table per
            // scheme so that index t matches context.Schemes[t].
            cell = new CyrevoCell { DeptDesc = string.IsNullOrWhiteSpace(row.DeptDesc) ? null : row.DeptDesc.Trim() };
            for (int i = 0; i < _context.Schemes.Count; i++)
                cell.RoundedLevers.Add(CyrevoCell.CreateLevers());
            Cells[key] = cell;
        }
        if (Accumulate(cell, row, _context))
            PackSizeSuspects.Add(new CyrevoPackSizeSuspect(
                row.Store.Trim(),
                row.Sku.Trim(),
                dept.Length > 0 ? dept : null,
                price,
                row.Retail,
                Math.Max(row.Units, 0m),
                string.IsNullOrWhiteSpace(row.Description) ? null : row.Description.Trim()));
    }

    /// <summary>
    /// Uppercasing and trimming make " ab" and "AB" the same cell and description key.
    /// </summary>
    private static string Code(string? value) =>
        string.IsNullOrWhiteSpace(value) ? BlankDepartment : value.Trim().ToUpperInvariant();

    private void Describe(int depth, string code, string? description)
    {
        if (code.Length > 0 && !string.IsNullOrWhiteSpace(description))
            Descriptions.TryAdd((depth, code), description.Trim());
    }

    // A pack-size suspect has a vendor retail under half or over double its
    // current price.
    internal static bool IsPackSizeSuspect(CyrevoRow row) =>
        row.CurrentPrice > 0m && row.Retail > 0m &&
        (row.Retail / row.CurrentPrice < new decimal(50, 0, 0, false, 2) ||
         row.Retail / row.CurrentPrice > new decimal(200, 0, 0, false, 2));

    /// <summary>
    /// Returns true only for a vendor row that passes the margin check and is a pack-size suspect;
    /// every other row returns false.
    /// </summary>
    internal static bool Accumulate(CyrevoCell cell, CyrevoRow row, CyrevoContext context)
    {
        cell.Items++;
        var cp = row.CurrentPrice;
        var cost = row.Cost;
        // Negative units are clamped to zero, so such a row adds counts but no unit weight.
        var units = Math.Max(row.Units, 0m);
        var hasMargin = cost > 0m && cp > 0m;
        if (hasMargin)
        {
            // For example, cp 10 and cost 6 give 0.40, which is kept only if it lies within
            // ExcludeMarginsBelow..ExcludeMarginsAbove. A zero cost or price counts as invalid.
            var margin = (cp - cost) / cp;
            hasMargin = margin <= context.ExcludeMarginsAbove && margin >= context.ExcludeMarginsBelow;
        }
        if (!hasMargin) { cell.InvalidItems++; return false; }

        // Non-vendor rows only count toward the non-vendor totals.
        if (!row.IsVendor)
        {
            cell.NonVendorItems++;
            cell.NonVendorUnits += units;
            cell.NonVendorSales += cp * units;
            cell.NonVendorGrossProfit += (cp - cost) * units;
            return false;
        }

        cell.VendorItems++;
        cell.VendorUnits += units;
        // A null TvMatched is tallied as unknown. HasTvRow is tracked separately, so a row can be
        // counted in both places.
        if (row.TvMatched is { } matched)
        {
            if (matched) { cell.MatchedItems++; cell.MatchedUnits += units; }
            else { cell.DravezaOnlyItems++; cell.DravezaOnlyUnits += units; }
        }
        else { cell.UnknownMatchItems++; cell.UnknownMatchUnits += units; }
        if (!row.HasTvRow) cell.NoTvRowItems++;

        // Candidate and lever prices fall back to the current price when
        // missing; a pack-size suspect always uses the fallback.
        var suspect = IsPackSizeSuspect(row);

        // Missing volume is valid zero weight, not an invalid item; it still
        // belongs in current sales/GP.
        AddProjection(cell.Current, cp, cp, cost, units);
        // [i, 0] takes the candidate as is; [i, 1] never goes below current.
        for (int i = 0; i < 4; i++)
        {
            // The loop casts 0..3 to CyrevoCandidate slots regardless of which slots the profile
            // has. A suspect forces the price back to cp.
            var candidateRaw = suspect ? 0m : CyrevoCandidates.Price(row, (CyrevoCandidate)i);
            var candidate = candidateRaw > 0m ? candidateRaw : cp;
            AddProjection(cell.Projection[i, 0], cp, candidate, cost, units);
            // For example, with cp 5.00 and a candidate of 4.50, column 0 records a 0.50 decrease
            // per unit and column 1 records the item as unchanged.
            AddProjection(cell.Projection[i, 1], cp, Math.Max(candidate, cp), cost, units);
        }
        // Levers likewise, plus one copy per rounding scheme; the exact
        // smallest-cost lever is never rounded.
        foreach (var lever in CyrevoLevers.All)
        {
            var candidateRaw = suspect ? 0m : CyrevoLevers.Price(row, lever);
            var candidate = candidateRaw > 0m ? candidateRaw : cp;
            AddProjection(cell.Levers[(int)lever, 0], cp, candidate, cost, units);
            AddProjection(cell.Levers[(int)lever, 1], cp, Math.Max(candidate, cp), cost, units);
            for (int t = 0; t < context.Schemes.Count && t < cell.RoundedLevers.Count; t++)
            {
                var scheme = context.Schemes[t];
                var roundedDirect = candidate;
                var roundedNeverLower = Math.Max(candidate, cp);
                // Rounding applies only when a raw price exists and the lever isn't
                // ExactSmallestCost. Otherwise both rounded columns equal the unrounded ones. A
                // null or non-positive result from Apply falls back to cp.
                if (lever != CyrevoLever.ExactSmallestCost && candidateRaw > 0m)
                {
                    roundedDirect = scheme.Apply(candidateRaw, cp, false) is { } rounded && rounded > 0m ? rounded : cp;
                    roundedNeverLower = scheme.Apply(candidateRaw, cp, true) is { } roundedUp && roundedUp > 0m ? roundedUp : cp;
                }
                AddProjection(cell.RoundedLevers[t][(int)lever, 0], cp, roundedDirect, cost, units);
                AddProjection(cell.RoundedLevers[t][(int)lever, 1], cp, roundedNeverLower, cost, units);
            }
        }

        // Returning here means suspects are never counted in SellingItems or Fit.
        if (suspect)
        {
            cell.PackSizeSuspectItems++;
            cell.PackSizeSuspectUnits += units;
            return true;  // the caller records this row in PackSizeSuspects
        }
        if (units > 0m) cell.SellingItems++;
        // Fit requires a TV row, positive units and a positive price for every profile candidate.
        // The loop below still runs over all four slots.
        if (!row.HasTvRow || units <= 0m || context.Profile.Candidates.Any(c => CyrevoCandidates.Price(row, c) <= 0m))
            return false;
        // For example, cp 5.00 gives a near band of 0.20, and cp 50.00 gives 1.00.
        var earlyThreshold = Math.Max(0.2000m, 0.0200m * cp);
        // Fit of each candidate against the current price: exact (under half a
        // cent), near (within the larger of $0.20 and 2%), above or below.
        for (int i = 0; i < 4; i++)
        {
            var e = CyrevoCandidates.Price(row, (CyrevoCandidate)i);
            var difference = cp - e;
            var absolute = Math.Abs(difference);
            var fit = cell.Fit[i];
            fit.Items++;
            fit.Units += units;
            // Relative error is capped at 1 per unit. For example, cp 10 and e 30 add units × 1,
            // not units × 2.
            fit.ErrorUnits += units * Math.Min(absolute / cp, 1.0m);
            fit.AbsoluteDollars += units * absolute;
            // 0.005 is half a cent. Because difference is cp − e, "Above" means the current price
            // is above the candidate. For example, cp 10.00 and e 9.00 at 2% is outside the 0.20
            // band and counts as Above.
            if (absolute < new decimal(5, 0, 0, false, 3)) { fit.ExactItems++; fit.ExactUnits += units; }
            else if (absolute <= earlyThreshold) { fit.NearItems++; fit.NearUnits += units; }
            else if (difference > 0m) { fit.AboveItems++; fit.AboveUnits += units; }
            else { fit.BelowItems++; fit.BelowUnits += units; }
        }
        return false;  // not a suspect
    }

    /// <summary>
    /// "Before" totals use cp and "after" totals use q, with the change classified by the sign of q
    /// − cp. Unchanged rows add to the item count but not to any unit or dollar total.
    /// </summary>
    private static void AddProjection(CyrevoProjectionSums sums, decimal cp, decimal q, decimal cost, decimal units)
    {
        sums.Items++;
        sums.Units += units;
        sums.SalesBefore += cp * units; sums.GrossProfitBefore += (cp - cost) * units;
        sums.SalesAfter += q * units; sums.GrossProfitAfter += (q - cost) * units;
        var delta = q - cp;
        if (delta > 0m) { sums.IncreaseItems++; sums.IncreaseUnits += units; sums.IncreaseDollars += delta * units; }
        else if (delta < 0m) { sums.DecreaseItems++; sums.DecreaseUnits += units; sums.DecreaseDollars += -delta * units; }
        else { sums.UnchangedItems++; }
    }
}
