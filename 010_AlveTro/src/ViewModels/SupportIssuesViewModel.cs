using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.Support;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

/// <summary>
/// Store-facing Support Issues window. Presents the store's open and closed
/// issues and lets the user reply, attach files, or mark an issue resolved.
/// Every call is scoped to the user's store.
/// </summary>
[POCOViewModel]
public class SupportIssuesViewModel : ViewModelBase, IDisposable
{
    private readonly ILogger<SupportIssuesViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IApplicationSettingsService _settingsService;
    private readonly DatabaseService _databaseService;
    /// <summary>
    /// The issue id whose detail is currently owned by an in-flight load.
    /// A detail load only commits its result if it is still the owner — so a
    /// slow response for an issue the user already navigated away from can
    /// never deposit its comments into the newly-selected issue's panel, and
    /// a stale finally block can no longer clear a newer load's busy flag.
    /// </summary>
    private int _loadingDetailForIssueId;
    private int _lastCommentCount;
    private DispatcherTimer? _pollTimer;
    private bool _disposed;

    /// <summary>Open issues for the sidebar (status not closed/resolved).</summary>
    public ObservableCollection<OpenIssueOption> OpenIssues { get; } = new();

    /// <summary>Closed / resolved issues for the sidebar.</summary>
    public ObservableCollection<OpenIssueOption> ClosedIssues { get; } = new();

    /// <summary>Comments for the currently selected issue.</summary>
    public ObservableCollection<IssueCommentForDev> DetailComments { get; } = new();

    /// <summary>All store contacts (non-support employees) for the contact editor.</summary>
    public ObservableCollection<IssueContactOption> Contacts { get; } = new();

    /// <summary>Contacts currently assigned to the selected issue.</summary>
    public ObservableCollection<IssueContactOption> IssueContacts { get; } = new();

    /// <summary>Summary string for the contact button display.</summary>
    public virtual string ContactsSummary { get; set; } = "";

    /// <summary>The shared reply / description text box content.</summary>
    public virtual string NewCommentText { get; set; } = "";

    /// <summary>Files staged to upload with the next sent comment.</summary>
    public ObservableCollection<StagedAttachment> StagedAttachments { get; } = new();

    public SupportIssuesViewModel(
        ILogger<SupportIssuesViewModel> logger,
        IApiClientService apiClientService,
        IApplicationSettingsService settingsService,
        DatabaseService databaseService,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _settingsService = settingsService;
        _databaseService = databaseService;
    }

    /// <summary>
    /// Public issue id to select the first time the issue list loads. Matched
    /// against open issues then closed issues.
    /// </summary>
    public string? PreSelectPublicId { get; set; }

    /// <summary>Fired after a detail is loaded or refreshed so the view can scroll to the newest comment.</summary>
    public event Action? CommentsLoaded;

    protected IMessageBoxService? MessageBoxService => GetService<IMessageBoxService>();
    protected ICurrentWindowService? CurrentWindowService => GetService<ICurrentWindowService>();
    protected IOpenFileDialogService? OpenFileDialogService => GetService<IOpenFileDialogService>();
    protected IDialogService? IssueContactEditorDialogService => GetService<IDialogService>("IssueContactEditorDialog");

    // --- Selection / list state ---

    public virtual bool IsLoading { get; set; }
    public virtual string? ErrorMessage { get; set; }
    public virtual OpenIssueOption? SelectedIssue { get; set; }

    /// <summary>
    /// HasIssues is computed and is not raised on its own. Code that changes either list must raise
    /// HasIssues itself, as the list loader and remove do.
    /// </summary>
    public bool HasIssues => OpenIssues.Count > 0 || ClosedIssues.Count > 0;
    public bool HasSelectedIssue => SelectedIssue != null;
    /// <summary>True when the issue has been fixed and is awaiting user confirmation.</summary>
    public bool IsReadyForTesting => SelectedIssue?.Status == "ReadyForTesting";

    /// <summary>
    /// True when the issue is already complete — resolved by the user, or
    /// closed (Closed / ClosedResolved). Enables the "Create a New Issue from
    /// this one" action and drives the Resolve/Reopen button caption.
    /// </summary>
    public bool IsResolved => SelectedIssue?.Status == "Resolved"
                           || IsClosedFinal;

    /// <summary>True only when the issue status is Resolved.</summary>
    public bool IsUserResolved => SelectedIssue?.Status == "Resolved";

    /// <summary>True when the issue is closed — Closed or ClosedResolved.</summary>
    public bool IsClosedFinal => SelectedIssue?.Status == "Closed"
                              || SelectedIssue?.Status == "ClosedResolved";

    /// <summary>True when the issue is still open and not awaiting fix confirmation.</summary>
    public bool IsOpenIssue => HasSelectedIssue && !IsReadyForTesting && !IsResolved;

    /// <summary>Toggle button caption: "Mark Resolved" when open, "Reopen Issue" when resolved.</summary>
    public string MarkResolvedButtonText => IsResolved ? "Reopen Issue" : "Mark Resolved";

    // --- Detail state ---

    public virtual bool IsLoadingDetail { get; set; }
    public virtual string? DetailDescription { get; set; }
    public virtual string? DetailError { get; set; }

    /// <summary>
    /// ShowNoMessagesHint depends on DetailError, so it must be re-raised whenever DetailError
    /// changes.
    /// </summary>
    protected void OnDetailErrorChanged() => this.RaisePropertyChanged(x => x.ShowNoMessagesHint);
    public bool HasComments => DetailComments.Count > 0;
    /// <summary>
    /// The hint is shown only when there are no comments and no error, so an error message replaces
    /// the "no messages" hint.
    /// </summary>
    public bool ShowNoMessagesHint => !HasComments && string.IsNullOrEmpty(DetailError);
    public bool HasDescription => !string.IsNullOrWhiteSpace(DetailDescription);
    public bool HasIssueContacts => IssueContacts.Count > 0;

    // --- Sending state ---

    public virtual bool IsSendingComment { get; set; }
    public virtual bool IsUploadingAttachment { get; set; }
    public virtual double UploadProgress { get; set; }

    public bool HasStagedAttachments => StagedAttachments.Count > 0;

    public bool CanSendComment => !string.IsNullOrWhiteSpace(NewCommentText) && !IsSendingComment && HasSelectedIssue;
    public bool CanAttachFile => !IsUploadingAttachment && HasSelectedIssue;

    protected void OnSelectedIssueChanged()
    {
        this.RaisePropertyChanged(x => x.HasSelectedIssue);
        this.RaisePropertyChanged(x => x.IsReadyForTesting);
        this.RaisePropertyChanged(x => x.IsResolved);
        this.RaisePropertyChanged(x => x.IsUserResolved);
        this.RaisePropertyChanged(x => x.IsClosedFinal);
        this.RaisePropertyChanged(x => x.IsOpenIssue);
        this.RaisePropertyChanged(x => x.MarkResolvedButtonText);

        this.RaiseCanExecuteChanged(x => x.SendCommentAsync());
        this.RaiseCanExecuteChanged(x => x.AttachFileAsync());
        this.RaiseCanExecuteChanged(x => x.MarkResolvedAsync());
        this.RaiseCanExecuteChanged(x => x.CreateNewIssueFromThisAsync());
        this.RaiseCanExecuteChanged(x => x.ConfirmFixAsync());
        this.RaiseCanExecuteChanged(x => x.RejectFixAsync());
        this.RaiseCanExecuteChanged(x => x.RemoveIssueAsync());

        // The contacts are resolved against the Contacts pool, so selecting an issue before
        // LoadContactsAsync has filled the pool leaves IssueContacts empty.
        UpdateIssueContactsForSelectedIssue();
        // This call is not awaited. Exceptions are caught inside the loader, and its ownership
        // check discards results for an issue that is no longer selected.
        LoadIssueDetailAsync();
    }

    protected void OnNewCommentTextChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SendCommentAsync());
    }

    /// <summary>
    /// Loads the store's issues and contacts. If <see cref="PreSelectPublicId"/> is set,
    /// the matching issue becomes the selection — otherwise the first open issue
    /// is selected.
    /// </summary>
    [Command]
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // The list is loaded before the contacts, and both are loaded before the selection is
            // set, so that the selection change can resolve the issue's contact from a filled
            // pool.
            await LoadIssueListAsync();
            await LoadContactsAsync();

            if (!string.IsNullOrEmpty(PreSelectPublicId))
            {
                // Open issues are searched before closed ones. An id that is not found in either
                // list leaves the selection null rather than falling back to the first open issue.
                SelectedIssue = OpenIssues.FirstOrDefault(i => i.PublicId == PreSelectPublicId)
                             ?? ClosedIssues.FirstOrDefault(i => i.PublicId == PreSelectPublicId);
            }
            else
            {
                SelectedIssue = OpenIssues.FirstOrDefault();
            }

            // Polling starts only after a successful initial load. Calling this method again would
            // create a second timer and lose the reference to the first one.
            StartPolling();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize support issues");
            ErrorMessage = $"Failed to load issues: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    // --- Comments / attachments ---

    public bool CanSendCommentAsync() => (!string.IsNullOrWhiteSpace(NewCommentText) || HasStagedAttachments) && !IsSendingComment && HasSelectedIssue;

    /// <summary>
    /// Uploads any staged attachments to the selected issue, then posts the
    /// typed reply (if any).
    /// </summary>
    [Command]
    public async Task SendCommentAsync()
    {
        if (SelectedIssue == null) return;

        var hasText = !string.IsNullOrWhiteSpace(NewCommentText);
        var hasStaged = StagedAttachments.Count > 0;
        if (!hasText && !hasStaged) return;

        IsSendingComment = true;
        try
        {
            var storeNumber = _settingsService.StoreNumber;

            // Upload staged attachments
            if (hasStaged)
            {
                IsUploadingAttachment = true;
                var filesToUpload = StagedAttachments.ToList();
                var uploaded = 0;

                // The loop walks a snapshot, so removing a staged item while uploads are running
                // does not disturb it. The first failed upload stops the whole send: files already
                // uploaded stay on the issue, every staged entry (uploaded ones included) stays
                // staged, and the typed text is not posted.
                foreach (var staged in filesToUpload)
                {
                    // Progress is the share of whole files already uploaded, with the current
                    // file's fraction added by the callback below. For example, with 4 files, 2
                    // done and the current file at 50%, the bar shows (2 + 0.5) / 4 * 100 = 62.5.
                    UploadProgress = (double)uploaded / filesToUpload.Count * 100;
                    var progress = new Progress<double>(p =>
                    {
                        UploadProgress = ((uploaded + p / 100.0) / filesToUpload.Count) * 100;
                    });

                    var result = await _apiClientService.UploadIssueAttachmentViaBlobAsync(
                        SelectedIssue.IssueId,
                        storeNumber: storeNumber,
                        filePath: staged.FilePath,
                        description: null,
                        uploadProgress: progress);

                    if (!result.IsSuccess)
                    {
                        MessageBoxService?.ShowMessage(
                            $"Failed to upload \"{staged.FileName}\": {result.ErrorMessage}",
                            "Upload Error",
                            MessageButton.OK,
                            MessageIcon.Error);
                        return;
                    }
                    uploaded++;
                }

                // The staging area is cleared only after every file has uploaded. A retry after a
                // failure would therefore re-upload the files that had already succeeded.
                StagedAttachments.Clear();
                this.RaisePropertyChanged(x => x.HasStagedAttachments);
                this.RaiseCanExecuteChanged(x => x.SendCommentAsync());
                IsUploadingAttachment = false;
                UploadProgress = 0;
            }

            // Send the typed comment
            if (hasText)
            {
                var request = new IssueUpdateFromAppRequest
                {
                    Description = NewCommentText.Trim(),
                    SystemInfo = BuildSystemInfo()
                };

                var primary = Contacts.FirstOrDefault(c => c.IsPrimaryContact && !c.IsSupportEmployee) ?? IssueContacts.FirstOrDefault();
                if (primary != null)
                {
                    request.ContactId = primary.ContactId;
                    request.ContactFirstName = primary.FirstName;
                    request.ContactLastName = primary.LastName;
                    // The primary contact is taken from the store-wide pool first, and only when
                    // no non-support primary exists does it fall back to the first contact
                    // assigned to this issue. With neither, the request goes out with no contact
                    // fields set.
                    request.ContactEmail = primary.Email;
                    request.ContactPhone = primary.Phone;
                }

                var response = await _apiClientService.UpdateIssueFromAppAsync(SelectedIssue.IssueId, request);
                if (!response.IsSuccess)
                {
                    MessageBoxService?.ShowMessage(
                        $"Failed to send comment: {response.ErrorMessage}",
                        "Error",
                        MessageButton.OK,
                        MessageIcon.Error);
                    return;
                }
            }

            // The reply box is cleared only when every step above succeeded. An early return on
            // failure keeps the typed text so the user can resend.
            NewCommentText = "";
            await LoadIssueDetailAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send comment");
            MessageBoxService?.ShowMessage(
                $"Failed to send: {ex.Message}",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
        finally
        {
            IsSendingComment = false;
            IsUploadingAttachment = false;
            UploadProgress = 0;
        }
    }

    /// <summary>Removes a single item from the staging area.</summary>
    [Command]
    public void RemoveStagedAttachment(object? parameter)
    {
        if (parameter is StagedAttachment staged)
        {
            StagedAttachments.Remove(staged);
            this.RaisePropertyChanged(x => x.HasStagedAttachments);
            this.RaiseCanExecuteChanged(x => x.SendCommentAsync());
        }
    }

    public bool CanAttachFileAsync() => !IsUploadingAttachment && HasSelectedIssue;

    [Command]
    public async Task AttachFileAsync()
    {
        if (SelectedIssue == null) return;

        OpenFileDialogService.Title = "Select File to Attach";
        OpenFileDialogService.Filter = "All Files|*.*|Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp|Documents|*.pdf;*.doc;*.docx;*.txt;*.csv;*.xlsx";
        OpenFileDialogService.Multiselect = false;

        if (!OpenFileDialogService.ShowDialog())
            return;

        var selectedFile = OpenFileDialogService.Files.FirstOrDefault();
        if (selectedFile == null)
            return;

        var filePath = selectedFile.GetFullName()!;
        var fileName = Path.GetFileName(filePath);

        // Duplicates are detected by file name alone, ignoring case, so two different files that
        // share a name cannot both be staged.
        if (StagedAttachments.Any(a => a.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBoxService?.ShowMessage(
                $"The file \"{fileName}\" is already attached to this issue.",
                "Duplicate Attachment",
                MessageButton.OK,
                MessageIcon.Warning);
            return;
        }

        // The file size is read when the file is staged. A file that changes before sending is
        // uploaded as it is at send time.
        var fileInfo = new FileInfo(filePath);
        StagedAttachments.Add(new StagedAttachment
        {
            FileName = fileName,
            FilePath = filePath,
            FileSizeBytes = fileInfo.Length
        });

        this.RaisePropertyChanged(x => x.HasStagedAttachments);
        this.RaiseCanExecuteChanged(x => x.SendCommentAsync());

        await Task.CompletedTask; // Placeholder for async pattern
    }

    // --- New issue / status actions ---

    /// <summary>Opens the full submission dialog for the store's new issue flow.</summary>
    [Command]
    public async Task CreateNewIssueAsync()
    {
        try
        {
            await ShowSubmitIssueDialogAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open new issue dialog");
            MessageBoxService?.ShowMessage(
                "Failed to open the issue submission form.",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    /// <summary>
    /// A follow-up can only be created from an issue that is resolved or closed.
    /// </summary>
    public bool CanCreateNewIssueFromThisAsync() => IsResolved;

    /// <summary>
    /// Opens the submit dialog (the same one <see cref="CreateNewIssueAsync"/> uses)
    /// pre-filled as a follow-up to the currently selected issue: title and
    /// description reference the finished issue, the contact defaults to the one
    /// already attached to it, and the form starts on the submit step.
    /// </summary>
    [Command]
    public async Task CreateNewIssueFromThisAsync()
    {
        if (SelectedIssue == null) return;
        var closed = SelectedIssue;

        try
        {
            await ShowSubmitIssueDialogAsync(
                preFillTitle: $"Follow-up to {closed.PublicId} - {closed.Title}",
                preFillDescription:
                    $"This is a follow-up to issue {closed.PublicId} (\"{closed.Title}\").\n\n" +
                    "--- Please describe what is still happening below ---\n\n",
                preSelectContactId: closed.ContactId,
                goStraightToSubmit: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open new-issue-from-closed dialog");
            MessageBoxService?.ShowMessage(
                "Failed to open the issue submission form.",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    /// <summary>
    /// Shared opener for both <see cref="CreateNewIssueAsync"/> and
    /// <see cref="CreateNewIssueFromThisAsync"/>. Every pre-fill / pre-select
    /// parameter is optional and left untouched by the "New Issue" button, so
    /// the fresh flow is unchanged. The submit view-model is disposed when the
    /// dialog closes.
    /// </summary>
    private async Task ShowSubmitIssueDialogAsync(
        string? preFillTitle = null,
        string? preFillDescription = null,
        int? preSelectContactId = null,
        bool goStraightToSubmit = false)
    {
        // The view-model is disposed when this method returns, which happens after the modal
        // dialog has closed and the optional reload has run.
        using var submitVm = DI.Get<SubmitIssueViewModel>();
        if (preFillTitle != null) submitVm.PreFillTitle = preFillTitle;
        if (preFillDescription != null) submitVm.PreFillDescription = preFillDescription;
        // Unlike the two pre-fill strings, these two are always assigned, so the plain flow
        // explicitly passes null and false.
        submitVm.PreSelectContactId = preSelectContactId;
        submitVm.StartOnSubmitStep = goStraightToSubmit;
        await submitVm.InitializeAsync();

        var closeCommand = new UICommand
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Close",
            IsCancel = true
        };

        var dialogService = GetService<IDialogService>("SubmitIssueView");
        if (dialogService != null)
        {
            dialogService.ShowDialog([closeCommand], "Submit New Issue", submitVm);
        }

        // The list is reloaded only when an issue was actually submitted. A dialog closed without
        // submitting makes no API call.
        if (submitVm.IsSubmitted)
        {
            await LoadIssueListAsync();
        }
    }

    [Command]
    public async Task QuickIssueSubmitAsync()
    {
        try
        {
            using var quickVm = DI.Get<QuickIssueSubmitViewModel>();

            var closeCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Close",
                IsCancel = true
            };

            var dialogService = GetService<IDialogService>("QuickIssueSubmit");
            if (dialogService == null) return;

            dialogService.ShowDialog([closeCommand], "Quick Issue Submission", quickVm);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open quick issue submit dialog");
            MessageBoxService?.ShowMessage(
                "Failed to open the quick issue submission form.",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    public bool CanMarkResolvedAsync() => HasSelectedIssue && !IsSendingComment;

    /// <summary>
    /// Marks the selected issue as user-resolved (status "Resolved").
    /// This indicates the issue is no longer occurring according to the store user.
    /// </summary>
    [Command]
    public async Task MarkResolvedAsync()
    {
        if (SelectedIssue == null) return;

        var result = MessageBoxService?.ShowMessage(
            $"Mark issue {SelectedIssue.PublicId} as resolved?\n\nThis indicates the issue is no longer occurring.",
            "Confirm Resolution",
            MessageButton.YesNo,
            MessageIcon.Question);

        if (result != MessageResult.Yes) return;

        IsSendingComment = true;
        try
        {
            var request = new IssueUserStatusRequest
            {
                Status = "Resolved",
                Comment = "Issue marked as resolved by user.",
                SystemInfo = BuildSystemInfo()
            };

            var response = await _apiClientService.UserChangeIssueStatusAsync(SelectedIssue.IssueId, request);
            if (response.IsSuccess)
            {
                await LoadIssueListAsync();
                // The selection is cleared after the list reload, because the issue has moved to
                // the closed list and the old object is no longer one of its entries.
                SelectedIssue = null;
            }
            else
            {
                MessageBoxService?.ShowMessage(
                    $"Failed to resolve issue: {response.ErrorMessage}",
                    "Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve issue");
        }
        finally
        {
            IsSendingComment = false;
        }
    }

    public bool CanConfirmFixAsync() => IsReadyForTesting && !IsSendingComment;

    /// <summary>
    /// Confirms that the fix for the selected issue is working correctly.
    /// </summary>
    [Command]
    public async Task ConfirmFixAsync()
    {
        if (SelectedIssue == null) return;

        var result = MessageBoxService?.ShowMessage(
            $"Confirm that the fix for {SelectedIssue.PublicId} is working correctly?",
            "Confirm Fix",
            MessageButton.YesNo,
            MessageIcon.Question);
        if (result != MessageResult.Yes) return;

        IsSendingComment = true;
        try
        {
            var response = await _apiClientService.ConfirmIssueFixAsync(SelectedIssue.IssueId);
            // 'INVALID_STATUS' is treated like success: the issue is refreshed
            // and dropped from the selection either way.
            if (response.IsSuccess || response.ErrorCode == "INVALID_STATUS")
            {
                await LoadIssueListAsync();
                SelectedIssue = null;
            }
            else
            {
                MessageBoxService?.ShowMessage(
                    $"Failed to confirm fix: {response.ErrorMessage}",
                    "Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to confirm fix");
        }
        finally
        {
            IsSendingComment = false;
        }
    }

    // --- Detail / updates from ReadyForTesting ---

    public bool CanRejectFixAsync() => IsReadyForTesting && !IsSendingComment;

    /// <summary>
    /// Reports that a fix is not working, then refreshes the issue list and detail.
    /// </summary>
    [Command]
    public async Task RejectFixAsync()
    {
        if (SelectedIssue == null) return;

        var result = MessageBoxService?.ShowMessage(
            $"Report that the fix for {SelectedIssue.PublicId} is NOT working?\n\nThe development team will be notified.",
            "Report Fix Not Working",
            MessageButton.YesNo,
            MessageIcon.Warning);
        if (result != MessageResult.Yes) return;

        IsSendingComment = true;
        try
        {
            var response = await _apiClientService.RejectIssueFixAsync(
                SelectedIssue.IssueId, "Fix reported as not working by user.");
            if (response.IsSuccess)
            {
                await LoadIssueListAsync();
                // Unlike confirm and resolve, the issue stays selected and its thread is reloaded,
                // so the rejection comment shows up in the panel.
                await LoadIssueDetailAsync();
            }
            else
            {
                MessageBoxService?.ShowMessage(
                    $"Failed to report: {response.ErrorMessage}",
                    "Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reject fix");
        }
        finally
        {
            IsSendingComment = false;
        }
    }

    /// <summary>
    /// Opens the selected issue on the support site, using an auto-login link
    /// when one is available and the plain ticket URL otherwise.
    /// </summary>
    [Command]
    public async Task ViewOnlineAsync()
    {
        if (SelectedIssue == null) return;

        try
        {
            var targetPath = $"/support/ticket/{SelectedIssue.PublicId}";
            // A null magic link falls back to the plain ticket path on the portal host.
            var targetUrl = await _apiClientService.GetMagicLinkAsync(targetPath)
                            ?? $"https://www.support-portal.example{targetPath}";
            Process.Start(new ProcessStartInfo { FileName = targetUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open issue in browser");
        }
    }

    /// <summary>Opens the contact editor dialog, populated with all store contacts and pre-checking currently assigned ones.</summary>
    [Command]
    public async Task EditContactsAsync()
    {
        if (SelectedIssue == null) return;
        try
        {
            var editor = DI.Get<IssueContactEditorViewModel>();
            await editor.InitializeAsync(IssueContacts, Contacts);

            var okCommand = new UICommand { Id = MessageBoxResult.OK, Caption = "OK", IsDefault = true };
            var cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true };
            var result = IssueContactEditorDialogService.ShowDialog([okCommand, cancelCommand], "Edit Issue Contacts", editor);
            if (result == okCommand)
            {
                // Assignments are replaced only on OK. The change lives in the local IssueContacts
                // and is not sent to the server here.
                IssueContacts.Clear();
                foreach (var c in editor.GetSelectedContacts())
                    IssueContacts.Add(c);
                UpdateContactsSummary();
            }

            // Refresh the full contact pool whenever the user added or deleted a
            // contact — even if the issue-assignment changes were cancelled.
            if (editor.ContactsWereModified)
                await LoadContactsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open contact editor");
            MessageBoxService?.ShowMessage("Failed to open the contact editor.", "Error", MessageButton.OK, MessageIcon.Error);
        }
    }

    /// <summary>Closes the support window.</summary>
    [Command]
    public void CloseWindow() => CurrentWindowService.Close();

    // --- Remove ---

    public bool CanRemoveIssueAsync() => HasSelectedIssue && !IsSendingComment;

    /// <summary>
    /// Removes the selected issue from this store's AlveTro issue list.
    /// </summary>
    [Command]
    public async Task RemoveIssueAsync()
    {
        if (SelectedIssue == null) return;

        var result = MessageBoxService?.ShowMessage(
            $"Remove issue {SelectedIssue.PublicId} from AlveTro?\n\nIt will no longer appear in your issue list.",
            "Remove Issue",
            MessageButton.YesNo,
            MessageIcon.Warning);

        if (result != MessageResult.Yes) return;

        IsSendingComment = true;
        try
        {
            var storeNumber = _settingsService.StoreNumber;
            var vendorId = _settingsService.PrimaryVendorId;

            var removed = await _apiClientService.DeleteIssueFromAppAsync(SelectedIssue.IssueId, storeNumber, vendorId);
            if (!removed)
            {
                MessageBoxService?.ShowMessage(
                    "Failed to remove the issue. Please try again.",
                    "Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                return;
            }

            // The issue is removed from both lists because it sits in only one of them, and Remove
            // on the other list is a no-op. No list reload happens here.
            OpenIssues.Remove(SelectedIssue);
            ClosedIssues.Remove(SelectedIssue);
            SelectedIssue = null;
            this.RaisePropertyChanged(x => x.HasIssues);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove issue");
            MessageBoxService?.ShowMessage(
                $"Failed to remove issue: {ex.Message}",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
        finally
        {
            IsSendingComment = false;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so callers never see an exception. A missing store number
    /// or a vendor id of 0 or less sets ErrorMessage and leaves both lists untouched.
    /// </summary>
    private async Task LoadIssueListAsync()
    {
        try
        {
            var storeNumber = _settingsService.StoreNumber;
            var vendorId = _settingsService.PrimaryVendorId;
            if (string.IsNullOrEmpty(storeNumber) || vendorId <= 0)
            {
                ErrorMessage = "Store not configured. Please set up store information in Options.";
                return;
            }

            var response = await _apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorId);
            // A null response is treated as an empty list, which clears both sidebars.
            var issues = response?.Issues ?? new List<OpenIssueOption>();
            OpenIssues.Clear();
            ClosedIssues.Clear();

            // Issues are placed newest-updated first. Status "Resolved" counts as closed here,
            // matching IsResolved.
            foreach (var issue in issues.OrderByDescending(i => i.UpdateDate))
            {
                if (issue.Status == "Closed"
                    || issue.Status == "Resolved"
                    || issue.Status == "ClosedResolved")
                    ClosedIssues.Add(issue);
                else
                    OpenIssues.Add(issue);
            }
            this.RaisePropertyChanged(x => x.HasIssues);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh issue list");
        }
    }

    /// <summary>
    /// Loads the selected issue's description + comment thread.
    /// A null response shows a "temporarily unavailable" message, and an
    /// exception sets DetailError explicitly.
    ///
    /// <para>Latest-wins: if the user selects another issue while this one is
    /// still awaiting its response, the result is discarded rather than
    /// deposited into the wrong panel, and the older call's cleanup won't
    /// override the newer load's busy indicator.</para>
    /// </summary>
    private async Task LoadIssueDetailAsync()
    {
        // Reset detail UI before loading
        DetailDescription = null;
        // The panel is cleared before the null check, so deselecting an issue, for example after
        // resolve or remove, always leaves an empty detail panel.
        DetailComments.Clear();
        DetailError = null;
        RaiseDetailPropertyChanges();

        if (SelectedIssue == null) return;

        var issueId = SelectedIssue.IssueId;
        // This claims ownership of the detail panel before the await. Every later commit, error
        // and finally block checks against it, and the poll tick checks it too.
        _loadingDetailForIssueId = issueId;
        IsLoadingDetail = true;

        try
        {
            var storeNumber = _settingsService.StoreNumber;
            var vendorId = _settingsService.PrimaryVendorId;
            var detail = await _apiClientService.GetIssueDetailForStoreAsync(issueId, storeNumber, vendorId);

            // A newer load started before this one returned — discard this
            // response entirely rather than bleed it into the selected issue.
            if (_loadingDetailForIssueId != issueId) return;

            if (detail is null)
            {
                // No data came back: tell the user the service may be unavailable.
                DetailError = "Our cloud service may be temporarily unavailable for updates. Please check back soon.";
                return;
            }

            DetailDescription = TrimSystemInfo(detail.Description);

            foreach (var comment in detail.Comments)
                DetailComments.Add(comment);

            // This is the baseline for the poll tick, which rebuilds the comment list only when
            // the server's comment count differs from it.
            _lastCommentCount = detail.Comments.Count;

            CommentsLoaded?.Invoke();
        }
        catch (Exception ex)
        {
            // A superseded load stays silent even on failure, so its error text never lands on the
            // newly selected issue.
            if (_loadingDetailForIssueId != issueId) return;
            _logger.LogError(ex, "Failed to load detail for issue {IssueId}", issueId);
            DetailError = $"Failed to load details: {ex.Message}";
        }
        finally
        {
            // Only the load that still owns the detail panel may clear its
            // busy flag / re-render — otherwise a superseded load's finally
            // would leave the *current* load stuck in IsLoadingDetail=true.
            if (_loadingDetailForIssueId == issueId)
            {
                IsLoadingDetail = false;
                RaiseDetailPropertyChanges();
            }
        }
    }

    // --- Contact helpers ---

    private async Task LoadContactsAsync()
    {
        try
        {
            var storeNumber = _settingsService.StoreNumber;
            var vendorId = _settingsService.PrimaryVendorId;
            if (string.IsNullOrEmpty(storeNumber) || vendorId <= 0) return;

            var response = await _apiClientService.GetStoreContactsAsync(storeNumber, vendorId);
            Contacts.Clear();
            if (response?.Contacts != null)
            {
                foreach (var c in response.Contacts.Where(c => !c.IsSupportEmployee))
                    Contacts.Add(c);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load contacts");
            ContactsSummary = "Unable to load contacts";
        }
    }

    private void UpdateIssueContactsForSelectedIssue()
    {
        IssueContacts.Clear();
        var assignedId = SelectedIssue?.ContactId;
        if (assignedId != null)
        {
            var contact = Contacts.FirstOrDefault(c => c.ContactId == assignedId);
            if (contact != null)
                IssueContacts.Add(contact);
        }
        UpdateContactsSummary();
    }

    private void UpdateContactsSummary()
    {
        ContactsSummary = IssueContacts.Count > 0
            ? string.Join(", ", IssueContacts.Select(c => $"{c.DisplayName} ({c.Email})"))
            : "No contacts assigned";
        this.RaisePropertyChanged(x => x.HasIssueContacts);
    }

    // --- System info + detail parsing helpers ---

    private SystemInfoDto BuildSystemInfo()
    {
        var info = new SystemInfoDto
        {
            Product = "AlveTro",
            Build = AlveTroVersionSettings.ProgramVersionSemVer,
            OperatingSystem = $"{WindowsVersionDetail.ProductName} (Build {WindowsVersionDetail.CurrentBuild})"
        };

        // Every missing value becomes "Unknown" so that the system-info payload always carries
        // each field.
        info.SqlVersion = _databaseService.SQLServerVersionDetails?.ProductVersion ?? "Unknown";
        info.SqlEdition = _databaseService.SQLServerVersionDetails?.Edition ?? "Unknown";
        info.DatabaseName = _databaseService.ActiveDatabaseName ?? "Unknown";
        info.ServerName = _databaseService.ActiveSqlServerName ?? "Unknown";
        info.MachineName = Environment.MachineName;
        info.StoreNumber = _settingsService.StoreNumber ?? "Unknown";
        info.VendorId = _settingsService.PrimaryVendorId;
        info.VendorName = _settingsService.PrimaryVendorName ?? "Unknown";
        info.RSC = _settingsService.RSC ?? "Unknown";
        info.ClientLocalTime = DateTimeOffset.Now;
        info.SetPointOfSaleSystem(_settingsService.PointOfSaleSystemType);

        return info;
    }

    private static string? TrimSystemInfo(string? description)
    {
        if (string.IsNullOrEmpty(description)) return description;

        // The marker "\n---\n" is 5 characters long, so the text after it starts at markerIndex +
        // 5. Only the first marker is checked, and the description is cut there only when a System
        // Information block follows it.
        var markerIndex = description.IndexOf("\n---\n", StringComparison.Ordinal);
        if (markerIndex >= 0)
        {
            var afterMarker = description.Substring(markerIndex + 5).TrimStart();
            if (afterMarker.StartsWith("**System Information**", StringComparison.OrdinalIgnoreCase) ||
                afterMarker.StartsWith("System Information", StringComparison.OrdinalIgnoreCase))
            {
                description = description.Substring(0, markerIndex);
            }
        }

        // Trailing whitespace is trimmed whether or not a marker was found.
        return description.TrimEnd();
    }

    private void RaiseDetailPropertyChanges()
    {
        this.RaisePropertyChanged(x => x.HasComments);
        this.RaisePropertyChanged(x => x.ShowNoMessagesHint);
        this.RaisePropertyChanged(x => x.HasDescription);
    }

    // --- Polling for new comments (30 seconds) ---

    private void StartPolling()
    {
        // DispatcherTimer ticks run on the UI thread, so the collection updates in the poll need
        // no marshalling.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _pollTimer.Tick += async (_, _) => await PollForUpdatesAsync();
        _pollTimer.Start();
    }

    private async Task PollForUpdatesAsync()
    {
        try
        {
            await LoadIssueListAsync();

            if (SelectedIssue != null)
            {
                // The issue id is captured before the await, because SelectedIssue may change
                // while the request is in flight.
                var issueId = SelectedIssue.IssueId;
                var storeNumber = _settingsService.StoreNumber;
                var vendorId = _settingsService.PrimaryVendorId;
                var detail = await _apiClientService.GetIssueDetailForStoreAsync(issueId, storeNumber, vendorId);

                // Drop the tick if a newer load has taken over the panel — the
                // poll's comment refresh is the same cross-issue-contamination
                // hazard the detail loader guards against.
                if (detail != null && _loadingDetailForIssueId == issueId && detail.Comments.Count != _lastCommentCount)
                {
                    DetailComments.Clear();
                    foreach (var comment in detail.Comments)
                        DetailComments.Add(comment);

                    _lastCommentCount = detail.Comments.Count;
                    RaiseDetailPropertyChanges();
                    CommentsLoaded?.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Issue polling tick failed");
        }
    }

    public void Dispose()
    {
        // A second call to Dispose is a no-op.
        if (_disposed) return;
        _disposed = true;
        // Stopping the timer ends the polling, but the Tick handler itself stays attached.
        _pollTimer?.Stop();
        _pollTimer = null;
    }
}
