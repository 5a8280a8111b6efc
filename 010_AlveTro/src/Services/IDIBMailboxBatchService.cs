/*
 * Declares the batch calls for the DRAVEZA mailbox export. Batches are built from main-table rows
 * and known by integer IDs. They are read back as details and view models, and they can be marked
 * printed, finalized or upload-complete. Their items are submitted to a DRAVEZAMailboxConnection,
 * with splash callbacks for status text and progress.
 */
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Batch operations for the DRAVEZA mailbox export: building batches from main-table rows, tracking
/// their printed and finalized state, and uploading their items.
/// </summary>
public interface IDIBMailboxBatchService
{
    Task<bool> BatchPrinted(int ID);
    Task<DRAVEZACreateBatchResultModel> CreateDIBMMailboxBatchAsync(ObservableCollection<mainTable> mainTableItems, string batchDescription);
    /// <summary>
    /// Takes a list of batch IDs, not a single one, so several batches can be removed in one call.
    /// </summary>
    Task DeleteBatchesCreatedAsync(List<int> batchesCreated);
    Task DeleteEmptyBatches();
    Task<bool> DRAVEZABatchFinalized(int ID);
    Task<List<DRAVEZAMailBox_ExportBatchDetails>> GetBatchDetailsAsync(int DRAVEZAMailBox_ExportBatch_ID);
    Task<List<DRAVEZAMailBox_ExportBatchViewModel>> GetBatchViewModelsAsync();
    Task<bool> SubmitBatchToMailboxUploadCompletedAsync(int BatchId, string mainTableName);
    Task<Result<DIBFTPUploadResult>> SubmitItemsToMailboxAsync(List<DRAVEZAMailboxExportDataModel> items, DRAVEZAMailboxConnection mailbox, Action<string> SetSplashScreenState, Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress);
}
