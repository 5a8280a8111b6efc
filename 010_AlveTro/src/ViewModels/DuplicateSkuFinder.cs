namespace AlveTro.Common.Helper
{
    /// <summary>
    /// A SKU that belongs to more than one custom group of a strategy, with one row per group.
    /// </summary>
    public record DuplicateSku(string Sku, string Description, IReadOnlyList<GroupSkuRow> Groups);

    /// <summary>
    /// Folds the group membership rows of <c>ICustomGroupsService.GetGroupSkuRowsAsync</c> into one
    /// entry per SKU that sits in two or more distinct groups.
    /// </summary>
    public static class DuplicateSkuFinder
    {
        public static IReadOnlyList<DuplicateSku> FindDuplicates(IEnumerable<GroupSkuRow> rows)
        {
            // SQL Server compares SKUs without regard to case, so the grouping does the same.
            return (rows ?? [])
                .Where(r => !string.IsNullOrWhiteSpace(r.Sku))
                .GroupBy(r => r.Sku!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(r => r.GroupId).Distinct().Count() > 1)
                .Select(g => new DuplicateSku(
                    g.Key,
                    g.Select(r => r.Description).FirstOrDefault(d => !string.IsNullOrEmpty(d)) ?? string.Empty,
                    g.OrderBy(r => r.StepNumber).ToList()))
                .ToList();
        }
    }
}
