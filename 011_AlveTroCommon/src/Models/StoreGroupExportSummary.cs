/*
 * Pairs the store groups chosen for export with a list of per-group export details. The list
 * starts empty and callers add to it. Two properties total the planned and exported record counts
 * across all details.
 */
namespace AlveTro.Common.Models
{
    using AlveTro.Common.Models.DapperModels;

    public class StoreGroupExportSummary
    {
        public StoreGroupExportSummary(List<StoreGroup> storeGroups)
        {
            StoreGroups = storeGroups;
            StoreGroupExportDetails = new List<StoreGroupExportDetail>();
        }

        public int TotalRecordsToExportCount
        {
            get
            {
                // Sums the per-group counts; a null list gives 0, since the setter allows it to be
                // replaced with null.
                return StoreGroupExportDetails?.Sum(x => x.GroupTotalExportRecordCount) ?? 0;
            }
        }

        public int TotalGroupRecordsExported
        {
            get
            {
                return StoreGroupExportDetails?.Sum(x => x.GroupRecordsExported) ?? 0;
            }
        }

        public List<StoreGroup> StoreGroups { get; set; }

        public List<StoreGroupExportDetail> StoreGroupExportDetails { get; set; }
    }
}
