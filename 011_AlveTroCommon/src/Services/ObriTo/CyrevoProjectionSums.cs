/*
 * Holds sales and gross-profit totals before and after the price changes. Add merges another
 * instance by summing every stored field pairwise, so a group's totals are the sums of its parts.
 * ChangedUnits and AnnualDollars are computed from the direction splits on each read, so they stay
 * in step after any Add. Unchanged builds a baseline copy where nothing moves.
 */
namespace AlveTro.Common.Services.ObriTo;

// Sales and gross profit before and after the plan's price changes.
public sealed class CyrevoProjectionSums
{
    public int Items { get; set; }
    public decimal Units { get; set; }
    public decimal SalesBefore { get; set; }
    public decimal GrossProfitBefore { get; set; }
    public decimal SalesAfter { get; set; }
    public decimal GrossProfitAfter { get; set; }

    // The plan's changes, split by direction.
    public int IncreaseItems { get; set; }
    public decimal IncreaseUnits { get; set; }
    public decimal IncreaseDollars { get; set; }
    public int DecreaseItems { get; set; }
    public decimal DecreaseUnits { get; set; }
    public decimal DecreaseDollars { get; set; }
    public int UnchangedItems { get; set; }

    public decimal ChangedUnits => IncreaseUnits + DecreaseUnits;

    /// <summary>
    /// Net dollars from the plan's changes, e.g. IncreaseDollars 120 and DecreaseDollars 45 give
    /// 75; negative when decreases outweigh increases.
    /// </summary>
    public decimal AnnualDollars => IncreaseDollars - DecreaseDollars;

    /// <summary>
    /// Changes this instance in place and leaves o as it was.
    /// </summary>
    public void Add(CyrevoProjectionSums o)
    {
        Items += o.Items;
        Units += o.Units;
        SalesBefore += o.SalesBefore;
        GrossProfitBefore += o.GrossProfitBefore;
        SalesAfter += o.SalesAfter;
        GrossProfitAfter += o.GrossProfitAfter;
        IncreaseItems += o.IncreaseItems;
        IncreaseUnits += o.IncreaseUnits;
        IncreaseDollars += o.IncreaseDollars;
        DecreaseItems += o.DecreaseItems;
        DecreaseUnits += o.DecreaseUnits;
        DecreaseDollars += o.DecreaseDollars;
        UnchangedItems += o.UnchangedItems;
    }

    // The same sums with no item changing price: after equals before.
    public CyrevoProjectionSums Unchanged() => new()
    {
        Items = Items,
        Units = Units,
        SalesBefore = SalesBefore,
        GrossProfitBefore = GrossProfitBefore,
        SalesAfter = SalesBefore,
        GrossProfitAfter = GrossProfitBefore,
        UnchangedItems = Items
    };
}
