/*
 * Drives the processing screen for DRAVEZA mailboxes. It loads the configured mailbox connections,
 * lists files found in local folders and on the selected FTP mailbox, and processes the files the
 * user ticks. InitializeAsync must run first, because it stores the toggle and file-processed
 * callbacks and fills DRAVEZAMailboxConnections, whose first entry becomes the default selection.
 * RefreshAsync builds the full item list into AllDRAVEZAMailboxItems, and that setter calls
 * SetDRAVEZAMailboxItems to narrow the list to the selected member number and the active tab.
 * ProcessAsync downloads or takes the ticked items, processes each one through the mailbox
 * service, writes it back to the database and then refreshes again, reporting progress through
 * WaitMessage and IsBusy.
 */
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Models.DRAVEZA;
using AlveTro.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// With POCOViewModel, DevExpress generates a subclass whose virtual auto-properties raise
    /// change notifications and whose public async methods are exposed as commands, with the
    /// matching Can… methods as their enablement checks.
    /// </summary>
    [POCOViewModel]
    public class DRAVEZAMailboxManagerProcessingViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as an empty list, and InitializeAsync also replaces a null service result with an
        /// empty list.
        /// </summary>
        private List<AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection> dravezaMailboxConnections = new List<AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection>();
        /// <summary>
        /// Holds the local items of every connection plus the remote items of the selected
        /// connection from the last refresh; the visible list is a filtered copy, rebuilt whenever
        /// this is set through AllDRAVEZAMailboxItems.
        /// </summary>
        private List<DRAVEZAMailboxItemViewModel> allDRAVEZAMailboxItems;
        /// <summary>
        /// Backing field that the property getter fills with the first connection while it is null.
        /// </summary>
        private AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection dravezaMailboxConnectionSelected;
        private int selectedTabIndex;
        /// <summary>
        /// Supplied through InitializeAsync and invoked by ToggleView; it is null until
        /// InitializeAsync runs, so every call to it is null-guarded.
        /// </summary>
        private Action toggleview;
        /// <summary>
        /// Invoked after the service reports a file as processed successfully, before the database
        /// update.
        /// </summary>
        private Action fileProcessed;
        private readonly DatabaseService databaseService;
        private readonly ILogger<DRAVEZAMailboxManagerProcessingViewModel> logger;
        private readonly IDIBMailboxService dravezaMailboxService;

        /// <summary>
        /// Only the logger, database service and mailbox service are kept; the other injected
        /// services are not stored.
        /// </summary>
        public DRAVEZAMailboxManagerProcessingViewModel(ILogger<DRAVEZAMailboxManagerProcessingViewModel> logger, DatabaseService databaseService, IGlobalFileConfigService globalFileConfigService, IConnectionStringProvider connectionStringProvider, IDIBMailboxService draveZaMailboxService)
        {
            this.logger = logger;
            this.databaseService = databaseService;
            this.dravezaMailboxService = draveZaMailboxService;
        }
        // Business logic ------------------------------------------------------

        public async Task InitializeAsync(Action toggleview, Action fileProcessed)
        {
            this.fileProcessed = fileProcessed;
            this.toggleview = toggleview;
            List<AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection> dravezaMailboxConnections = await dravezaMailboxService.GetDRAVEZAMailboxesAsync();
            // Assigning through the property raises notifications for both the list and the
            // selection, so a bound selector picks up the first connection that the selection
            // getter then returns.
            DRAVEZAMailboxConnections = dravezaMailboxConnections ?? new List<AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection>();
        }

        // ── Failure-message helpers ────────────────────────────────────────────────
        /// <summary>
        /// Builds a user-facing message for a failed FTP mailbox operation. Connection / TLS failures
        /// are shown with plain, generic guidance so no mailbox password or account info is exposed.
        /// </summary>
        private static string BuildMailboxFailureMessage(AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection mailbox, string action, Exception reason)
        {
            // Classify by type so we never string-match the connection message.
            DRAVEZAMailboxFailureException typed = reason as DRAVEZAMailboxFailureException;
            // Empty for a null reason or a blank message; otherwise the message, set off by a
            // blank line.
            string detail = (string.IsNullOrWhiteSpace(reason?.Message) ? string.Empty : "\n\n" + reason.Message);
            // The action word is spliced in, so "download from" gives "Couldn't download from the
            // … mailbox at host:port." followed by any detail.
            string message = $"Couldn't {action} the Do it Best mailbox at {mailbox.Host}:{mailbox.Port}.{detail}";

            // Treat unclassified failures as connectivity failures too.
            if (!(typed?.IsConnectivityFailure ?? true))
            {
                // Only a DRAVEZAMailboxFailureException whose IsConnectivityFailure is false takes
                // this early return without firewall guidance; a null reason or any other
                // exception type yields true through the ?? and continues.
                return message;
            }

            // typed is null for exceptions of other types, so innerDetail is null and no Details
            // line is added for them.
            string innerDetail = typed?.InnerException?.Message;
            if (!string.IsNullOrWhiteSpace(innerDetail))
            {
                message += "\n\nDetails: " + innerDetail;
            }

            // Plain guidance only — no mailbox password or account info.
            message += "\n\nThis is usually a firewall or antivirus blocking the secure connection (FTPS). Please have your IT / network person allow the following OUTBOUND, then try again:" + "\n" + "\n    • FTPS — explicit FTP over TLS (also called FTPES)" + "\n    • Host:  " + mailbox.Host + "\n    • Control port:  TCP " + mailbox.Port.ToString() + "\n    • Passive (PASV) data connections — the mailbox opens a second, high-numbered" + "\n      TCP port for each transfer, so the firewall must allow FTPS passive data" + "\n      (or enable FTP / FTPS inspection so those data ports open automatically)" + "\n" + "\nIf your firewall or antivirus has an FTP / FTPS filter or deep-packet inspection, make sure it permits FTPS to this host.";
            // For a connectivity failure the result is the base sentence, the optional reason, the
            // optional inner details and then guidance naming the host, the control port and the
            // passive data ports.
            return message;
        }

        // ── Processing and refreshing ───────────────────────────────────────────────
        private async Task<bool> ProcessDRAVEZAMailboxItemFileAsync(DRAVEZAMailboxItem dravezaMailboxItem, Action<string> setSplashScreenState)
        {
            // Stays false unless the service succeeds with a non-null result value and the
            // database write completes.
            bool success = false;
            string fileName = Path.GetFileName(dravezaMailboxItem.LocalFileName);
            WaitMessage = "Inspecting File " + fileName + "...";
            // Awaiting the short delay yields control so the new WaitMessage can be drawn before
            // the service call begins.
            await Task.Delay(100);
            // Progress from the service is routed through SetSplashScreenState, which queues the
            // WaitMessage updates onto the UI thread.
            Result<ProcessMailboxFileResult> result = await dravezaMailboxService.ProcessMailboxFileAsync(dravezaMailboxItem, this.SetSplashScreenState);
            if (result.IsSuccess)
            {
                // The host callback runs as soon as the service succeeds, even when the result
                // value is null and nothing is written to the database.
                fileProcessed?.Invoke();
                ProcessMailboxFileResult processMailboxFileResult = result.Value;
                if (processMailboxFileResult != null)
                {
                    // UpdateDRAVEZAMailboxItem either returns true or throws, so success reflects
                    // whether the database write completed.
                    success = await UpdateDRAVEZAMailboxItem(processMailboxFileResult);
                }
            }
            else
            {
                // Only the first exception is logged and shown; a null Exceptions collection gives
                // a null failure and no detail text.
                Exception failure = result.Exceptions?.FirstOrDefault();
                logger.LogError(failure, "Failed to process mailbox file {FileName}.", fileName);
                string detail = string.IsNullOrWhiteSpace(failure?.Message) ? string.Empty : "\n\n" + failure.Message;
                // A failed file does not throw here, so a caller looping over several files goes
                // on to the next one.
                MessageBoxService.ShowMessage("Couldn't process file " + fileName + "." + detail, "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
            }
            return success;
        }
        /// <summary>
        /// Rebuilds the visible list from AllDRAVEZAMailboxItems. Tab 0 keeps Normal items and any
        /// other tab keeps LocalFolder items, and both keep only items whose member number equals
        /// the selected connection's after both pass through PaddedMemberNumber.
        /// </summary>
        private void SetDRAVEZAMailboxItems()
        {
            if (AllDRAVEZAMailboxItems != null && DRAVEZAMailboxConnectionSelected != null)
            {
                string selctedMemberNumber = DRAVEZAMailboxConnectionSelected.MemberNumber;
                if (SelectedTabIndex == 0)
                {
                    DRAVEZAMailboxItemViewModels = new ObservableCollection<DRAVEZAMailboxItemViewModel>(AllDRAVEZAMailboxItems.Where(x => AlveTro.Helper.DRAVEZA.PaddedMemberNumber(x.MemberNumber) == AlveTro.Helper.DRAVEZA.PaddedMemberNumber(selctedMemberNumber) && x.DRAVEZAMailboxItemType == DRAVEZAMailboxItemType.Normal));
                }
                else
                {
                    DRAVEZAMailboxItemViewModels = new ObservableCollection<DRAVEZAMailboxItemViewModel>(AllDRAVEZAMailboxItems.Where(x => AlveTro.Helper.DRAVEZA.PaddedMemberNumber(x.MemberNumber) == AlveTro.Helper.DRAVEZA.PaddedMemberNumber(selctedMemberNumber) && x.DRAVEZAMailboxItemType == DRAVEZAMailboxItemType.LocalFolder));
                }
                // The first matching item becomes selected, or null when none match.
                DRAVEZAMailboxItemSelected = DRAVEZAMailboxItemViewModels?.FirstOrDefault();
            }
            else
            {
                // With no items loaded or no connection selected, both the selection and the list
                // are cleared.
                DRAVEZAMailboxItemSelected = null;
                DRAVEZAMailboxItemViewModels = null;
            }
            // These three are computed or hand-written properties that the POCO proxy does not
            // notify for, so raising them here updates the check-all box and the empty-state
            // message.
            RaisePropertiesChanged("AllNoneIsChecked", "NoSelectionMadeVisible", "NoSelectionMadeText");
        }
        /// <summary>
        /// BeginInvoke queues the assignment without waiting, so a message set this way can appear
        /// after later code has already run.
        /// </summary>
        private void SetSplashScreenState(string state)
        {
            // Sometimes we are calling this from a non-UI thread.
            // Since we are doing a property association, we need to ensure it is called from the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { WaitMessage = state; }));
        }
        /// <summary>
        /// Fills a blank MailboxName from the connection whose padded member number matches the
        /// item's, then saves the item. An item with no member number, or with no matching
        /// connection, is saved with its name unchanged.
        /// </summary>
        private async Task<bool> UpdateDRAVEZAMailboxItem(ProcessMailboxFileResult mailboxFileResult)
        {
            bool success = false;
            DRAVEZAMailboxItem dravezaMailboxItem = mailboxFileResult.DRAVEZAMailboxItem;
            // Called on the file identity before the save; its return value is not used here.
            mailboxFileResult.DRAVEZAMailboxFileIdentity.TryMailboxFileMoveName();
            if (string.IsNullOrEmpty(dravezaMailboxItem.MailboxName) && !string.IsNullOrEmpty(dravezaMailboxItem.MemberNumber))
            {
                AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection con = DRAVEZAMailboxConnections.FirstOrDefault(x => AlveTro.Helper.DRAVEZA.PaddedMemberNumber(x.MemberNumber) == AlveTro.Helper.DRAVEZA.PaddedMemberNumber(dravezaMailboxItem.MemberNumber));
                if (con != null)
                {
                    dravezaMailboxItem.MailboxName = con.MailboxName;
                }
            }
            // Any exception from the save propagates to the caller, so reaching the next line
            // means the update completed.
            await databaseService.UpdateAsync(dravezaMailboxItem);
            success = true;
            return success;
        }
        // Properties ----------------------------------------------------------

        public virtual string WaitMessage { get; set; } = string.Empty;
        // ── Main business functions ─────────────────────────────────────────────────
        public bool CanProcessAsync() => (DRAVEZAMailboxConnectionSelected != null)
                      && (DRAVEZAMailboxItemViewModels?.Count > 0)
                      && DRAVEZAMailboxItemViewModels.Any(x => x.ProcessSelected);

        /// <summary>
        /// The selection getter falls back to the first connection, so this is false only when
        /// there are no connections.
        /// </summary>
        public bool CanRefreshAsync() => (DRAVEZAMailboxConnectionSelected != null);

        /// <summary>
        /// Called when the view loads; with no connections, RefreshAsync shows the no-mailboxes
        /// warning and switches the view.
        /// </summary>
        public async Task LoadedAsync()
        {
            await RefreshAsync();
        }

        /// <summary>
        /// CanProcessAsync is checked again here, so a direct call with nothing ticked shows the
        /// warning instead of running.
        /// </summary>
        public async Task ProcessAsync()
        {
            if (CanProcessAsync())
            {
                try
                {
                    // IsBusy is cleared in finally, so the busy state is released even if any step
                    // throws.
                    IsBusy = true;
                    WaitMessage = "Connecting to " + DRAVEZAMailboxConnectionSelected.MailboxName + "...";
                    await Task.Delay(100);
                    WaitMessage = "Processing " + DRAVEZAMailboxConnectionSelected.MailboxName + "...";
                    await Task.Delay(100);
                    // Tab 0 holds remote mailbox files that must be downloaded before processing,
                    // and tab 1 holds files already in local folders; any other index goes
                    // straight to the refresh.
                    if (SelectedTabIndex == 0)
                    {
                        // Normal mailbox DRAVEZAMailboxItems
                        List<DRAVEZAMailboxItem> DRAVEZAMailboxItems = DRAVEZAMailboxItemViewModels.Where(x => x.ProcessSelected && x.DRAVEZAMailboxItemType == DRAVEZAMailboxItemType.Normal).Select(x => x.DRAVEZAMailboxItem).ToList();
                        // Download the remote files from the FTP mailbox to the local disk
                        Result<List<int>> result = await dravezaMailboxService.DownloadDRAVEZAMailboxItemsFromFTPMailboxAsync(DRAVEZAMailboxConnectionSelected, DRAVEZAMailboxItems, this.SetSplashScreenState);
                        // The service returns the ids of the items it downloaded; selected items
                        // missing from that list are not processed.
                        if (result.IsSuccess)
                        {
                            // The FTP was good.
                            List<int> successfullyDownloadedDRAVEZAMailboxItemIds = result.Value ?? new List<int>();
                            // Files are processed one at a time in the order of the returned ids.
                            // For example, ids 7 and 9 process item 7 fully, including its
                            // database update, before item 9 starts.
                            foreach (int dravezaMailboxItemId in successfullyDownloadedDRAVEZAMailboxItemIds)
                            {
                                // Each id is matched back to a visible view model; an id with no
                                // visible match is skipped.
                                DRAVEZAMailboxItemViewModel dravezaMailboxItemViewModel = DRAVEZAMailboxItemViewModels.FirstOrDefault(x => x.DRAVEZAMailboxItem.DRAVEZAMailboxItemId == dravezaMailboxItemId);
                                if (dravezaMailboxItemViewModel != null)
                                {
                                    // Process the file(s).
                                    await ProcessDRAVEZAMailboxItemFileAsync(dravezaMailboxItemViewModel.DRAVEZAMailboxItem, SetSplashScreenState);
                                }
                            }
                        }
                        else
                        {
                            Exception failure = result.Exceptions?.FirstOrDefault();
                            // A NothingSelected failure gets the short warning; every other
                            // failure, including a null or untyped one, goes through
                            // BuildMailboxFailureMessage.
                            if (((failure as DRAVEZAMailboxFailureException)?.Kind) == DRAVEZAMailboxFailureKind.NothingSelected)
                            {
                                MessageBoxService.ShowMessage("No files selected for processing.", "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
                            }
                            else
                            {
                                MessageBoxService.ShowMessage(BuildMailboxFailureMessage(DRAVEZAMailboxConnectionSelected, "download from", failure), "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
                            }
                        }
                    }
                    else if (SelectedTabIndex == 1)
                    {
                        // Local folder DRAVEZAMailboxItems; no FTP mailbox connection needed,
                        // but the files MUST be processed once they are in the local folder.
                        List<DRAVEZAMailboxItem> DRAVEZAMailboxItems = DRAVEZAMailboxItemViewModels.Where(x => x.ProcessSelected && x.DRAVEZAMailboxItemType == DRAVEZAMailboxItemType.LocalFolder).Select(x => x.DRAVEZAMailboxItem).ToList();
                        // Each local item is processed in turn, and
                        // ProcessDRAVEZAMailboxItemFileAsync reports a failure per file without
                        // stopping the loop.
                        foreach (DRAVEZAMailboxItem dravezaMailboxItem in DRAVEZAMailboxItems)
                        {
                            await ProcessDRAVEZAMailboxItemFileAsync(dravezaMailboxItem, SetSplashScreenState);
                        }
                    }
                    // Refresh
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions, including any from the final refresh, are only
                    // logged, and no message is shown to the user.
                    logger.LogError(ex, ex.Message);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                // Reached when no connection is selected, the list is empty or nothing is ticked.
                MessageBoxService.ShowMessage("No files selected for processing.", "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
            }
        }

        public void ProcessCheckChanged()
        {
            // Raises the button caption, the list and the two method names; call this after any
            // tick change so the caption and the command state follow it.
            RaisePropertiesChanged("ProcessButtonText", "ProcessAsync", "CanProcessAsync", "DRAVEZAMailboxItemViewModels");
        }

        /// <summary>
        /// Loads local items for every connection, then lists the selected connection's FTP
        /// mailbox, merges the two lists and publishes the result sorted newest first.
        /// </summary>
        public async Task RefreshAsync()
        {
            // With no connection available, the assignment expression inside the call also puts
            // the warning text into WaitMessage.
            if (DRAVEZAMailboxConnectionSelected == null)
            {
                // Notify the User
                MessageBoxService.ShowMessage(WaitMessage = "No Mailboxes found!.\nUnable to get files.", "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
                // Invokes the callback from InitializeAsync; in DRAVEZAMailboxManagerViewModel
                // that callback switches to the options view.
                ToggleView();
            }
            else
            {
                try
                {
                    IsBusy = true;
                    // Local directory files
                    WaitMessage = "Loading Local Files...";
                    // Local folders are scanned for all connections, not just the selected one;
                    // the tab filter later narrows them to the selected member number.
                    List<DRAVEZAMailboxItemViewModel> dravezaMailboxItemList = await dravezaMailboxService.GetDRAVEZAMailboxItemsFromLocalFoldersAsync(DRAVEZAMailboxConnections, SetSplashScreenState);
                    await Task.Delay(100);
                    // Mailbox files
                    WaitMessage = "Connecting to " + DRAVEZAMailboxConnectionSelected.MailboxName + "...";
                    await Task.Delay(100);
                    WaitMessage = "Processing " + DRAVEZAMailboxConnectionSelected.MailboxName + "...";
                    await Task.Delay(100);
                    // Only the selected connection's mailbox is listed remotely.
                    Result<List<AlveTro.Ftp.DIBFTPFile>> result = await dravezaMailboxService.GetFilesFromMailboxAsync(DRAVEZAMailboxConnectionSelected, SetSplashScreenState);
                    if (result.IsSuccess)
                    {
                        // The FTP list was good.
                        List<AlveTro.Ftp.DIBFTPFile> dravezaMailboxFiles = result.Value ?? new List<AlveTro.Ftp.DIBFTPFile>();
                        foreach (AlveTro.Ftp.DIBFTPFile dravezaMailboxFile in dravezaMailboxFiles)
                        {
                            // Get the DRAVEZAMailboxItem from the DRAVEZAMailboxFile; insert to database if new DRAVEZAMailboxItem.
                            Result<AlveTro.Common.Models.DTO.DRAVEZAMailboxItem> draveZaMailboxItemResult = await dravezaMailboxService.GetDRAVEZAMailboxItemFromDIBFTPFileAsync(DRAVEZAMailboxConnectionSelected, dravezaMailboxFile, SetSplashScreenState);
                            if (draveZaMailboxItemResult.IsSuccess)
                            {
                                AlveTro.Common.Models.DTO.DRAVEZAMailboxItem dravezaMailboxItem = draveZaMailboxItemResult.Value;
                                if (dravezaMailboxItem != null)
                                {
                                    // Each remote file that maps to an item gets a fresh item view
                                    // model typed Normal.
                                    DRAVEZAMailboxItemViewModel dravezaMailboxItemViewModel = DI.Get<DRAVEZAMailboxItemViewModel>();
                                    dravezaMailboxItemViewModel.Initialize(dravezaMailboxItem, DRAVEZAMailboxItemType.Normal);

                                    // A remote item is added only if no item already in the list
                                    // has the same mailbox name, padded member number and local
                                    // file name. A file found both locally and remotely therefore
                                    // appears once, as the entry that was already in the list.
                                    if (!dravezaMailboxItemList.Any(x => (x.MailboxName == dravezaMailboxItem.MailboxName)
                                                    && (AlveTro.Helper.DRAVEZA.PaddedMemberNumber(x.MemberNumber) == AlveTro.Helper.DRAVEZA.PaddedMemberNumber(dravezaMailboxItem.MemberNumber))
                                                    && (x.LocalFileName == dravezaMailboxItem.LocalFileName)))
                                    {
                                        dravezaMailboxItemList.Add(dravezaMailboxItemViewModel);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A listing failure still lets the local items be published below, which
                        // is why the message says so.
                        MessageBoxService.ShowMessage(BuildMailboxFailureMessage(DRAVEZAMailboxConnectionSelected, "read from", result.Exceptions?.FirstOrDefault()) + "\n\nAny local files already downloaded are still shown below.", "DRAVEZA Mailbox Manager", MessageButton.OK, MessageIcon.Warning);
                    }
                    // Newest first. Setting AllDRAVEZAMailboxItems also rebuilds the visible list
                    // through its setter.
                    AllDRAVEZAMailboxItems = dravezaMailboxItemList?.OrderByDescending(x => x.FileDate).ToList();
                }
                catch (Exception ex)
                {
                    // If any step throws, AllDRAVEZAMailboxItems keeps its previous value, so the
                    // screen keeps showing the last published list.
                    logger.LogError(ex, ex.Message);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            // Runs on every path, including the no-connection branch, so the button caption and
            // the command state are always refreshed.
            ProcessCheckChanged();
        }

        /// <summary>
        /// Completes at once without doing any work.
        /// </summary>
        public async Task SelectedItemIndexChanged()
        {
            await Task.Delay(0);
        }
        public void ToggleView()
        {
            toggleview?.Invoke();
        }

        public virtual bool AllNoneIsChecked
        {
            // False for a null or empty list, and true only when every visible item is ticked; for
            // example, 2 of 3 ticked reads false.
            get => DRAVEZAMailboxItemViewModels?.Any() == true && DRAVEZAMailboxItemViewModels.All(x => x.ProcessSelected);
            set
            {
                // Ticks or unticks every visible item; with no items it changes nothing but still
                // raises the notification.
                if (DRAVEZAMailboxItemViewModels?.Any() == true)
                {
                    foreach (var item in DRAVEZAMailboxItemViewModels)
                    {
                        item.ProcessSelected = value;
                    }
                }
                RaisePropertyChanged(nameof(AllNoneIsChecked));
            }
        }

        // ── Properties ──────────────────────────────────────────────────────────────
        private List<DRAVEZAMailboxItemViewModel> AllDRAVEZAMailboxItems
        {
            get => allDRAVEZAMailboxItems;
            // Setting this rebuilds the visible list at once through SetDRAVEZAMailboxItems.
            set { allDRAVEZAMailboxItems = value; SetDRAVEZAMailboxItems(); }
        }

        public virtual List<AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection> DRAVEZAMailboxConnections
        {
            get => dravezaMailboxConnections;
            // The selection is notified as well, because its getter may now return the first entry
            // of the new list.
            set { dravezaMailboxConnections = value; RaisePropertiesChanged("DRAVEZAMailboxConnections", "DRAVEZAMailboxConnectionSelected"); }
        }

        public virtual AlveTro.Common.Models.DRAVEZA.DRAVEZAMailboxConnection DRAVEZAMailboxConnectionSelected
        {
            get
            {
                // The first connection is picked and stored the first time the getter runs with a
                // non-empty list, so later list changes do not move an existing selection.
                if (dravezaMailboxConnectionSelected == null)
                {
                    if (DRAVEZAMailboxConnections?.Count > 0)
                    {
                        dravezaMailboxConnectionSelected = DRAVEZAMailboxConnections[0];
                    }
                }
                return dravezaMailboxConnectionSelected;
            }
            set { dravezaMailboxConnectionSelected = value; RaisePropertiesChanged("DRAVEZAMailboxConnectionSelected"); }
        }

        public virtual DRAVEZAMailboxItemViewModel DRAVEZAMailboxItemSelected { get; set; }
        public virtual ObservableCollection<DRAVEZAMailboxItemViewModel> DRAVEZAMailboxItemViewModels { get; set; }
        public virtual bool IsBusy { get; set; }
        /// <summary>
        /// Resolved from the view's registered services on each access, so showing a message needs
        /// an IMessageBoxService attached to the view.
        /// </summary>
        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        public virtual string NoSelectionMadeText
        {
            get
            {
                // The wording depends on the tab: tab 0 speaks of mailbox files and any other tab
                // of local files. The result is null once an item is selected.
                if (DRAVEZAMailboxItemViewModels == null || DRAVEZAMailboxItemViewModels.Count == 0)
                {
                    return SelectedTabIndex == 0 ? "No Mailbox Files found." : "No Local Files found.";
                }
                else if (DRAVEZAMailboxItemSelected == null)
                {
                    return SelectedTabIndex == 0 ? "No Mailbox File selected." : "No Local File selected.";
                }
                else
                {
                    return null;
                }
            }
        }
        // Status messages and NoSelectionMade
        public virtual bool NoSelectionMadeVisible => (DRAVEZAMailboxItemViewModels == null || DRAVEZAMailboxItemViewModels.Count == 0) ? true : false;
        public virtual string ProcessButtonText
        {
            get
            {
                // For example, 3 of 3 ticked gives "Process All Files", 1 of 1 gives "Process 1
                // File" because one item is never called All, and 2 of 5 gives "Process 2 Files".
                if (CanProcessAsync())
                {
                    int processCount = DRAVEZAMailboxItemViewModels.Count(x => x.ProcessSelected);
                    if (processCount > 1 && processCount == DRAVEZAMailboxItemViewModels.Count)
                    {
                        return "Process All Files";
                    }
                    else
                    {
                        return $"Process {processCount} {(processCount == 1 ? "File" : "Files")}";
                    }
                }
                else
                {
                    // Used when nothing can be processed, such as with no connection or nothing
                    // ticked.
                    return "Process Files";
                }
            }
        }
        public virtual int SelectedTabIndex
        {
            get => selectedTabIndex;
            // Switching tabs clears the selected item first and then refilters, after which
            // SetDRAVEZAMailboxItems selects the first item of the new tab.
            set { selectedTabIndex = value; DRAVEZAMailboxItemSelected = null; SetDRAVEZAMailboxItems(); }
        }
    }
}
