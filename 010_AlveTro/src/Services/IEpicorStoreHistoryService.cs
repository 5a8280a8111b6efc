using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.Services
{
    /// <summary>
    /// Keeps per-ordinal discovery history for EPICOR yards that are found on the web or in files.
    /// </summary>
    public interface IEpicorStoreHistoryService
    {
        /// <summary>
        /// Inserts one genuinely-new EPICOR yard into MM_POS_STORE_EPICOR_STORE_CODE
        /// (for the ordinal, with no POS store) and upserts a discovery history row for it.
        /// Skips ordinals that are already mapped.
        /// </summary>
        Task InsertNewEpicorStoreAsync(int ordinal, string vendorStoreNumber, string source);

        /// <summary>
        /// Compares the freshly fetched yards (by ordinal) against MM_POS_STORE_EPICOR_STORE_CODE
        /// and upserts a discovery history row for every ordinal present in either set —
        /// stamping LastDiscoveredOn and recording whether each yard currently has a POS store.
        /// </summary>
        /// <param name="source">Which discovery path ran ('WEB' or 'INFILE').</param>
        /// <param name="stores">Yards returned by this discovery run, ordinal-bearing entries included.</param>
        System.Threading.Tasks.Task RecordEpicorStoreDiscoveryHistoryAsync(
            string source,
            System.Collections.Generic.IEnumerable<(int Ordinal, int? SkuOrRecordCount, StoreManagerInfo? Registry)> stores);

        /// <summary>
        /// Records Newly-Discovered history for ordinals whose StoreManagerInfo was not found on any
        /// of the three in-file sources (yard sheet / route tag / section tag). These yards are
        /// persisted to MM_POS_STORE without VendorStoreNumber, MainTableSuffix, or ImportDirectory.
        /// </summary>
        System.Threading.Tasks.Task RecordEpicorInfileStoreHistoryAsync(System.Collections.Generic.IReadOnlyCollection<int> unmappedOrdinals);
    }
}
