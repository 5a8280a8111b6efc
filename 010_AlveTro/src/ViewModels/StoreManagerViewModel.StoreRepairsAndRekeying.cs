using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Active rows whose PosStoreCharOrdinal is a control character and whose PosStoreNumber is
    /// empty or that raw control character get the ordinal written as their PosStoreNumber.
    /// </summary>
    private async Task NormalizeRawByteStoreNumbersAsync()
    {
        if (!_databaseService.UseStoreManagerInfo)
            return;

        var rows = (await _databaseService.QueryAsync<StoreManagerInfo>(
            "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND PosStoreCharOrdinal < 32")
            ?? new List<StoreManagerInfo>()).ToList();

        foreach (var row in rows)
        {
            // Only an empty value or a single control character is overwritten. A store number
            // that was typed in is left as it is.
            if (string.IsNullOrEmpty(row.PosStoreNumber)
                || (row.PosStoreNumber.Length == 1 && row.PosStoreNumber[0] < ' '))
            {
                // Value is non-null here because the query's "< 32" filter never matches a NULL
                // ordinal. Ordinal 5 is written as "5".
                var normalized = row.PosStoreCharOrdinal.Value.ToString();

                await _databaseService.ExecuteAsync(
                    "UPDATE StoreManagerInfo SET PosStoreNumber = @Pos, LastUpdate = @Now WHERE StoreManagerInfoId = @Id",
                    new { Pos = normalized, Now = DateTime.Now, Id = row.StoreManagerInfoId });

                _logger.LogInformation(
                    "NormalizeRawByteStoreNumbers: set PosStoreNumber='{Value}' for ordinal {Ordinal} (Id={Id})",
                    normalized, row.PosStoreCharOrdinal.Value, row.StoreManagerInfoId);
            }
        }
    }

    /// <summary>
    /// Generic POS only: stores that have a vendor store number but no POS store number matched
    /// to them are excluded, and each one is reported to the store configuration issue collector.
    /// </summary>
    private async Task ApplyUnmatchedStoreExclusionAsync()
    {
        if (!IsGenericPosType)
            return;

        // The store list is read before the UPDATE because the same WHERE selects nothing
        // afterwards. Both statements share that filter, so the stores reported are the ones
        // excluded.
        var unmatched = (await _databaseService.QueryAsync<string>(
            "SELECT LTRIM(RTRIM(VendorStoreNumber)) FROM StoreManagerInfo WHERE DeleteDate IS NULL AND Excluded = 0 " +
            "  AND LEN(ISNULL(VendorStoreNumber,'')) > 0 " +
            "  AND (PosStoreNumber IS NULL OR LEN(LTRIM(RTRIM(PosStoreNumber))) = 0)")
            ?? new List<string>()).ToList();

        await _databaseService.ExecuteAsync(
            "UPDATE StoreManagerInfo SET Excluded = 1, LastUpdate = GETDATE() WHERE DeleteDate IS NULL AND Excluded = 0 " +
            "  AND LEN(ISNULL(VendorStoreNumber,'')) > 0 " +
            "  AND (PosStoreNumber IS NULL OR LEN(LTRIM(RTRIM(PosStoreNumber))) = 0)");

        foreach (var store in unmatched)
        {
            _logger.LogInformation(
                "ApplyUnmatchedStoreExclusionAsync: excluded store {Store} — no POS store number is matched to it.",
                store);
            // Each excluded store is reported once, as a warning.
            _storeConfigurationIssueCollector.Report(store, StoreConfigSeverity.Warning,
                "no POS store number is matched to it",
                "match it to a POS store number in Store Manager");
        }
    }

    /// <summary>
    /// Repairs StoreManagerInfo POS store numbers left corrupted by the legacy char-ordinal migration.
    /// </summary>
    private async Task RepairGenericPosOrdinalCorruptionAsync()
    {
        // delegated to StoreManagerInfoWriter so the UI uses the same write path as the loader
        var repaired = await StoreManagerInfoWriter.RepairGenericPosOrdinalCorruptionAsync(_databaseService, IsEpicorCharBased);

        // A count of zero means nothing was repaired, and then nothing is logged.
        if (repaired > 0)
            _logger.LogInformation("Repaired {Count} StoreManagerInfo POS store number(s) corrupted by the legacy char-ordinal migration", repaired);
    }

    /// <summary>
    /// Clears VendorStoreNumber for any row where the '99999' sentinel was stored as the vendor
    /// number. Idempotent — a no-op once clean.
    /// </summary>
    private async Task RepairSentinelVendorNumbersAsync()
    {
        // This runs without the UseStoreManagerInfo check. Padding and NULL are handled, so '
        // 99999 ' also matches. The affected row count is zero once the data is clean.
        var cleared = await _databaseService.ExecuteAsync(
            "UPDATE StoreManagerInfo SET VendorStoreNumber = NULL, LastUpdate = GETDATE() " +
            "WHERE LTRIM(RTRIM(ISNULL(VendorStoreNumber, ''))) = '99999'");

        if (cleared > 0)
            _logger.LogInformation("Cleared {Count} StoreManagerInfo row(s) that mis-stored the 99999 sentinel as a VendorStoreNumber", cleared);
    }

    /// <summary>
    /// When the database holds exactly one active store and the database vendor belongs to the
    /// same family as the POS system, the store is re-pointed to the licensed store number if the
    /// repair policy allows it. Afterwards an orphaned per-store main table is renamed to match.
    /// </summary>
    private async Task RepointSingleStoreToLicensedStoreNumberAsync()
    {
        if (!_databaseService.UseStoreManagerInfo) return;

        try
        {
            var active = (await _databaseService.QueryAsync<StoreManagerInfo>(
                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL")
                ?? new List<StoreManagerInfo>()).ToList();

            var licensed = _applicationSettings.StoreNumber;
            var vendor = await ReadAboutPrimaryVendorAsync();
            // With no retailer vendor configured, the POS side counts as NoVendor.
            var posSystem = _applicationSettings.LorraBexVendor?.VendorType
                            ?? VendorTypeEnum.NoVendor;

            // With zero or several active stores, or a vendor outside the POS family, nothing is
            // changed, and that includes the orphan rename.
            if (active.Count != 1
                || !StoreIdentityRepairPolicy.SameVendorFamily(posSystem, vendor))
                return;

            var row = active[0];

            var storeNumbers = new List<string>();
            storeNumbers.AddRange(active.Select(r => r.VendorStoreNumber));

            if (StoreIdentityRepairPolicy.ShouldRepointSingleStore(
                    licensed, storeNumbers, posSystem, vendor))
            {
                // Both numbers are trimmed because the rekey statements compare them against
                // trimmed column values.
                var oldStoreNumber = row.VendorStoreNumber.Trim();
                var newStoreNumber = licensed.Trim();

                await _databaseService.ExecuteAsync(
                    "UPDATE StoreManagerInfo SET VendorStoreNumber = @New, LastUpdate = GETDATE() " +
                    "WHERE StoreManagerInfoId = @Id",
                    new { New = newStoreNumber, Id = row.StoreManagerInfoId });
                // The in-memory row is kept in step because the orphan rename below reads
                // row.VendorStoreNumber. Without this line it would rename the table to the old
                // number.
                row.VendorStoreNumber = newStoreNumber;

                await RekeyStoreIdentityAsync(oldStoreNumber, newStoreNumber);

                _logger.LogInformation(
                    "Store renumbered: the only store in this database was '{Old}' but the licence is for " +
                    "'{New}'. Re-pointed StoreManagerInfo, GlobalFileConfig and About to the licensed number.",
                    oldStoreNumber, newStoreNumber);
            }

            // This runs whether or not the store was renumbered, so an orphaned main table is also
            // renamed for a store that already carries the licensed number.
            await RenameOrphanedMainTableAsync(row.VendorStoreNumber);
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so startup carries on. The statements are not
            // wrapped in one transaction, so updates made before a failure stay in place.
            _logger.LogError(ex, "RepointSingleStoreToLicensedStoreNumberAsync failed");
        }
    }

    /// <summary>
    /// For POS systems whose main tables are named by vendor store number, renames an orphaned
    /// per-store main table to {PosSystem}_{storeNumber}_mainTable for the current store.
    /// </summary>
    private async Task RenameOrphanedMainTableAsync(string? currentStoreNumber)
    {
        if (!StoreIdentityRepairPolicy.NamesMainTablesByVendorStoreNumber(_applicationSettings.PointOfSaleSystemType))
            return;

        var posSystemName = _applicationSettings.PointOfSaleSystemTypeName;

        var orphan = StoreIdentityRepairPolicy.FindOrphanedMainTableToRename(
            posSystemName, currentStoreNumber, _databaseService.MainTableNameList(false));
        if (orphan is null)
            return;

        // With posSystemName "Pos" and a store number of " 12 ", this gives "Pos_12_mainTable".
        var canonical = posSystemName + "_" + currentStoreNumber!.Trim() + "_mainTable";

        await _databaseService.RenamePerStoreMainTableAsync(orphan, canonical, currentStoreNumber.Trim());
    }

    /// <summary>
    /// About.PrimaryVendorId as the program reads it. NoVendor when it cannot be read.
    /// </summary>
    private async Task<VendorTypeEnum> ReadAboutPrimaryVendorAsync()
    {
        try
        {
            var raw = await _databaseService.QueryFirstOrDefaultAsync<string>(
                "SELECT TOP 1 [Value] FROM About WHERE [Setting] = 'PrimaryVendorId'");
            return StoreIdentityRepairPolicy.ParseDatabaseVendor(raw);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not read About.PrimaryVendorId - treating the database vendor as unknown");
            // A read failure leaves the database vendor unknown and does not stop the repoint
            // step.
            return VendorTypeEnum.NoVendor;
        }
    }

    /// <summary>
    /// Moves the store number from the old value to the new one in the STOREMATCHUP and STORERSC
    /// maps, the ZONE_OVERRIDE keys, About.StoreNumber and, for Epicor CharBased, the POS data.
    /// </summary>
    private async Task RekeyStoreIdentityAsync(string oldStoreNumber, string newStoreNumber)
    {
        // When both numbers match, ignoring case, the DELETE below would remove the very rows the
        // UPDATE is meant to move, so that case and blank input are skipped.
        if (string.IsNullOrWhiteSpace(oldStoreNumber) || string.IsNullOrWhiteSpace(newStoreNumber)
            || string.Equals(oldStoreNumber, newStoreNumber, StringComparison.OrdinalIgnoreCase))
            return;

        // This Old/New pair feeds every statement below. A ZONE_OVERRIDE key keeps its suffix:
        // with Old '12' and New '7', '12_A' becomes '7' + SUBSTRING('12_A', 3, 4000) = '7_A'. The
        // underscore in the LIKE pattern is escaped so it matches a literal '_', which keeps a key
        // such as '123_A' from counting as a '12' key.
        var keys = new { Old = oldStoreNumber, New = newStoreNumber };
        foreach (var section in new[] { "STOREMATCHUP", "STORERSC" })
        {
            // A row already keyed on the new store number is removed first so the update does not
            // leave two rows for the same key.
            await _databaseService.ExecuteAsync(
                $"DELETE FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='{section}' AND [Key] = @New;" +
                $"UPDATE GlobalFileConfig SET [Key] = @New WHERE Section='SETTINGS' AND Name='{section}' AND [Key] = @Old;",
                keys);
        }

        // ZONE_OVERRIDE keys begin with the store number, so the prefix follows the store.
        await _databaseService.ExecuteAsync(
            "DELETE FROM GlobalFileConfig\r\n" +
            " WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'\r\n" +
            "   AND ([Key] = @New OR [Key] LIKE @New + '\\_%' ESCAPE '\\');\r\n" +
            "UPDATE GlobalFileConfig\r\n" +
            "   SET [Key] = @New + SUBSTRING([Key], LEN(@Old) + 1, 4000)\r\n" +
            " WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'\r\n" +
            "   AND ([Key] = @Old OR [Key] LIKE @Old + '\\_%' ESCAPE '\\');", keys);

        // About is optional. Only a StoreNumber equal to the old number, after trimming, is
        // changed.
        if (await _databaseService.TableExistsAsync("About"))
            await _databaseService.ExecuteAsync(
                "UPDATE About SET Value = @New WHERE Setting = 'StoreNumber' AND LTRIM(RTRIM(ISNULL(Value,''))) = @Old", keys);

        await RekeyEpicorPosDataAsync(oldStoreNumber, newStoreNumber);
    }

    /// <summary>
    /// Epicor CharBased only: the POS table's StoreNumber column and ImportProcessing.POSStoreNumber
    /// follow the renumber, so the main-table reconcile can rebuild without a re-import.
    /// </summary>
    private async Task RekeyEpicorPosDataAsync(string oldStoreNumber, string newStoreNumber)
    {
        if (!IsEpicorCharBased)
            return;

        var posTable = _applicationSettings.PointOfSaleSystemTypeName;
        // The table name comes from the POS system type name and goes into the SQL in brackets.
        // The existence check keeps the UPDATE from failing when that table is absent.
        if (string.IsNullOrWhiteSpace(posTable) || !await _databaseService.TableExistsAsync(posTable))
            return;

        var keys = new { Old = oldStoreNumber, New = newStoreNumber };
        // The match is on the trimmed column, so padded store numbers move as well.
        var rowsMoved = await _databaseService.ExecuteAsync(
            $"UPDATE [{posTable}] SET [StoreNumber] = @New WHERE LTRIM(RTRIM([StoreNumber])) = @Old", keys);

        // ImportProcessing is optional, and without it only the POS table is rekeyed.
        if (await _databaseService.TableExistsAsync("ImportProcessing"))
            await _databaseService.ExecuteAsync(
                "UPDATE ImportProcessing SET POSStoreNumber = @New WHERE LTRIM(RTRIM(ISNULL(POSStoreNumber,''))) = @Old", keys);

        if (rowsMoved > 0)
            _logger.LogInformation(
                "Store renumber: moved {Rows} row(s) in [{PosTable:l}] from store '{Old}' to '{New}' so the main-table " +
                "reconcile can rebuild without a re-import.",
                rowsMoved, posTable, oldStoreNumber, newStoreNumber);

    }

    /// <summary>
    /// One-time repair: GlobalFileConfig STOREMATCHUP values that are legacy raw characters are
    /// rewritten as their ordinal. Idempotent.
    /// </summary>
    private async Task NormalizeLegacyStorematchupOrdinalsAsync()
    {
        // This runs only for POS types other than generic.
        if (IsGenericPosType)
            return;

        var rows = (await _databaseService.QueryAsync<GlobalFileConfig>(
            "SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREMATCHUP'"))
            ?.ToList() ?? new List<GlobalFileConfig>();

        if (rows.Count == 0)
            return;

        var repaired = 0;
        foreach (var gfc in rows)
        {
            if (string.IsNullOrEmpty(gfc.Value))
                continue;

            var normalized = PosStoreCharHelper.ToOrdinal(gfc.Value);
            // Skipping unchanged values keeps repeated runs from writing anything. A value that
            // would normalize to '99999' is also left as it is.
            if (normalized == gfc.Value || normalized == "99999")
                continue;

            await _databaseService.ExecuteAsync(
                "UPDATE GlobalFileConfig SET [Value] = @Value " +
                "WHERE Section='SETTINGS' AND Name='STOREMATCHUP' AND [Key] = @Key",
                new { Value = normalized, gfc.Key });
            repaired++;

            _logger.LogInformation(
                "NormalizeLegacyStorematchupOrdinals: repaired STOREMATCHUP '{Key}' raw-char value '{Old}' -> ordinal '{New}'",
                gfc.Key, gfc.Value, normalized);
        }

        if (repaired > 0)
            _logger.LogInformation("NormalizeLegacyStorematchupOrdinals: normalized {Count} legacy raw-char STOREMATCHUP value(s) to ordinals", repaired);
    }

    /// <summary>
    /// Mi9: fills, adds or groups Store Manager rows from the Mi9 branch list, and switches store
    /// grouping on once grouped rows exist.
    /// </summary>
    private async Task ProjectMi9BranchesAsync()
    {
        if (!IsMi9 || !_databaseService.UseStoreManagerInfo)
            return;

        try
        {
            var count = await StoreManagerInfoWriter.ConvertMi9GroupingOnceAsync(
                _databaseService, _globalFileConfigService);
            if (count > 0)
                _logger.LogInformation(
                    "ProjectMi9Branches: {Count} Store Manager row(s) filled, added or grouped from the Mi9 branch list",
                    count);

            if (!UseStoreGrouping)
            {
                // The inner join counts only active rows whose StoreGroupID resolves to an
                // existing StoreGroups row.
                var groups = await _databaseService.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM StoreManagerInfo m\r\n" +
                    "INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n" +
                    "WHERE m.DeleteDate IS NULL");
                if (groups > 0)
                {
                    // Grouping is only ever switched on here, never off.
                    UseStoreGrouping = true;
                    _logger.LogInformation(
                        "ProjectMi9Branches: store grouping switched on — the Mi9 groups now live in Store Manager");
                }
            }
        }
        catch (Exception exception)
        {
            // The failure is logged as a warning, and the Store Manager keeps whatever rows are
            // already on file.
            _logger.LogWarning(exception,
                "ProjectMi9Branches failed; the Store Manager shows what is on file");
        }
    }

    /// <summary>
    /// SyreLin: repairs or groups Store Manager rows for the SyreLin stores, and switches store
    /// grouping on once grouped rows exist.
    /// </summary>
    private async Task PrepareSyrelinStoresAsync()
    {
        if (_applicationSettings.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.SyreLin
            || !_databaseService.UseStoreManagerInfo)
            return;

        try
        {
            var count = await SyrelinStoreSetup.PrepareStoreManagerAsync(_databaseService, _globalFileConfigService);
            if (count > 0)
                _logger.LogInformation(
                    "PrepareSyrelinStores: {Count} Store Manager row(s) repaired or grouped", count);

            if (!UseStoreGrouping)
            {
                // The inner join counts only active rows whose StoreGroupID resolves to an
                // existing StoreGroups row.
                var groups = await _databaseService.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM StoreManagerInfo m\r\n" +
                    "INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n" +
                    "WHERE m.DeleteDate IS NULL");
                if (groups > 0)
                {
                    // Grouping is only ever switched on here, never off.
                    UseStoreGrouping = true;
                    _logger.LogInformation(
                        "PrepareSyrelinStores: store grouping switched on — the SyreLin groups live in Store Manager");
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "PrepareSyrelinStores failed; the Store Manager shows what is on file");
        }
    }

    /// <summary>
    /// Adds any STOREMATCHUP rows from GlobalFileConfig that don't already have a matching
    /// StoreManagerInfo row. Skipped for Mi9, whose store manager is its branch list.
    /// </summary>
    private async Task SupplementFromGlobalFileConfigAsync()
    {
        if (!_databaseService.UseStoreManagerInfo)
            return;

        // Mi9 is skipped because its store rows come from the branch list instead.
        if (IsMi9)
        {
            _logger.LogInformation(
                "SupplementFromGlobalFileConfig: skipped for Mi9 — the Mi9 store manager is the store list.");
            return;
        }

        var added = await UpsertMissingStorematchupEntriesAsync();
        if (added > 0)
            _logger.LogInformation(
                "Supplemented {Count} missing STOREMATCHUP entries from GlobalFileConfig → StoreManagerInfo",
                added);
    }
}
