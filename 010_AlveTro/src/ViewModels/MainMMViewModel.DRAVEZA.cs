/*
 * Finalizes DRAVEZA mailbox export batches by rebuilding the DRAVEZAMailBox_Export table from each
 * batch's main pricing table and batch prices, uploading its rows to a mailbox one member number
 * at a time, and then marking each uploaded batch as completed and finalized. A once-per-day limit
 * with a password override, a confirmation dialog that picks all records or only changed prices,
 * and a license check all sit in front of the upload. The file also loads one batch's SKUs, pads
 * short member numbers in the mailbox tables once per instance, and sets up the taxonomy
 * drill-down on the search boxes. The dravezaTaxonomyIndex field links the drill-down methods: it
 * is built off the UI thread, assigned on the dispatcher, and ApplyDravezaTaxonomy does nothing
 * until it is set.
 */
using DevExpress.Mvvm;
using Dapper;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using AlveTro.Common.Services.DravezaTaxonomy;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.ValreTra;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Runs in a fixed order: daily-limit gate, record-set choice, rebuild of the export table
        /// from every batch, license check on the row count, per-member upload, then per-batch
        /// completion. Any gate that fails returns before the export table is touched.
        /// </summary>
        private async Task DRAVEZAMailboxBatch_Finalize(List<DRAVEZAMailBox_ExportBatchViewModel> batches)
        {
            // Export the batch to the DRAVEZA server.
            if (batches.Count == 0)
            {
                MessageBoxService.ShowMessage("No Batches Selected to Finalize.\n\nTry again!", "Finalize Batch", MessageButton.OK, MessageIcon.Warning);
                return;
            }

            // Defaults to true, so the one-per-day limit applies unless the setting has been
            // stored as false.
            var LimitDRAVEZABatchSubmission = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.LimitDRAVEZABatchSubmission, defaultValue: true);

            if (LimitDRAVEZABatchSubmission)
            {
                // Writes the flag back as text, so the setting is present in storage after the
                // first finalize.
                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.LimitDRAVEZABatchSubmission, LimitDRAVEZABatchSubmission.ToString());

                // With no stored date, the default is one year back, so the same-day check below
                // cannot match on a first run.
                var lastBatchFinalizedDateTime = await applicationSettingsService.GetValueAsync<DateTime>(ApplicationSettingKey.DRAVEZAMailboxBatch_Finalized, DateTime.Now.AddYears(-1));

                // Only the date parts are compared: a finalize at 23:50 yesterday does not block
                // one at 00:10 today.
                if (lastBatchFinalizedDateTime.Date == DateTime.Now.Date)
                {
                    logger.LogInformation("Batch Already Submitted.  GlobalFileConfig Name = 'DRAVEZAMailboxBatch_Finalized'");

                    //Do it Best only allows one batch per day to be submitted.  This is to prevent errors in the ETL process.  Please wait till tomorrow.
                    if (MessageBoxService.ShowMessage("You have already exported a batch today!  \n\nTo prevent errors, you are limited to submitting one batch per day to Do it Best.  Please wait until tomorrow.\n\nOverride with Password?", "Batch Already Submitted", MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes)
                    {
                        logger.LogInformation("Batch Already Submitted.  Override with Password requested.");

                        // The override password is the DRAVEZABatchSubmissionOverridePassword setting,
                        // with the original value until one is stored.
                        if (!GetAuthorization(await applicationSettingsService.GetValueAsync(ApplicationSettingKey.DRAVEZABatchSubmissionOverridePassword, "password")))
                        {
                            // A wrong password ends the whole finalize before anything is
                            // exported.
                            MessageBoxService.ShowMessage("Invalid Password", "Bad Password", MessageButton.OK, MessageIcon.Warning);
                            return;
                        }
                    }
                    else
                    {
                        // Answering No to the override prompt ends the finalize without a further
                        // message.
                        return;
                    }
                }
            }

            // The word is chosen once from the batch count and used in the splash text below.
            string batchesText = batches.Count == 1 ? "batch" : "batches";
            // Counted only when a batch's completion call succeeds, and compared with
            // batches.Count to decide whether the success summary is shown.
            int batchesSumittedSuccessfully = 0;

            // Any stored value other than AllRecords is treated as ChangeRecords.
            var currentRecordSet = applicationSettingsService.GetValue<int>(ApplicationSettingKey.DRAVEZA_RecordsToUpload_Default, defaultValue: (int)DRAVEZARecordsToUploadType.AllRecords);
            var RecordsToUpload = currentRecordSet == (int)DRAVEZARecordsToUploadType.AllRecords ? DRAVEZARecordsToUploadType.AllRecords : DRAVEZARecordsToUploadType.ChangeRecords;
            // When this flag is set, the dialog is skipped and the stored record set is used with
            // the export treated as confirmed.
            var AlwaysUseCurrentRecordSet = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.DRAVEZA_RecordsToUpload_AlwaysUseCurrentRecordSet, defaultValue: false);
            var DRAVEZAFinalizeAndExportConfirmationResponse = AlwaysUseCurrentRecordSet;

            if (!AlwaysUseCurrentRecordSet)
            {
                // The dialog's choice replaces the stored record set; declining leaves the
                // response false, so the method ends after hiding the splash screen, with nothing
                // exported.
                var dialogResult = GetDRAVEZAFinalizeAndExportConfirmationResult(batches.Count);

                if (dialogResult.Continue)
                {
                    RecordsToUpload = dialogResult.RecordsToUpload;
                    DRAVEZAFinalizeAndExportConfirmationResponse = true;
                }
                else
                {
                    DRAVEZAFinalizeAndExportConfirmationResponse = false;
                }
            }

            HideSplashScreen();

            if (DRAVEZAFinalizeAndExportConfirmationResponse)
            {
                // The export table is dropped and recreated on every run, so the ChangeRecords
                // delete and the row count below see only rows from this run.
                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL("DRAVEZAMailBox_Export"));
                await databaseService.ExecuteAsync(MeltaNex.Create_DRAVEZAMailbox_ExportTable("DRAVEZAMailBox_Export"));
                await databaseService.ExecuteAsync(MeltaNex.Create_DRAVEZAMailbox_DeletedItems());

                // Loop though each batch and add into the DRAVEZAMailBox_Export
                foreach (DRAVEZAMailBox_ExportBatchViewModel batch in batches)
                {
                    // An empty batch is warned about and skipped, so it never adds to the success
                    // counter and the final summary will not appear.
                    if (batch.Size == 0)
                    {
                        HideSplashScreen();
                        MessageBoxService.ShowMessage($"Batch {batch.ID} has No Items to Export!", "Batch Export", MessageButton.OK, MessageIcon.Warning);
                        continue;
                    }

                    ShowSplashScreen();
                    SetSplashScreenState("Loading " + batchesText + "...");
                    // Progress uses count + 1 as the total. With 2 batches it shows 1/3 and then
                    // 2/3, so the bar never fills during loading.
                    SetSplashScreenProgress(batches.IndexOf(batch) + 1, batches.Count + 1);

                    // Only the first main table name is used; a store with no main table adds no
                    // rows for that batch and gives no message.
                    List<string> mainTableNames = await GetMainTableNamesAsync(batch.StoreNumber, false);

                    if (mainTableNames != null && mainTableNames.Count > 0)
                    {
                        string tableName = mainTableNames.First();

                        // Build the query to add the Batch records
                        string addBatchMemberNumber = @$"
INSERT INTO [DRAVEZAMailBox_Export] (
    [BatchId],
    [MemberNumber], 
    [ItemNumber], 
    [FuturePrice], 
    [CurrentPrice], 
    [PersonalSKU], 
    [Location], 
    [Deleted],
    [Comment]
)
SELECT 
    @BatchId AS BatchId,
    @MemberNumber AS MemberNumber, 
    m.SKU AS ItemNumber,
	COALESCE(NULLIF(BatchPrice.BatchRetail,0), m.CurrentPrice) AS FuturePrice, 
    ISNULL(m.CurrentPrice, 0) AS CurrentPrice, 
    ISNULL(m.PersonalSKU, N'') AS PersonalSKU, 
    ISNULL(m.Location, N'') AS Location, 
    0 AS Deleted,
    CASE WHEN BatchPrice.ItemNumber IS NULL THEN NULL ELSE 
    'Inserted in BatchId ' + CONVERT(nvarchar, @BatchId) + ' on ' + CONVERT(nvarchar, getdate(), 110) + ' at ' + CONVERT(nvarchar, getdate(), 108) END AS Comment
FROM [{tableName}] m
LEFT OUTER JOIN (
		SELECT  
			b.MemberNumber, 
			b.StoreNumber, 
			d.ItemNumber, 
			d.FuturePrice AS BatchRetail
		FROM DRAVEZAMailBox_ExportBatchDetails d
		INNER JOIN DRAVEZAMailBox_ExportBatch b ON d.DRAVEZAMailBox_ExportBatch_ID = b.ID
		WHERE (b.ID = @BatchId) 
		) AS BatchPrice ON BatchPrice.ItemNumber = m.SKU AND BatchPrice.StoreNumber = m.StoreNumber;";

                        // BatchId and MemberNumber are passed as parameters; only the table name
                        // is put into the SQL text.
                        await databaseService.ExecuteAsync(addBatchMemberNumber, new { BatchId = batch.ID, MemberNumber = batch.MemberNumber });

                        // For ChangeRecords this removes unchanged rows for this member, including
                        // rows added by earlier batches with the same member. Rows whose
                        // FuturePrice is NULL stay, since NULL never compares equal in SQL.
                        if (RecordsToUpload != DRAVEZARecordsToUploadType.AllRecords)
                        {
                            // Delete the records where Future Price is the same as Current Price
                            string DeleteRecordsWhereNoPriceChange = $"DELETE FROM [DRAVEZAMailBox_Export] WHERE [CurrentPrice] = [FuturePrice] AND [MemberNumber] = @MemberNumber;";
                            await databaseService.ExecuteAsync(DeleteRecordsWhereNoPriceChange, new { MemberNumber = batch.MemberNumber });
                        }
                    }
                }

                // Get the count of items to Upload
                int totalRecordCount = await databaseService.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [DRAVEZAMailBox_Export]");
                // The row count is taken after every batch has been added, so the license check
                // below covers the whole run.
                HideSplashScreen();

                // A false result stops the run after the export table is filled but before
                // anything is uploaded.
                if (!await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.DRAVEZASubmission, totalRecordCount))
                {
                    return;
                }

                // Get the Distinct Members Numbers to Export
                var memberNumbersQuery = await databaseService.QueryAsync<string>("SELECT DISTINCT CASE WHEN Len([MemberNumber]) < 4 THEN RIGHT('0000' + [MemberNumber], 4) ELSE [MemberNumber] END as MemberNumber FROM [DRAVEZAMailBox_Export]");
                var memberNumbers = memberNumbersQuery ?? new List<string>();

                foreach (var memberNumber in memberNumbers.Select(x => DRAVEZA.PaddedMemberNumber(x)))
                {
                    ShowSplashScreen();
                    SetSplashScreenState($"Exporting Mailbox Data for Member {memberNumber}");
                    // Progress again uses count + 1 as the total, so three members show 1/4, 2/4
                    // and 3/4.
                    SetSplashScreenProgress(memberNumbers.IndexOf(memberNumber) + 1, memberNumbers.Count + 1);

                    string query = "SELECT * FROM [DRAVEZAMailBox_Export] WHERE [MemberNumber] = @MemberNumber";
                    var itemsQuery = await databaseService.QueryAsync<DRAVEZAMailboxExportDataModel>(query, new { MemberNumber = memberNumber });
                    var items = itemsQuery ?? new List<DRAVEZAMailboxExportDataModel>();

                    try
                    {
                        // The mailbox service and mailbox list are fetched for each member inside
                        // the try, so a failure here is reported for that member only.
                        var dravezaMailboxService = DI.Get<IDIBMailboxService>();
                        var dravezaMailboxesResult = await dravezaMailboxService.GetDRAVEZAMailboxesAsync();
                        var dravezaMailboxes = dravezaMailboxesResult ?? new List<DRAVEZAMailboxConnection>();
                        DRAVEZAMailboxConnection mailBox;

                        // A single configured mailbox receives every member's items. Otherwise the
                        // first mailbox whose UserName contains the member number, ignoring case,
                        // is chosen.
                        if (dravezaMailboxes.Count == 1)
                        {
                            mailBox = dravezaMailboxes.First();
                        }
                        else
                        {
                            mailBox = dravezaMailboxes.Where(x => x.UserName.Contains(memberNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        }

                        // If no mailbox matches, that member's rows are not uploaded and no
                        // message is shown.
                        if (mailBox != null)
                        {
                            logger.LogInformation($"Batch Submision Started for Mailbox {mailBox.MailboxName} {mailBox.UserName} with {items.Count} items");

                            var stopwatch = new Stopwatch();
                            stopwatch.Start();

                            // The splash callbacks are passed in so the service can report its own
                            // progress during the upload.
                            var uploadResult = await dravezaMailboxBatchService.SubmitItemsToMailboxAsync(items, mailBox, SetSplashScreenState, SetSplashScreenProgress);
                            HideSplashScreen();

                            stopwatch.Stop();

                            if (uploadResult.IsSuccess)
                            {
                                logger.LogInformation($"  Submission Successful: {uploadResult.IsSuccess} in {stopwatch.Elapsed.ToHumanReadableString()}");

                                // Update the Future Price in the mainTable for each batch with MemberNumber
                                List<DRAVEZAMailBox_ExportBatchViewModel> batchesForMemberNumber = batches.Where(x => x.MemberNumber.Equals(memberNumber, StringComparison.OrdinalIgnoreCase)).ToList();

                                foreach (DRAVEZAMailBox_ExportBatchViewModel batch in batchesForMemberNumber)
                                {
                                    List<string> mainTableNames = await GetMainTableNamesAsync(batch.StoreNumber, false);

                                    if (mainTableNames != null && mainTableNames.Count > 0)
                                    {
                                        string tableName = mainTableNames.First();

                                        // Completion is recorded against the batch's first main
                                        // table. Only on a true result is the batch counted and
                                        // its finalized time stored.
                                        bool updatedResponse = await dravezaMailboxBatchService.SubmitBatchToMailboxUploadCompletedAsync(batch.ID, tableName);

                                        if (updatedResponse)
                                        {
                                            logger.LogInformation($"Batch {batch.ID} submitted Successfully!");
                                            batchesSumittedSuccessfully++;
                                            // Update the Batch in the DRAVEZAMailBox_ExportBatch table with the Date and Time the batch was submitted
                                            await dravezaMailboxBatchService.DRAVEZABatchFinalized(batch.ID);
                                        }
                                        else
                                        {
                                            logger.LogInformation($"There was a PROBLEM submitting Mailbox '{mailBox.MailboxName}' with {items.Count} Items.  It was NOT Uploaded to Do it Best!");
                                            MessageBoxService.ShowMessage($"There was a PROBLEM updateing mainTable becasue non was found.\n{items.Count} Items were NOT Updated correctly!\n" +
                                                $"Check the logs for details.", "Batch Update Failure", MessageButton.OK, MessageIcon.Warning);
                                        }
                                    }
                                    else
                                    {
                                        logger.LogInformation($"There was a PROBLEM submitting Mailbox '{mailBox.MailboxName}' with {items.Count} Items.  It was NOT Uploaded to Do it Best!");
                                        MessageBoxService.ShowMessage($"There was a PROBLEM updateing mainTable becasue non was found.\n{items.Count} Items were NOT Updated correctly!\n" +
                                            $"Check the logs for details.", "Batch Update Failure", MessageButton.OK, MessageIcon.Warning);
                                    }
                                }
                            }
                            else
                            {
                                // The message shows the first exception's text when there is one;
                                // the null-conditional chain leaves it blank otherwise.
                                var result = $"There was a PROBLEM submitting Mailbox '{mailBox.MailboxName}' with {items.Count} Items.  It was NOT Uploaded to Do it Best!\n" +
                                     $"\nRESULT: {uploadResult.Exceptions?.FirstOrDefault()?.Message}";

                                logger.LogWarning(result);
                                MessageBoxService.ShowMessage(result + $"\nCheck the logs for details.", "Batch Upload Failure", MessageButton.OK, MessageIcon.Warning);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any exception while handling one member is logged and shown, and the
                        // loop then moves on to the next member.
                        logger.LogError(ex, ex.Message);
                        MessageBoxService.ShowMessage($"There was a PROBLEM submitting Mailbox Data for Member #'{memberNumber}'\n{items.Count} Items were NOT Uploaded to Do it Best!\n{ex.Message}", "Batch Upload Failure", MessageButton.OK, MessageIcon.Warning);
                    }
                }

                HideSplashScreen();
                // The summary appears only when every batch passed in was counted; a skipped,
                // unmatched or failed batch suppresses it without any combined message.
                if (batchesSumittedSuccessfully == batches.Count)
                {
                    string plural = batches.Count == 1 ? "Batch" : "Batches";
                    logger.LogInformation($"{batchesSumittedSuccessfully} {plural} submitted Successfully!");
                    MessageBoxService.ShowMessage($"{batchesSumittedSuccessfully} {plural} submitted and Uploaded to Do it Best!", "Batch Upload Success", MessageButton.OK, MessageIcon.Information);
                }
            }
        }

        /// <summary>
        /// Loads a batch's SKUs for viewing after checking that the batch was selected, exists, and
        /// has detail rows, then records which batch is loaded.
        /// </summary>
        private async Task DRAVEZAMailboxBatch_Load(DRAVEZAMailBox_ExportBatchViewModel batch)
        {
            if (batch == null)
            {
                MessageBoxService.ShowMessage("No Batch Selected", "Batch Print");
                return;
            }

            // A batch ID with no stored row ends the load without a message.
            DRAVEZAMailBox_ExportBatch exportBatch = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>($"SELECT * FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = {batch.ID}");
            if (exportBatch == null)
            {
                return;
            }

            // The detail rows are counted first so an empty batch is reported instead of being
            // loaded.
            int skuCount = await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {batch.ID}");

            if (skuCount == 0)
            {
                MessageBoxService.ShowMessage($"This Batch has No Items to Print!", "Batch Print", MessageButton.OK, MessageIcon.Warning);
                return;
            }

            // DRAVEZAMailboxBatchIdLoaded is set only after the SKUs have loaded.
            await LoadBatchSkus(batch.ID, batch.CreateDate);

            DRAVEZAMailboxBatchIdLoaded = batch.ID;
            HideSplashScreen();
        }

        /// <summary>
        /// Shows the finalize confirmation dialog and turns the button pressed into a Continue flag
        /// and a record-set choice.
        /// </summary>
        private DRAVEZAFinalizeAndExportConfirmationResult GetDRAVEZAFinalizeAndExportConfirmationResult(int batchesCount)
        {
            var viewModel = DI.Get<DRAVEZAFinalizeAndExportConfirmationViewModel>();
            viewModel.Initialize(batchesCount);

            // Yes is the default button and No is the cancel button, so Enter confirms and Escape
            // declines.
            var buttonYes = new UICommand { Id = MessageBoxResult.Yes, Caption = "Yes", IsCancel = false, IsDefault = true, Command = null };
            var buttonNo = new UICommand { Id = MessageBoxResult.No, Caption = "No", IsCancel = true, IsDefault = false };

            // The buttons are passed as No then Yes, which sets their order in the dialog.
            var dialogResult = DialogService_DRAVEZAFinalizeAndExportConfirmation.ShowDialog(new[] { buttonNo, buttonYes }, "Finalize and Export?", viewModel);

            BringWindowToFront();

            var response = new DRAVEZAFinalizeAndExportConfirmationResult();

            // The result is compared by reference with the Yes command instance created above.
            if (dialogResult == buttonYes)
            {
                response.Continue = true;
                response.RecordsToUpload = viewModel.RecordsToUpload;

                // Only the Always flag is stored here, which makes later finalizes skip this
                // dialog.
                if (viewModel.AlwaysChecked)
                {
                    applicationSettingsService.SetValue(ApplicationSettingKey.DRAVEZA_RecordsToUpload_AlwaysUseCurrentRecordSet, true.ToString());
                }
            }
            else
            {
                // A declined dialog reports AllRecords, but the caller does not use the record set
                // when Continue is false.
                response.Continue = false;
                response.RecordsToUpload = DRAVEZARecordsToUploadType.AllRecords;
            }

            return response;
        }

        /// <summary>
        /// Left-pads member numbers shorter than four characters with zeros in each listed table,
        /// for example "7" becomes "0007", at most once per instance.
        /// </summary>
        private async Task UpdateDRAVEZAMemberNumbersAsync()
        {
            // Pads DRAVEZA member numbers shorter than four digits with leading zeros
            if (updatedDRAVEZAMemberNumbers == false)
            {
                // The flag is set before any update runs, so a run that fails partway is not
                // retried by later calls.
                updatedDRAVEZAMemberNumbers = true;

                var tables = new List<string>
                {
                    "DRAVEZAMailBox_ItemPricing",
                    "DRAVEZAMailBox_ExportBatch",
                    "DRAVEZAMailBox_Reports",
                    "DRAVEZAMailBox_DropShipItems",
                    "DRAVEZAMailBox_DeletedItems",
                    "ReportOCLineItem",
                    "ReportPCLineItem",
                    "ReportPHLineItem",
                    "Reports",
                    "DRAVEZAMailBox_Export"
                };

                foreach (string tableName in tables)
                {
                    var sb = new System.Text.StringBuilder();
                    // The sysobjects check on xtype 'U' limits the update to user tables that
                    // exist, so missing tables are skipped.
                    sb.AppendLine($"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
                    sb.AppendLine($"    UPDATE [{tableName}] SET MemberNumber = RIGHT('0000' + MemberNumber, 4) WHERE LEN(MemberNumber) < 4");

                    try
                    {
                        // Errors are swallowed for each table, so one failing table does not stop
                        // the updates to the rest.
                        await databaseService.ExecuteAsync(sb.ToString());
                    }
                    catch (Exception)
                    {
                        // Do nothing
                    }
                }
            }
        }

        /// <summary>Loads the DRAVEZA taxonomy from the local sales-file tables and wires up the drill-down search boxes. Silently leaves the boxes unconfigured when there is no DRAVEZA taxonomy in the data.</summary>
        private async Task InitializeDravezaTaxonomyAsync(List<string> mainTableNames)
        {
            // Cleared first so that no index from earlier data is used if this load returns early
            // or fails.
            dravezaTaxonomyIndex = null;
            try
            {
                // The search boxes are found on the UI thread because they are visual elements.
                var boxes = await Application.Current.Dispatcher.InvokeAsync(FindDravezaTaxonomyBoxes);
                if (boxes.Count == 0) return;

                // The drill-down search only applies in the Do it Best price centre; other price
                // centres configure nothing, so their search boxes act as they always have.
                if (!applicationSettingsService.UsesDravezaCatalog())
                {
                    // Passing null clears any taxonomy menu left on the boxes from an earlier
                    // load.
                    await Application.Current.Dispatcher.InvokeAsync(() => boxes.ForEach(b => b.ConfigureTaxonomyMenu(null)));
                    return;
                }
                // Reattached each time taxonomy is loaded so the box menus reflect the current
                // preference (e.g. after reloading with different data).
                dravezaTaxonomyFormat = await applicationSettingsService.GetValueAsync<TaxonomyDisplayFormat>(ApplicationSettingKey.DravezaTaxonomyDisplayFormat, TaxonomyDisplayFormat.CodeAndName);

                // Returning when there are no paths leaves the index null, so ApplyDravezaTaxonomy
                // does nothing.
                var paths = await uniqueListService.GetDravezaTaxonomyPathsAsync(mainTableNames);
                if (paths.Count == 0) return;

                // The index is built on the calling thread, and only the assignment and box setup
                // run on the dispatcher.
                var index = new DravezaTaxonomyIndex(paths);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    dravezaTaxonomyIndex = index;
                    foreach (var box in boxes)
                    {
                        box.ConfigureTaxonomyMenu(dravezaTaxonomyFormat);
                        // Removing the handler before adding it keeps one subscription per box
                        // when taxonomy is loaded again.
                        box.TaxonomyDisplayFormatRequested -= OnTaxonomyDisplayFormatRequested;
                        box.TaxonomyDisplayFormatRequested += OnTaxonomyDisplayFormatRequested;
                    }
                    // Runs on the dispatcher directly rather than through ApplyDravezaTaxonomy,
                    // since this code is already on the UI thread.
                    ApplyDravezaTaxonomyCore(uncheckHidden: false, resort: true);
                });

                logger.LogInformation("Do it Best taxonomy drill-down ready: {PathCount} paths, {BoxCount} boxes, format {Format}", index.PathCount, boxes.Count, dravezaTaxonomyFormat);
            }
            catch (Exception ex)
            {
                // The drill-down is an accelerator, not a requirement - the rest of the app works without it.
                dravezaTaxonomyIndex = null;
                logger.LogWarning(ex, "Could not set up the Do it Best taxonomy drill-down");
            }
        }

        /// <summary>Called when the user picks a taxonomy display format from a search box menu.</summary>
        private void OnTaxonomyDisplayFormatRequested(object? sender, TaxonomyDisplayFormat format)
        {
            // The new format is applied to every box at once, not just the box that raised the
            // event.
            dravezaTaxonomyFormat = format;
            foreach (var box in FindDravezaTaxonomyBoxes())
                box.ConfigureTaxonomyMenu(format);

            ApplyDravezaTaxonomy(uncheckHidden: false);
            // The save is not awaited; SaveTaxonomyDisplayFormatAsync catches its own errors, so
            // the discarded task ends without throwing.
            _ = SaveTaxonomyDisplayFormatAsync(format);
        }

        private async Task SaveTaxonomyDisplayFormatAsync(TaxonomyDisplayFormat format)
        {
            try
            {
                // A failed save only logs a warning, and the format chosen stays in effect for
                // this session.
                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.DravezaTaxonomyDisplayFormat, format);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not save the Do it Best taxonomy display format {Format}", format);
            }
        }

        /// <summary>Marks the search boxes busy and applies the drill-down selection to the grid on a background thread.</summary>
        private void ApplyDravezaTaxonomy(bool uncheckHidden, bool resort = true)
        {
            // Does nothing until InitializeDravezaTaxonomyAsync has assigned an index.
            if (dravezaTaxonomyIndex is null) return;

            // Covers service callers (auto-check after a mailbox save) as well as slider/radio callers.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the UI thread has finished applying the
                // selection.
                Application.Current.Dispatcher.Invoke(() => ApplyDravezaTaxonomyCore(uncheckHidden, resort));
                return;
            }

            ApplyDravezaTaxonomyCore(uncheckHidden, resort);
        }
    }
}
