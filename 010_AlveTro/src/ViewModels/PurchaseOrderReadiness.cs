namespace AlveTro.ViewModels;
/// <summary>
/// One import file that carries purchase orders.
/// </summary>
/// <param name="Label">How the file is named.</param>
/// <param name="Yard">The yard the file belongs to.</param>
/// <param name="ItemCount">Purchase-order lines found.</param>
/// <param name="YardHasData">Whether the yard holds data. False
///   when the yard has never been imported.</param>
public sealed record PurchaseOrderReadinessItem(
    string Label,
    string Yard,
    int    ItemCount,
    bool   YardHasData);
/// <summary>
/// The yard-readiness prompt for purchase orders: names the files that can be
/// applied, the ones whose yard has no data yet together with how to restore
/// that yard, and how many files could not be read.
/// </summary>
public static class PurchaseOrderReadiness
{
    /// <summary>How to restore a yard so that its purchase orders can be applied.</summary>
    public const string RestoreYardGuidance =
        "To fix it: under \"Files to show\" choose \"Backup Files\", tick that " +
        "yard's most recent file and click Restore, then tick the file and click " +
        "Import. The purchase order is applied straight after that yard imports.";
    /// <summary>
    /// The whole prompt, or null when there are neither purchase orders nor
    /// unreadable files.
    /// </summary>
    public static string? BuildDialogMessage(
        IReadOnlyList<PurchaseOrderReadinessItem> orders,
        int    unreadableFiles,
        string importFolder)
    {
        // With no orders and no unreadable files there is nothing to prompt about, so null tells
        // the caller to show nothing.
        if (orders.Count == 0 && unreadableFiles == 0)
            return null;

        // The opening sentence is always first, even when the only content is the unreadable-file
        // count.
        List<string> parts = new()
        {
            $"There are no new yard files to import in '{importFolder}', but " +
            "purchase orders are waiting there."
        };

        // Orders are split on YardHasData, so each order appears in exactly one of the two lists.
        List<PurchaseOrderReadinessItem> ready = orders.Where(o => o.YardHasData).ToList();
        if (ready.Count > 0)
        {
            parts.Add(
                $"Ready to apply:\n{Bullets(ready)}\n\nThey are applied when you " +
                "close this window.");
        }

        List<PurchaseOrderReadinessItem> missingYard = orders.Where(o => !o.YardHasData).ToList();
        if (missingYard.Count > 0)
        {
            // The restore guidance is included only when at least one order's yard has no data.
            parts.Add(
                "Cannot be applied yet, because the yard has no data in Margin " +
                $"Master:\n{Bullets(missingYard)}\n\n{RestoreYardGuidance}");
        }

        if (unreadableFiles > 0)
        {
            parts.Add($"{unreadableFiles} purchase-order file(s) could not be read. See " +
                      "the log for details.");
        }

        // Sections are separated by blank lines; for example, one ready order plus two unreadable
        // files gives three sections.
        return string.Join("\n\n", parts);
    }
    /// <summary>
    /// The log lines for purchase orders that could not be applied because their
    /// yard has no data: a header with one bullet per order, then the guidance.
    /// </summary>
    public static IReadOnlyList<string> BuildYardHasNoDataLines(
        IReadOnlyList<PurchaseOrderReadinessItem> skipped)
    {
        // An empty list yields no lines, so the caller logs nothing.
        if (skipped.Count == 0)
            return Array.Empty<string>();

        return new[]
        {
            $"{skipped.Count} purchase order(s) could not be applied because their " +
            $"yard has no data in AlveTro:\n{Bullets(skipped)}",
            RestoreYardGuidance
        };
    }
    /// <summary>
    /// One indented bullet per order, for example "  • A (3 item(s), yard Y)"; orders keep their
    /// input order.
    /// </summary>
    private static string Bullets(IEnumerable<PurchaseOrderReadinessItem> orders)
        => string.Join("\n", orders.Select(o => $"  • {o.Label} ({o.ItemCount} item(s), yard {o.Yard})"));
}
