/*
 * Bulk-loads a set of BisTrack point-of-sale CSV files into a staging SQL table that is rebuilt on
 * each run, with one method for each of two header layouts. Each method sniffs the first file's
 * headers and returns false before touching the database when its layout does not apply. When the
 * layout fits, it drops and recreates the table from a layout script and reads every file. Rows
 * collect in a batch that is flushed over one open connection whenever it reaches
 * BisTrackFlushSize, and a cleanup script then runs against the table. Each file path is recorded
 * with its normalized store and row count, and the preloaded flag is set at the very end.
 */
using AlveTro.Common.Helper;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using FileHelpers;
using AlveTro.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;
using System.Data.Common;

namespace AlveTro.DataImport.Services
{
    public partial class RSImportFileHelperService
    {
        public async Task<bool> PreloadBisTrackBcpAsync(List<string> csvFilePaths)
        {
            // Bails out before csvFilePaths[0] is read, so an empty list never reaches the peek
            // below, and non-BisTrack systems never touch the table.
            if (csvFilePaths.Count < 1 || settingsProvider.PointOfSaleSystemTypeName != "BisTrack")
                return false;

            int matched;
            using (SepReader peek = Sep.New(',').Reader().FromFile(csvFilePaths[0]))
            {
                // Counts the header names that are known keys of BisTrackCsvHeaderToSqlColumn once
                // normalized; only the first file is checked, and the rest are taken to share its
                // layout.
                matched = peek.Header.ColNames.Count(h => BisTrackCsvHeaderToSqlColumn.ContainsKey(NormalizeBisTrackHeader(h)));
                // Fewer than 10 recognized headers is treated as a non-standard layout; returning
                // here, before the drop, leaves any existing table intact.
                if (matched < 10)
                {
                    logger.LogInformation("PreloadBisTrackBcpAsync: non-standard BisTrack headers ({Matched} matches), falling back to per-file import", matched);
                    return false;
                }
            }

            // Layout scripts are looked up in a folder named after the point-of-sale system type,
            // which the guard above has fixed as BisTrack.
            var layoutPath = Path.Combine(PathHelper.PathToImportFileLayouts, settingsProvider.PointOfSaleSystemTypeName!);

            SetProgressUpdate("BisTrack: preparing import table...", 0);
            // Dropping before creating means rows from any earlier preload are discarded and the
            // load starts on an empty table.
            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(BisTrackPosDataTable));
            var createSql = await sqlScriptService.LoadScriptAsync("BisTrackPointOfSaleDataImportCreateTable.sql", layoutPath, new List<ScriptVariable>());
            await databaseService.ExecuteAsync(createSql);

            // Cleared so the map describes only this call's files.
            _fileToStoreMap.Clear();
            var totalRows = 0;

            await using (var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                await conn.OpenAsync();
                List<BisTrackBcpRow> batch = new List<BisTrackBcpRow>(54096);

                for (var i = 0; i < csvFilePaths.Count; i++)
                {
                    var path = csvFilePaths[i];
                    // Reading progress spans 5 to 85; for example, file index 2 of 4 gives 5 +
                    // (2/4)*80 = 45.
                    var progress = 5.0 + ((double)i / csvFilePaths.Count) * 80.0;
                    SetProgressUpdate($"Reading {i + 1}/{csvFilePaths.Count}: {Path.GetFileName(path)}", progress);

                    var (rows, filenameStore) = ReadBisTrackCsv(path);
                    var normalizedStore = NormalizeBisTrackStore(filenameStore);
                    // Keyed by path, so a path listed twice overwrites its entry while its rows
                    // are still added twice to totalRows and the batch.
                    _fileToStoreMap[path] = (normalizedStore, rows.Count);
                    totalRows += rows.Count;
                    batch.AddRange(rows);

                    // The size check runs only after a whole file is added, so a flushed batch can
                    // exceed BisTrackFlushSize by up to one file's rows.
                    if (batch.Count >= BisTrackFlushSize)
                    {
                        SetProgressUpdate($"Inserting {batch.Count:N0} rows ({i + 1}/{csvFilePaths.Count} files)...", 5.0 + ((double)(i + 1) / csvFilePaths.Count) * 80.0);
                        await FlushBisTrackRowsAsync(conn, batch);
                        // Clearing rather than reallocating keeps the list's capacity for the next
                        // files.
                        batch.Clear();
                    }
                }

                // Flushes whatever stayed below the threshold; nothing is sent when every file was
                // empty or the last flush emptied the batch.
                if (batch.Count > 0)
                {
                    SetProgressUpdate($"Inserting final {batch.Count:N0} rows...", 90);
                    await FlushBisTrackRowsAsync(conn, batch);
                    batch.Clear();
                }

                SetProgressUpdate($"Cleaning {totalRows:N0} rows across {_fileToStoreMap.Count} stores...", 95);
                // The table name reaches the cleanup script by replacing the {bcptableName}
                // placeholder.
                var cleanupSql = await sqlScriptService.LoadScriptAsync(
                    "BisTrackBCPFinalizeCleanup.sql", layoutPath,
                    new List<ScriptVariable> { new() { Variable = "{bcptableName}", Value = BisTrackPosDataTable } });
                await databaseService.ExecuteAsync(cleanupSql);

                logger.LogInformation("BisTrack batch ready: {Total:N0} rows, {Stores} stores in [{Table}]",
                    totalRows, _fileToStoreMap.Count, BisTrackPosDataTable);
            }

            SetProgressUpdate($"BisTrack load complete — {totalRows:N0} rows, {_fileToStoreMap.Count} stores", 100);
            // Set only after the load and cleanup finish; an exception earlier leaves the flag as
            // it was.
            _bisTrackBcpPreloaded = true;
            return true;
        }

        /// <summary>
        /// Runs the same pipeline for the DRAVEZA6828 layout, with its own row type, table,
        /// scripts, store map and flag, so both loads keep separate state.
        /// </summary>
        public async Task<bool> PreloadBisTrackDraveza6828BcpAsync(List<string> csvFilePaths)
        {
            if (csvFilePaths.Count < 1 || settingsProvider.PointOfSaleSystemTypeName != "BisTrack")
                return false;

        // Sniff the first file's headers — cheap, and avoids putting rows
        // into a DRAVEZA6828 table whose schema doesn't match the CSV file.
            using (SepReader peek = Sep.New(',').Reader().FromFile(csvFilePaths[0]))
            {
                // A single matching header in the first file is enough to treat the whole set as
                // DRAVEZA6828.
                if (!peek.Header.ColNames.Any(IsBisTrackDraveza6828Header))
                {
                    // Returns before any drop, so the DRAVEZA6828 table keeps whatever it held.
                    logger.LogInformation("PreloadBisTrackDraveza6828BcpAsync: not DRAVEZA6828 headers, skipping");
                    return false;
                }
            }

            var layoutPath = Path.Combine(PathHelper.PathToImportFileLayouts, settingsProvider.PointOfSaleSystemTypeName!);

            SetProgressUpdate("BisTrack DRAVEZA6828: preparing import table...", 0);
            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(BisTrackDraveza6828PosDataTable));
            var createSql = await sqlScriptService.LoadScriptAsync("BisTrackDraveza6828PointOfSaleDataImportCreateTable.sql", layoutPath, new List<ScriptVariable>());
            await databaseService.ExecuteAsync(createSql);

            // Uses a map separate from the first method's, so one load does not clear the other's
            // file records.
            _draveza6828FileToStoreMap.Clear();
            var totalRows = 0;

            await using (var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                await conn.OpenAsync();

                var batch = new List<BisTrackDraveza6828BcpRow>(54096);

            for (var i = 0; i < csvFilePaths.Count; i++)
                {
                    var path = csvFilePaths[i];
                    var progress = 5.0 + ((double)i / csvFilePaths.Count) * 80.0;
                    SetProgressUpdate($"Reading {i + 1}/{csvFilePaths.Count}: {Path.GetFileName(path)}", progress);

                    // Store names from either layout go through the same NormalizeBisTrackStore
                    // step.
                    var (rows, filenameStore) = ReadBisTrackDraveza6828Csv(path);
                    var normalizedStore = NormalizeBisTrackStore(filenameStore);
                    _draveza6828FileToStoreMap[path] = (normalizedStore, rows.Count);
                    totalRows += rows.Count;
                    batch.AddRange(rows);

                    // As in the first method, the flush threshold is checked after each whole file
                    // has been added.
                    if (batch.Count >= BisTrackFlushSize)
                    {
                        SetProgressUpdate($"Inserting {batch.Count:N0} rows ({i + 1}/{csvFilePaths.Count} files)...", 5.0 + ((double)(i + 1) / csvFilePaths.Count) * 80.0);
                        await FlushBisTrackDraveza6828RowsAsync(conn, batch);
                        batch.Clear();
                    }
                }

                if (batch.Count > 0)
                {
                    SetProgressUpdate($"Inserting final {batch.Count:N0} rows...", 90);
                    await FlushBisTrackDraveza6828RowsAsync(conn, batch);
                    batch.Clear();
                }

                SetProgressUpdate($"Cleaning {totalRows:N0} rows across {_draveza6828FileToStoreMap.Count} stores...", 95);
                var cleanupSql = await sqlScriptService.LoadScriptAsync(
                    "BisTrackDraveza6828BCPFinalizeCleanup.sql", layoutPath,
                    new List<ScriptVariable> { new() { Variable = "{bcptableName}", Value = BisTrackDraveza6828PosDataTable } });
                // The cleanup script receives the DRAVEZA6828 table through the same
                // {bcptableName} placeholder.
                await databaseService.ExecuteAsync(cleanupSql);

                logger.LogInformation("BisTrack DRAVEZA6828 batch ready: {Total:N0} rows, {Stores} stores in [{Table}]",
                    totalRows, _draveza6828FileToStoreMap.Count, BisTrackDraveza6828PosDataTable);
            }

            SetProgressUpdate($"BisTrack DRAVEZA6828 load complete — {totalRows:N0} rows, {_draveza6828FileToStoreMap.Count} stores", 100);
            // Set last, and only when the whole load succeeds, as with the first layout's flag.
            _bisTrackDraveza6828BcpPreloaded = true;
            return true;
        }
    }
}
