using AlveTro.Common.Enums;

namespace AlveTro.CloudSync.Models
{
    /// <summary>
    /// Holds information for syncing a Vendor.
    /// </summary>
    public class VendorSyncRequest : IVendorSyncRequest
    {
        /// <summary>
        /// Vendor, identifies which Vendor to sync (i.e. SYBEFEN, TVSoft, DRAVEZA etc.)
        /// </summary>
        public VendorTypeEnum Vendor { get; init; }
        public string VendorName => Vendor.ToString();
        /// <summary>
        /// Used to pass additional parameters to the sync processor.  This allows for flexibility in what data is sent to the sync processor.
        /// </summary>
        public Dictionary<string, object> Parameters { get; init; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// If set, specifies which tables to sync for the vendor.  If not set, all tables for the vendor are synced.
        /// </summary>
        public List<SyncableTable> TablesToSync { get; init; }
        /// <summary>
        /// Copied unchanged onto every table request this object builds.
        /// </summary>
        public int? BatchSize { get; init; }

        /// <summary>
        /// Converts this vendor sync request into table-level sync requests.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when the vendor has no tables configured for sync.</exception>
        public TableSyncRequest[] GetTableRequests()
        {
            // Throws before any request is built, so an unsupported vendor never yields a partial
            // list.
            var vendorTables = GetTablesForVendor(Vendor);

            if (vendorTables.Count == 0)
            {
                throw new ArgumentException(
                    $"Vendor '{Vendor}' is not supported or has no tables configured for sync.");
            }

            // A table listed in TablesToSync that this vendor does not own is skipped silently
            // rather than raising an error.
            var tablesToSync = TablesToSync ?? vendorTables;
            var requests = new List<TableSyncRequest>();

            foreach (var table in tablesToSync)
            {
                if (!vendorTables.Contains(table))
                {
                    continue;
                }

                // Build the filter for Zone/StoreNumber-partitioned tables, or leave null
                // for tables that need the full local set (customer lookups, etc.)
                ITableFilterParameters filterParams = null;
                byte[] startingRowVersionOverride = null;

                // SybefenZoneRecords builds its own requests and continues; every other case falls
                // through to the single request at the end of the loop.
                switch (table)
                {
                    case SyncableTable.SybefenZoneRecords:
                        // Sync each zone separately, with zone 99999 ordered first.
                        var sybefenZoneZones = new List<int>();

                    // ObriToTesting always uses zones 41001 and 99999 and ignores any Zones
                    // parameter.
                    if (Vendor == VendorTypeEnum.ObriToTesting)
                    {
                        sybefenZoneZones.Add(41001);
                        sybefenZoneZones.Add(99999);
                    }
                    else if (Parameters.TryGetValue("Zones", out var zonesParam) &&
                             zonesParam is int[] zonesArr)
                        {
                            sybefenZoneZones.AddRange(zonesArr);
                            // 99999 is added only when missing, so passing it explicitly does not
                            // produce a duplicate request.
                            if (!sybefenZoneZones.Contains(99999)) sybefenZoneZones.Add(99999);
                        }
                        else
                        {
                            sybefenZoneZones.Add(99999);
                        }

                        // The descending sort puts true before false, so 99999 runs first. LINQ's
                        // stable sort keeps the remaining zones in their given order, for example
                        // [5, 99999, 3] becomes [99999, 5, 3].
                        var sybefenZoneOrdered = sybefenZoneZones.OrderByDescending(z => z == 99999).ToList();
                        bool sybefenFirstZone = true;
                        foreach (var zone in sybefenZoneOrdered)
                        {
                            requests.Add(new TableSyncRequest
                            {
                                Table = table,
                                BatchSize = BatchSize,
                                FilterParameters = WhereInParametersFactory.ForInt("Zone", zone),
                                // Key-scoped incremental query — keeps the table's rowversion
                                // watermark correct
                                ApplyFilterToRowVersionQuery = true,
                                // Zones 2+ reuse the schema zone 1 just verified — otherwise
                                // the schema checks and conflict spool get recomputed every pass
                                SkipSchemaCheck = !sybefenFirstZone,
                                PruneOutOfScopeRows = false,
                                ValidateCountAfterSync = true
                            });
                            // Only the first request in the ordered list, zone 99999, runs the
                            // schema check.
                            sybefenFirstZone = false;
                        }
                        continue;

                    case SyncableTable.SybefenStoreDepartmentZoneRecords:
                        // Without StoreNumbers the filter stays null and the whole table is read,
                        // but the zero rowversion below is still applied.
                        if (Parameters.TryGetValue("StoreNumbers", out var storesParam) &&
                            storesParam is string[] storeNumbers && storeNumbers.Length > 0)
                        {
                            filterParams = WhereInParametersFactory.ForStringWithLeadingZeroStrip(
                                "StoreNumber", storeNumbers);
                        }
                        // Send a sentinel 8-byte rowversion (all zeros) to bypass the RowVersionTracking
                        // lookup entirely.
                        startingRowVersionOverride = new byte[8];  // SInt64 0
                        // The zeroed 8-byte array is the only override any request sets; all other
                        // tables keep a null override.
                        break;

                    case SyncableTable.DRAVEZACatalogRecords:
                        if (Parameters.TryGetValue("RSCNums", out var rscParam) &&
                            rscParam is string[] rscNums && rscNums.Length > 0)
                        {
                            // Without RSCNums, or with an empty array, the DRAVEZA catalog is read
                            // with no RSC filter.
                            filterParams = WhereInParametersFactory.ForString("RSCNum", rscNums);
                        }
                        break;

                    // Scoped to DRAVEZA schemes 1 and 2.
                    case SyncableTable.DRAVEZAPriceLevelRoundingDetails:
                        // SchemeID is hard-coded to 1 and 2 and does not depend on the vendor.
                        filterParams = WhereInParametersFactory.ForInt("SchemeID", [1, 2]);
                        break;

                    case SyncableTable.VendorGTIN:
                        // Per-table VendorIds override: SyncObriToData sets this for the two
                        // ObriTo GTIN vendors (2 and 3). Plain VendorId kept for any caller
                        // that still addresses one vendor.
                        if (Parameters.TryGetValue("VendorIds", out var vendorsParam) &&
                            vendorsParam is int[] vendorIds && vendorIds.Length > 0)
                        {
                            // VendorIds takes precedence over VendorId when both are present, and
                            // its array order is passed straight to the filter.
                            filterParams = WhereInParametersFactory.ForInt("Vendor", vendorIds);
                        }
                        else if (Parameters.TryGetValue("VendorId", out var vendorParam) && vendorParam is int vendorId)
                        {
                            filterParams = WhereInParametersFactory.ForInt("Vendor", vendorId);
                        }
                        else
                        {
                            // Fall back to the VendorTypeEnum → GTIN vendor id map.
                            int syncVendorId = Vendor switch
                            {
                                VendorTypeEnum.Sybefen => 1,
                                VendorTypeEnum.ObriTo => 2,
                                VendorTypeEnum.TorlaTec => 3,
                                VendorTypeEnum.EvergreenHardware => 4,
                                VendorTypeEnum.UncleEmos => 10,
                                VendorTypeEnum.ObriToTesting => 11,
                                _ => throw new ArgumentException($"Unknown vendor ID for {Vendor}")
                            };
                            // A vendor with no entry in this map throws here, which stops the
                            // whole request build.
                            filterParams = WhereInParametersFactory.ForInt("Vendor", syncVendorId);
                        }
                        break;

                    default:
                        break;
                }

                // Non-zone tables each get exactly one request, built with the default schema
                // check and count-validation settings.
                requests.Add(new TableSyncRequest
                {
                    Table = table,
                    BatchSize = BatchSize,
                    FilterParameters = filterParams,
                    // See the sentinel rationale above — only set where we explicitly need to
                    // bypass RowVersionTracking. Most requests leave this null so tables with
                    // [Individual] tracking still pick up their own per-table watermark.
                    StartingRowVersionOverride = startingRowVersionOverride,
                });
            }

            return requests.ToArray();
        }

        /// <summary>
        /// An unmapped vendor returns an empty list, which makes GetTableRequests throw.
        /// </summary>
        internal static List<SyncableTable> GetTablesForVendor(VendorTypeEnum vendor)
        {
            return vendor switch
            {
                VendorTypeEnum.Sybefen => [
                    SyncableTable.SybefenCatalogRecords,
                    SyncableTable.SybefenPlanogramRecords,
                    SyncableTable.SybefenStoreDepartmentZoneRecords,
                    SyncableTable.SybefenZoneRecords,
                    SyncableTable.SybefenTaxonomyRecords,
                    SyncableTable.SybefenMappPricingRecords],
                VendorTypeEnum.TorlaTec => [
                    SyncableTable.DRAVEZACatalogRecords,
                    SyncableTable.DRAVEZAPriceLevelRoundingDetails,
                    SyncableTable.DRAVEZASkuProductClassificationRecords,
                    SyncableTable.DRAVEZAProductClassificationRecords,
                    SyncableTable.VendorGTIN,
                    SyncableTable.TVPricingRules,
                    SyncableTable.TVDravezaSkuXref],
                VendorTypeEnum.ObriTo => [
                    SyncableTable.DRAVEZACatalogRecords,          // TV_VendorGTIN_Assign joins DRAVEZA.Catalog on SKU for withdrawn-item handling
                    SyncableTable.TVDravezaSkuXref,
                    SyncableTable.TVPricingRules,
                    SyncableTable.DRAVEZAPriceLevelRoundingDetails,
                    SyncableTable.DRAVEZASkuProductClassificationRecords,
                    SyncableTable.DRAVEZAProductClassificationRecords,
                    SyncableTable.VendorGTIN],               // the TVGTIN mirror for this sync's RSC; pGTINs_Generate picks it up via VendorGTINId 2
                VendorTypeEnum.EvergreenHardware => [
                    SyncableTable.VendorGTIN],               // catalog-only — tables come from vendor reference data
                VendorTypeEnum.UncleEmos => [
                    SyncableTable.VendorGTIN],               // catalog-only — tables come from vendor reference data
                VendorTypeEnum.ObriToTesting => [
                    SyncableTable.SybefenCatalogRecords,
                    SyncableTable.SybefenPlanogramRecords,
                    SyncableTable.SybefenStoreDepartmentZoneRecords,
                    SyncableTable.SybefenZoneRecords,
                    SyncableTable.SybefenTaxonomyRecords,
                    SyncableTable.SybefenMappPricingRecords,
                ],
                _ => new List<SyncableTable>()
            };
        }
    }
}
