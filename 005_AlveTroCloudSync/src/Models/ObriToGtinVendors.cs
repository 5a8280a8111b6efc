namespace AlveTro.CloudSync.Models;

/// <summary>
/// Which <c>dbo.VendorGTIN</c> rows belong to each ObriTo brand.
///
/// ObriTo migrated most suppliers from <c>Vendor=2</c> (TVGTIN) to <c>Vendor=3</c> (DRAVEZA "Best
/// Buy GTIN") but intentionally left a handful on 2 — and a supplier on 2 is only reachable if it
/// has an <c>SybefenItemNumber</c> UPC in <c>dbo.TV_TVGTIN_SL</c>/<c>TV_TVGTIN</c>. So the pre-cutover
/// feed belongs to 2, and the post-cutover feed belongs to 3 + the 2-holdouts. Under ObriTo both
/// rows are live, and <c>dbo.pGTINs_Generate</c> unions them; <c>TV_VendorGTIN_Proc</c> then decides
/// per UPC which GTIN wins. Brand = the TRANSFORM feed, not the vendor, so this set is ALWAYS read.
///
/// <para>The cutover boundary is each brand's latest <c>TV_VendorGTIN_Proc.Time</c>
/// (<see cref="ObriToVendorGtinTrustDecider.GetLastProcTime"/>; deliberately not <c>Application
/// .ValueReceiveDate</c> — that is also stamped by UpdateCheck, which ObriTo never uses).</para>
/// </summary>
public static class ObriToGtinVendors
{
    /// <summary>Pre-cutover GTIN feed (TVGTIN) — also the only feed for TV_New_Items brands.</summary>
    public const int ObriTo = 2;

    /// <summary>Post-cutover GTIN feed (DRAVEZA "Best Buy GTIN"). Always paired with <see cref="ObriTo"/>.</summary>
    public const int TorlaTec = 3;

    /// <summary>
    /// <paramref name="transitioned"/> is false only when TVGTIN has received nothing recently —
    /// that feed has stopped, so continuing to sync it is just transferring stale, superseded rows.
    /// Names the vendors to pull, in ADD ORDER: where <c>dbo.TV_VendorGTIN_Proc</c> finds an identical
    /// row for the same UPC on two vendors it keeps the one synced FIRST and drops the later
    /// (<c>IF EXISTS ... WHERE Vendor = @Vendor ... WHERE UPC AND GTIN ...</c>), and
    /// <c>TV_VendorGTIN_Assign</c> then takes the BIGGER GTIN — so a 14-digit format holdout on 2
    /// would beat the 13-digit one on 3 unless 3 is added first.
    /// </summary>
    public static int[] For(bool transitioned) => transitioned ? [TorlaTec, ObriTo] : [ObriTo];
}
