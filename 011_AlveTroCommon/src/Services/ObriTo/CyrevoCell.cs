/*
 * Holds the running counts and decimal sums for a group of item records. Add merges another cell
 * into this one field by field, including the fit, projection, current and lever tables, and grows
 * the rounded lever list to match. ForScheme views the cell under one rounding scheme: it makes a
 * shallow copy whose lever table is that scheme's table, and rebuilds the candidate projection
 * from it.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// Accumulates item records and rolls them up by ObriTo department.
/// </summary>
public sealed class CyrevoCell
{
    public int Items { get; set; }
    public int InvalidItems { get; set; }
    public int VendorItems { get; set; }
    public decimal VendorUnits { get; set; }
    public int NonVendorItems { get; set; }
    public decimal NonVendorUnits { get; set; }
    public decimal NonVendorSales { get; set; }
    public decimal NonVendorGrossProfit { get; set; }
    public int MatchedItems { get; set; }
    public decimal MatchedUnits { get; set; }
    public int DravezaOnlyItems { get; set; }
    public decimal DravezaOnlyUnits { get; set; }
    public int UnknownMatchItems { get; set; }
    public decimal UnknownMatchUnits { get; set; }
    public int NoTvRowItems { get; set; }
    public int PackSizeSuspectItems { get; set; }
    public decimal PackSizeSuspectUnits { get; set; }
    public string DeptDesc { get; set; }
    /// <summary>
    /// Fit and Projection each hold four entries, one per candidate index 0 to 3, and Add merges
    /// them pairwise on that fixed count.
    /// </summary>
    public CyrevoFitSums[] Fit { get; private set; } = [new(), new(), new(), new()];
    public CyrevoProjectionSums[,] Projection { get; private set; } = CreateProjection();
    public CyrevoProjectionSums Current { get; private set; } = new();
    public int SellingItems { get; set; }
    /// <summary>
    /// Levers has one row per entry of CyrevoLevers.All and two columns: column 0 takes the lever
    /// price as is, and column 1 applies no decreases.
    /// </summary>
    public CyrevoProjectionSums[,] Levers { get; private set; } = CreateProjection(CyrevoLevers.All.Length);
    /// <summary>One level table per rounding scheme, indexed <c>scheme - 1</c>.</summary>
    public List<CyrevoProjectionSums[,]> RoundedLevers { get; private set; } = new();

    /// <summary>
    /// This is an empty lever-sized table, which Add uses when it has to grow RoundedLevers to
    /// match another cell.
    /// </summary>
    internal static CyrevoProjectionSums[,] CreateLevers() => CreateProjection(CyrevoLevers.All.Length);

    /// <summary>
    /// The projection for a lever choice: column 0 takes the lever price as is, column 1 (no
    /// decreases) never goes below the current price.
    /// </summary>
    public CyrevoProjectionSums Lever(CyrevoLeverChoice choice) => Levers[(int)choice.Lever, choice.NoDecreases ? 1 : 0];

    public CyrevoCell ForScheme(int scheme)
    {
        // Scheme 0, a negative scheme or a scheme past the list returns this same instance, not a
        // copy. With two rounded tables, scheme 3 gives back the original, so changes to the
        // result change the original too.
        if (scheme <= 0 || scheme > RoundedLevers.Count)
        {
            return this;
        }

        // MemberwiseClone copies references, so the clone shares Fit, Current and the sums objects
        // with the original; calling Add on the clone would change the original's totals.
        var c = (CyrevoCell)MemberwiseClone();
        c.Levers = RoundedLevers[scheme - 1];
        // The clone gets an empty list, so a later ForScheme on the clone returns the clone
        // itself.
        c.RoundedLevers = new();
        // A fresh array leaves the original's Projection untouched. Each candidate row points at
        // the lever row that FromCandidate maps it to, sharing those sums objects.
        c.Projection = new CyrevoProjectionSums[4, 2];
        for (int i = 0; i < 4; i++)
        {
            int li = (int)CyrevoLevers.FromCandidate((CyrevoCandidate)i);
            c.Projection[i, 0] = c.Levers[li, 0];
            c.Projection[i, 1] = c.Levers[li, 1];
        }
        return c;
    }

    private static CyrevoProjectionSums[,] CreateProjection(int count = 4)
    {
        var table = new CyrevoProjectionSums[count, 2];
        for (int i = 0; i < count; i++)
        {
            table[i, 0] = new CyrevoProjectionSums();
            table[i, 1] = new CyrevoProjectionSums();
        }
        return table;
    }

    public void Add(CyrevoCell o)
    {
        this.Items += o.Items;
        this.InvalidItems += o.InvalidItems;
        this.VendorItems += o.VendorItems;
        this.VendorUnits += o.VendorUnits;
        this.NonVendorItems += o.NonVendorItems;
        this.NonVendorUnits += o.NonVendorUnits;
        this.NonVendorSales += o.NonVendorSales;
        this.NonVendorGrossProfit += o.NonVendorGrossProfit;
        this.MatchedItems += o.MatchedItems;
        this.MatchedUnits += o.MatchedUnits;
        this.DravezaOnlyItems += o.DravezaOnlyItems;
        this.DravezaOnlyUnits += o.DravezaOnlyUnits;
        this.UnknownMatchItems += o.UnknownMatchItems;
        this.UnknownMatchUnits += o.UnknownMatchUnits;
        this.NoTvRowItems += o.NoTvRowItems;
        this.PackSizeSuspectItems += o.PackSizeSuspectItems;
        this.PackSizeSuspectUnits += o.PackSizeSuspectUnits;
        // The cell keeps the first non-null description it sees; later descriptions are ignored.
        this.DeptDesc ??= o.DeptDesc;
        for (int i = 0; i < 4; i++)
        {
            Fit[i].Add(o.Fit[i]);
            Projection[i, 0].Add(o.Projection[i, 0]);
            Projection[i, 1].Add(o.Projection[i, 1]);
        }
        Current.Add(o.Current);
        this.SellingItems += o.SellingItems;
        // Row count comes from this cell's table, so o needs at least as many lever rows.
        for (int i = 0; i < Levers.GetLength(0); i++)
        {
            Levers[i, 0].Add(o.Levers[i, 0]);
            Levers[i, 1].Add(o.Levers[i, 1]);
        }
        // If this cell has 1 scheme and o has 3, two zeroed tables are added first, then all three
        // are merged. Schemes this cell has beyond o's count stay as they are.
        while (RoundedLevers.Count < o.RoundedLevers.Count)
        {
            RoundedLevers.Add(CreateLevers());
        }
        for (int scheme = 0; scheme < o.RoundedLevers.Count; scheme++)
        {
            for (int i = 0; i < CyrevoLevers.All.Length; i++)
            {
                RoundedLevers[scheme][i, 0].Add(o.RoundedLevers[scheme][i, 0]);
                RoundedLevers[scheme][i, 1].Add(o.RoundedLevers[scheme][i, 1]);
            }
        }
    }
}
