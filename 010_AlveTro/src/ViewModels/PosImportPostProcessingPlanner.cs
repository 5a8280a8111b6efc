using AlveTro.Common.Enums;
namespace AlveTro.ViewModels;
/// <summary>
/// Pure planner for POS-import post-processing steps.
///
/// Nothing is planned unless the path runs the shared steps after success.
/// UpdateYardDepts runs for every POS type except RestOfWorld; the
/// main-table steps are emitted only when usePosMainTable is true, and
/// PopulateItems / RunPostRemapping only when the single main table is not used.
/// Duplicates are removed, keeping the first occurrence.
/// </summary>
public static class PosImportPostProcessingPlanner
{
    public static IReadOnlyList<PostUpdateProcessingStepType> Plan(PosImportPath path, bool usePosMainTable, bool useSingleMainTable = false)
    {
        var steps = new List<PostUpdateProcessingStepType>();
        // Paths that do not run the shared steps get an empty plan.
        if (!path.RunSharedAfterSuccess) return steps;

        // The explicit profile pins the full step order up front.
        if (path.PostProfile == PostProcessingProfile.FullExplicit)
        {
            steps.Add(PostUpdateProcessingStepType.LoadSelectionSettings);
            steps.Add(PostUpdateProcessingStepType.PopulateYardItemsTable);
            steps.Add(PostUpdateProcessingStepType.RefreshPosTotals);
            steps.Add(PostUpdateProcessingStepType.UpdateYardDepts);
            steps.Add(PostUpdateProcessingStepType.GeneratePurchaseOrderTags);
            steps.Add(PostUpdateProcessingStepType.RefreshTagHasTags);
        }

        if (path.AddRebuildSelectionLists)
            steps.Add(PostUpdateProcessingStepType.GeneratePurchaseOrderTags);

        // Yard-cascade runs for every PosType except RestOfWorld.
        if (path.PosType != PointOfSaleSystemTypeEnum.RestOfWorldPosPrice)
            steps.Add(PostUpdateProcessingStepType.UpdateYardDepts);
        // RefreshTagHasTags is added here and again at the end; Distinct keeps this earlier
        // position.
        steps.Add(PostUpdateProcessingStepType.RefreshTagHasTags);

        // Without the POS main table, the plan ends at the yard and tag steps.
        if (usePosMainTable)
        {
            // PopulateYardItemsTable is skipped for Simple(12) and SimpleWideItemIds(68).
            if (path.PosType != PointOfSaleSystemTypeEnum.SimpleTableFormat
                && path.PosType != PointOfSaleSystemTypeEnum.SimpleWideTableFormatItemIds)
                steps.Add(PostUpdateProcessingStepType.PopulateYardItemsTable);
            steps.Add(PostUpdateProcessingStepType.RefreshPosTotals);
            // With a single main table, items are not populated and no remapping runs.
            if (!useSingleMainTable)
            {
                steps.Add(PostUpdateProcessingStepType.PopulateItems);
                steps.Add(PostUpdateProcessingStepType.RunPostRemapping);
            }
            steps.Add(PostUpdateProcessingStepType.RefreshTagHasTags);
        }

        // Example: a non-explicit path with AddRebuildSelectionLists, a non-RestOfWorld type and
        // usePosMainTable false gives GeneratePurchaseOrderTags, UpdateYardDepts,
        // RefreshTagHasTags.
        return steps.Distinct().ToList();
    }

    /// <summary>
    /// Steps for the PO-only POS-import path; the same as the tag refresh.
    /// </summary>
    public static IReadOnlyList<PostUpdateProcessingStepType> PlanForPurchaseOrdersOnly()
        => PlanForTagRefreshOnly();

    /// <summary>
    /// Steps for a tag refresh on its own: generate the purchase-order tags,
    /// then refresh the hasTags flags.
    /// </summary>
    public static IReadOnlyList<PostUpdateProcessingStepType> PlanForTagRefreshOnly()
        => new[]
        {
            PostUpdateProcessingStepType.GeneratePurchaseOrderTags,
            PostUpdateProcessingStepType.RefreshTagHasTags,
        };
}
