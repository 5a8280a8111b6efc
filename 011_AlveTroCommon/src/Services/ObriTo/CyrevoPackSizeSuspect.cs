namespace AlveTro.Common.Services.ObriTo;

// A catalog item whose suggested retail says the item is packed differently: far
// below (may be a store pack) or far above (may be sold each, listed by the box).
public sealed record CyrevoPackSizeSuspect(
    string Store,
    string Sku,
    string Dept,
    decimal CurrentPrice,
    decimal SuggestedRetail,
    decimal Units,
    string? Description = null)
{
    // Suggested retail divided by the current price; zero when there is no price.
    public decimal Ratio => CurrentPrice > 0m ? SuggestedRetail / CurrentPrice : 0m;

    /// <summary>
    /// Under 0.50 counts as no suggested retail before any comparison to price. A suggested retail
    /// equal to the current price falls in the "far below" branch.
    /// </summary>
    public string Reason => SuggestedRetail < 0.50m
        ? "No real suggested retail in the catalog"
        : SuggestedRetail <= CurrentPrice
            ? "Suggested retail far below: may be a store pack, or priced high"
            : "Suggested retail far above: may be sold each but listed by the box";
}
