using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using Microsoft.Extensions.Logging;

using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Blob;
using AlveTro.Database.Services;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.ErrorReporting;
using AlveTro.Startup.Models;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the Submit Issue wizard.  Drives the three-step flow:
///
///   Step 1 — Select Issue:  Shows open issues for the store/vendor.  Lets the user
///             choose an existing issue to update, or "This is a new issue" to create one.
///             Skipped entirely when the store has no open issues.
///
///   Step 2 — Contact Details:  Contact picker + editable fields.  Shared by both the
///             create and update paths.  For new issues: Step 3 appears after this.  For
///             updates: a "Update Issue" button submits immediately from Step 2.
///
///   Step 3 — Additional Files &amp; Submit:  Shown only for new-issue submissions.  Lets the
///             user review attached files and send the notification email.
/// </summary>
[POCOViewModel]
public class SubmitIssueViewModel : ViewModelBase, IDisposable
{
    private readonly ILogger<SubmitIssueViewModel> logger;
    private readonly IApiClientService apiClientService;
    private readonly DatabaseService databaseService;
    private readonly IApplicationSettingsService applicationSettingsService;
    private readonly ISqlBackupService sqlBackupService;
    private readonly IBackupMetadataProvider backupMetadataProvider;

    /// <summary>Files smaller than this are uploaded without compression.</summary>
    private const long MinCompressSize = 100 * 1024; // 100 KB

    public SubmitIssueViewModel(
        ILogger<SubmitIssueViewModel> logger,
        IApiClientService apiClientService,
        DatabaseService databaseService,
        IApplicationSettingsService applicationSettingsService,
        ISqlBackupService sqlBackupService,
        IBackupMetadataProvider backupMetadataProvider)
    {
        this.logger = logger;
        this.apiClientService = apiClientService;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.sqlBackupService = sqlBackupService;
        this.backupMetadataProvider = backupMetadataProvider;
    }

    public ObservableCollection<OpenIssueOption> OpenIssues { get; } = [];

    public ObservableCollection<IssueContactOption> StoreContacts { get; } = [];

    public ObservableCollection<IssueContactOption> SupportContacts { get; } = [];

    public virtual string ContactFirstName { get; set; } = string.Empty;

    public virtual string ContactLastName { get; set; } = string.Empty;

    public virtual string ContactEmail { get; set; } = string.Empty;

    public virtual string ContactPhone { get; set; } = string.Empty;

    public ObservableCollection<IssueContactOption> CcContacts { get; } = [];

    public virtual string Title { get; set; } = string.Empty;

    public virtual string Description { get; set; } = string.Empty;

    public virtual bool IncludeLogFiles { get; set; } = true;

    public virtual bool IncludeDatabaseBackup { get; set; } = true;

    public ObservableCollection<AttachedFileInfo> AdditionalFiles { get; } = [];

    public ObservableCollection<IssueTypeOption> IssueTypes { get; } = [];

    public ObservableCollection<IssuePriorityOption> Priorities { get; } = [];

    public virtual string StatusMessage { get; set; } = string.Empty;

    protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
    protected ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();
    protected IOpenFileDialogService OpenFileDialogService => GetService<IOpenFileDialogService>();

    /// <summary>
    /// Dialog service resolved by name to avoid ambiguity with OpenFileDialogService,
    /// which also inherits from IDialogService.
    /// </summary>
    protected IDialogService ContactPickerDialogService => GetService<IDialogService>("ContactPickerDialog");

    /// <summary>Optional public ID to pre-select in the Step 1 issue list.</summary>
    public string? PreSelectPublicId { get; set; }

    /// <summary>True when launched from the startup error dialog in WpfAppStart.</summary>
    public bool IsStartupMode { get; set; }

    /// <summary>Pre-populated context from the startup error (server, database, vendor, store info).</summary>
    public StartupIssueContext? StartupContext { get; set; }

    /// <summary>Pre-populated subject/title (overridden by pre-fill dialog when set).</summary>
    public string? PreFillTitle { get; set; }

    /// <summary>Pre-populated description (overridden by pre-fill dialog when set).</summary>
    public string? PreFillDescription { get; set; }

    /// <summary>Pre-select a contact on step 2 (e.g. the store's primary contact).</summary>
    public int? PreSelectContactId { get; set; }

    /// <summary>When true, begins on Step 2 (contact details) instead of Step 1 (issue list).</summary>
    public bool StartOnSubmitStep { get; set; }

    /// <summary>Current wizard step (1, 2, or 3).</summary>
    public virtual int CurrentStep { get; set; }

    public virtual bool IsStep1Visible { get; set; }

    public virtual bool IsStep2Visible { get; set; }

    public virtual bool IsStep3Visible { get; set; }

    /// <summary>True when the user has selected an existing issue (not "This is a new issue").</summary>
    public bool HasExistingIssueSelected => SelectedOpenIssue is { IssueId: > 0 };

    /// <summary>True when updating an existing issue (existing issue selected and not submitting as linked new).</summary>
    public bool IsUpdateMode => HasExistingIssueSelected && !SubmitAsLinkedNewIssue;

    /// <summary>When true and an existing issue is selected, the user chose to submit as a new linked issue.</summary>
    public virtual bool SubmitAsLinkedNewIssue { get; set; }

    protected void OnSubmitAsLinkedNewIssueChanged()
        => RaisePropertyChanged(nameof(IsUpdateMode));

    /// <summary>True when there are actual open issues (more than just the "new issue" placeholder).</summary>
    public bool HasOpenIssues => OpenIssues.Count > 1;

    /// <summary>Sync step visibility flags when CurrentStep changes.</summary>
    protected void OnCurrentStepChanged()
    {
        // Exactly one step flag is true for CurrentStep 1 to 3. Any other value hides all three
        // panels.
        IsStep1Visible = CurrentStep == 1;
        IsStep2Visible = CurrentStep == 2;
        IsStep3Visible = CurrentStep == 3;
    }

    public virtual OpenIssueOption? SelectedOpenIssue { get; set; }

    /// <summary>
    /// IsUpdateMode and HasExistingIssueSelected are computed properties, so they must be raised
    /// here by hand for bindings to refresh.
    /// </summary>
    protected void OnSelectedOpenIssueChanged()
    {
        RaisePropertyChanged(nameof(HasExistingIssueSelected));
        RaisePropertyChanged(nameof(IsUpdateMode));

        if (SelectedOpenIssue is null)
        {
            return;
        }

        // IssueId 0 is the "This is a new issue" placeholder added first in InitializeAsync.
        if (SelectedOpenIssue.IssueId == 0)
        {
            // Reset "submit as linked" and title for a fresh new issue
            SubmitAsLinkedNewIssue = false;
            // The title is reset to the pre-fill, or to empty so that GenerateDefaultTitle can
            // build one. A non-empty pre-fill is kept as it is.
            Title = PreFillTitle ?? string.Empty;
            Description = PreFillDescription ?? string.Empty;
            GenerateDefaultTitle();
        }
        else
        {
            Title = SelectedOpenIssue.Title;
            // Clear description so the user enters an update comment
            Description = string.Empty;

            // Optionally pre-select matching type/priority
            SelectedIssueType = IssueTypes.FirstOrDefault(t => t.Name == SelectedOpenIssue.IssueType)
                                ?? SelectedIssueType;
            // If the issue's type or priority name isn't in the current lists, the previous
            // selection is kept rather than cleared.
            SelectedPriority = Priorities.FirstOrDefault(p => p.Name == SelectedOpenIssue.Priority)
                               ?? SelectedPriority;
        }
    }

    public virtual IssueContactOption? SelectedContact { get; set; }

    public virtual bool IsContactReadOnly { get; set; }

    public virtual bool IsSavingContact { get; set; }

    /// <summary>Toggles showing soft-deleted contacts in the list.</summary>
    public virtual bool ShowDeletedContacts { get; set; }

    /// <summary>
    /// Fire-and-forget. Exceptions from the reload are not observed here.
    /// </summary>
    protected void OnShowDeletedContactsChanged() => _ = ReloadContactsAsync();

    public bool HasNoContactSelected => SelectedContact is null;

    public bool ShowContactForm => SelectedContact is not null;

    public bool ShowContactPlaceholder => SelectedContact is null;

    /// <summary>
    /// When the user selects a different contact from the list, populate the editable fields.
    /// Store contacts are editable; support employees are read-only.
    /// Also marks the newly selected contact as primary and clears primary from others.
    /// </summary>
    protected void OnSelectedContactChanged()
    {
        RaisePropertyChanged(nameof(HasNoContactSelected));
        RaisePropertyChanged(nameof(ShowContactForm));
        RaisePropertyChanged(nameof(ShowContactPlaceholder));

        // Clear IsPrimary on all, then set on the newly selected one
        foreach (var c in StoreContacts.Concat(SupportContacts))
        {
            c.IsSelectedAsPrimary = false;
        }

        if (SelectedContact is not null)
        {
            SelectedContact.IsSelectedAsPrimary = true;
        }

        if (SelectedContact is null)
        {
            return;
        }

        // New contact placeholder — clear fields for entry, make editable
        if (!SelectedContact.ContactId.HasValue && !SelectedContact.IsSupportEmployee)
        {
            ContactFirstName = string.Empty;
            ContactLastName = string.Empty;
            ContactEmail = string.Empty;
            ContactPhone = string.Empty;
            IsContactReadOnly = false;
            return;
        }

        ContactFirstName = SelectedContact.FirstName ?? string.Empty;
        ContactLastName = SelectedContact.LastName ?? string.Empty;
        ContactEmail = SelectedContact.Email ?? string.Empty;
        ContactPhone = SelectedContact.Phone ?? string.Empty;
        IsContactReadOnly = SelectedContact.IsSupportEmployee;

        // Remove from CC if the user switches to a contact they previously CC'd
        if (SelectedContact.ContactId.HasValue)
        {
            // The primary contact can't also be a CC recipient. Matching by ID means unsaved
            // contacts are never pruned here.
            var cc = CcContacts.FirstOrDefault(c => c.ContactId == SelectedContact.ContactId);
            if (cc is not null)
            {
                CcContacts.Remove(cc);
            }
        }
    }

    /// <summary>
    /// Called when the user clicks Edit on a contact row. Shows the edit form for that contact.
    /// </summary>
    [Command]
    public void EditContact(IssueContactOption contact)
    {
        if (contact is null)
        {
            return;
        }

        SelectedContact = contact;
    }

    /// <summary>
    /// Deletes the contact from the store's contact list.
    /// Only available for store contacts (not support employees).
    /// </summary>
    [Command]
    public async Task DeleteContactAsync(IssueContactOption contact)
    {
        // Unsaved rows and support employees can't be deleted through the API, so they return with
        // no prompt.
        if (contact is null || !contact.ContactId.HasValue || contact.IsSupportEmployee)
        {
            return;
        }

        var confirm = MessageBoxService.ShowMessage(
            $"Delete contact {contact.DisplayName}?\n\nThis will remove them from your store's contact list.",
            "Confirm Delete",
            MessageButton.YesNo,
            MessageIcon.Warning);

        if (confirm != MessageResult.Yes)
        {
            return;
        }

        var storeNumber = applicationSettingsService.StoreNumber ?? string.Empty;
        var vendorId = applicationSettingsService.PrimaryVendorId;
        var response = await apiClientService.DeleteContactAsync(contact.ContactId.Value, storeNumber, vendorId);

        if (response.IsSuccess)
        {
            StoreContacts.Remove(contact);
            CcContacts.Remove(contact);
            if (SelectedContact == contact)
            {
                // Falls back to the first saved store contact. SelectedContact becomes null when
                // none remain.
                SelectedContact = StoreContacts.FirstOrDefault(c => c.ContactId.HasValue);
            }

            logger.LogInformation(
                "Deleted contact {ContactId} ({Name})",
                contact.ContactId,
                contact.DisplayName);
        }
        else
        {
            MessageBoxService.ShowMessage(
                $"Failed to delete contact: {response.ErrorMessage}",
                "Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    /// <summary>
    /// Adds a blank contact to the list for the user to fill in, then selects it.
    /// </summary>
    [Command]
    public void AddNewContact()
    {
        var newContact = new IssueContactOption
        {
            ContactId = null,
            FirstName = "",
            LastName = "",
            Email = "",
            Phone = "",
            IsSelected = true,
        };

        // The blank row stays in StoreContacts until it is saved or the list is reloaded.
        StoreContacts.Add(newContact);
        SelectedContact = newContact;
    }

    /// <summary>
    /// Saves the currently selected contact to the cloud API.
    /// Called when the user clicks Save (new contacts) or Update (existing contacts) in the contact form.
    /// </summary>
    [Command]
    public async Task SaveContactAsync()
    {
        if (SelectedContact is null || IsContactReadOnly)
        {
            return;
        }

        IsSavingContact = true;
        ErrorMessage = null;

        try
        {
            var storeNumber = applicationSettingsService.StoreNumber ?? string.Empty;
            var vendorId = applicationSettingsService.PrimaryVendorId;

            var contactDto = new ContactDTO
            {
                ContactId = SelectedContact.ContactId ?? 0,
                FirstName = ContactFirstName.Trim(),
                LastName = ContactLastName.Trim(),
                EmailAddress = ContactEmail.Trim(),
                PhoneNumber = ContactPhone.Trim(),
                StoreId = 0,
            };

            var saved = await apiClientService.UpdateContactToCloudAsync(contactDto);
            if (saved is not null)
            {
                // Copies the saved values back onto the selected option so the list shows
                // server-normalized data.
                SelectedContact.ContactId = saved.ContactId;
                SelectedContact.FirstName = saved.FirstName;
                SelectedContact.LastName = saved.LastName;
                SelectedContact.Email = saved.Email;
                SelectedContact.Phone = saved.Phone;

                // Clears the cached contact list so a later fetch shows the change.
                apiClientService.InvalidateStoreContactsCache(storeNumber, vendorId);

                logger.LogInformation("Saved contact {ContactId} ({Name})", saved.ContactId, saved.FullName);
            }
            else
            {
                ErrorMessage = "Failed to save contact. Please check your connection and try again.";
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to save contact");
            ErrorMessage = $"Error saving contact: {ex.Message}";
        }
        finally
        {
            IsSavingContact = false;
        }
    }

    public virtual IssueTypeOption? SelectedIssueType { get; set; }

    public virtual IssuePriorityOption? SelectedPriority { get; set; }

    /// <summary>Default support rep email address. Pre-selected on contact load.</summary>
    private const string DefaultSupportRepEmail = "support.rep@vendor.example";

    /// <summary>True when there is an active database connection to back up.</summary>
    public bool CanIncludeDatabaseBackup => !string.IsNullOrEmpty(this.databaseService.ActiveConnectionString);

    public virtual bool IsLoading { get; set; }

    public virtual bool IsSubmitting { get; set; }

    public virtual double Progress { get; set; }

    public virtual bool ShowProgress { get; set; }

    public virtual bool IsSubmitted { get; set; }

    public virtual string? ResultPublicId { get; set; }

    /// <summary>Public ID of the linked "from" issue, populated before submission so the success screen can show it.</summary>
    public virtual string? ResultRelatedPublicId { get; set; }

    /// <summary>Browser URL for the successfully submitted issue.</summary>
    public virtual string? ResultIssueUrl { get; set; }

    public virtual string? ErrorMessage { get; set; }


    /// <summary>
    /// Tracks non-critical attachment upload failures (e.g., log files, backups) that did not
    /// prevent the issue itself from being submitted. Concatenated and shown on the success screen.
    /// </summary>
    private readonly List<string> _attachmentErrors = new();
    public virtual string? AttachmentWarnings { get; set; }

    /// <summary>
    /// Initializes the issue form by loading dropdown data, contacts, and open issues.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = "Loading...";

        try
        {
            // Skip DB backup entirely when opened from startup dialog
            if (IsStartupMode || !CanIncludeDatabaseBackup)
            {
                IncludeDatabaseBackup = false;
            }

            try
            {
                var storeNumber = IsStartupMode && !string.IsNullOrEmpty(StartupContext?.StoreNumber)
                    ? StartupContext.StoreNumber
                    : applicationSettingsService.StoreNumber;
                var vendorId = IsStartupMode && StartupContext?.VendorId > 0
                    ? StartupContext.VendorId
                    : applicationSettingsService.PrimaryVendorId;

                // Kick off issue types and conditionally prefetch store contacts + open issues
                var issueTypesTask = apiClientService.GetIssueTypesAsync();
                var preselectContactId = PreSelectContactId;
                Task<StoreContactsResponse?>? contactsTask = null;
                Task<OpenIssuesResponse?>? openIssuesTask = null;

                // Without a store number and a positive vendor ID, contacts and open issues are
                // never fetched, and the lists stay empty apart from the placeholder.
                if (!string.IsNullOrEmpty(storeNumber) && vendorId > 0)
                {
                    contactsTask = apiClientService.GetStoreContactsAsync(storeNumber, vendorId, fetchAll: true, showDeleted: ShowDeletedContacts);
                    openIssuesTask = apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorId);
                }

                // Issue types — store first so they appear before contacts in the UI
                var issueTypesResponse = await issueTypesTask;
                if (issueTypesResponse is not null && issueTypesResponse.IssueTypes?.Count > 0)
                {
                    IssueTypes.Clear();
                    foreach (var type in issueTypesResponse.IssueTypes)
                        IssueTypes.Add(type);
                    Priorities.Clear();
                    foreach (var priority in issueTypesResponse.Priorities)
                        Priorities.Add(priority);
                }
                else
                {
                    logger.LogWarning("Could not load issue types from API, using local defaults");
                    LoadLocalDefaults();
                }

                // Both defaults are matched by display name, so renamed types on the server fall
                // back to the first entry.
                SelectedIssueType = IssueTypes.FirstOrDefault(t => t.Name == "Support Request")
                                    ?? IssueTypes.FirstOrDefault();
                SelectedPriority = Priorities.FirstOrDefault(p => p.Name == "Medium")
                                   ?? Priorities.FirstOrDefault();

                // ── Step 2 contacts (preload immediately) ──
                StoreContacts.Clear();
                SupportContacts.Clear();
                if (contactsTask is not null)
                {
                    var contactsResponse = await contactsTask;
                    if (contactsResponse?.Contacts is not null)
                    {
                        var seenStoreEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var seenSupportEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var c in contactsResponse.Contacts)
                        {
                            // Rows with no name at all are dropped. Duplicates are collapsed by
                            // email, or by full name when the email is missing, without regard to
                            // case.
                            if (string.IsNullOrWhiteSpace(c.FirstName) && string.IsNullOrWhiteSpace(c.LastName))
                                continue;
                            var key = !string.IsNullOrWhiteSpace(c.Email)
                                ? c.Email.Trim()
                                : $"{c.FirstName?.Trim()} {c.LastName?.Trim()}".Trim();
                            if (c.IsSupportEmployee)
                            {
                                if (seenSupportEmails.Add(key))
                                    SupportContacts.Add(c);
                            }
                            else if (c.ContactId.HasValue && seenStoreEmails.Add(key))
                            {
                                StoreContacts.Add(c);
                            }
                        }
                    }
                }

                // Default contact order: store primary, then the default support rep's email, then
                // the first saved store contact, then any support contact.
                var defaultContact = StoreContacts.FirstOrDefault(c => c.IsPrimaryContact && c.ContactId.HasValue)
                                     ?? SupportContacts.FirstOrDefault(c =>
                                         string.Equals(c.Email, DefaultSupportRepEmail, StringComparison.OrdinalIgnoreCase))
                                     ?? StoreContacts.FirstOrDefault(c => c.ContactId.HasValue)
                                     ?? SupportContacts.FirstOrDefault();
                if (defaultContact is not null)
                {
                    defaultContact.IsSelected = true;
                    SelectedContact = defaultContact;
                }

                // If a PreSelectContactId was provided (e.g., store's primary contact), select it
                if (preselectContactId.HasValue)
                {
                    var match = StoreContacts.FirstOrDefault(c => c.ContactId == preselectContactId.Value)
                                ?? SupportContacts.FirstOrDefault(c => c.ContactId == preselectContactId.Value);
                    if (match is not null)
                    {
                        // A pre-selected contact ID overrides the default and clears the default's
                        // IsSelected flag so only the match stays ticked.
                        if (SelectedContact is not null && SelectedContact != match)
                        {
                            SelectedContact.IsSelected = false;
                        }
                        match.IsSelected = true;
                        SelectedContact = match;
                    }
                }

                // Open issues — placeholder first, then any actual open issues
                OpenIssues.Clear();
                // The placeholder is always at index 0, which is why HasOpenIssues needs a count
                // above 1.
                OpenIssues.Add(new OpenIssueOption
                {
                    IssueId = 0,
                    Title = "This is a new issue",
                    PublicId = string.Empty,
                });
                if (openIssuesTask is not null)
                {
                    var openIssuesResponse = await openIssuesTask;
                    if (openIssuesResponse?.Issues is not null)
                    {
                        // Closed and resolved issues are filtered out on the client, in case the
                        // server returns them.
                        foreach (var issue in openIssuesResponse.Issues.Where(i =>
                            i.Status is not ("Closed" or "Resolved" or "ClosedResolved")))
                        {
                            OpenIssues.Add(issue);
                        }
                    }
                }
                RaisePropertyChanged(nameof(HasOpenIssues));

                if (!string.IsNullOrEmpty(PreSelectPublicId))
                {
                    var match = OpenIssues.FirstOrDefault(i => i.PublicId == PreSelectPublicId);
                    // An unknown pre-select ID falls back to the new-issue placeholder.
                    SelectedOpenIssue = match ?? OpenIssues.First();
                }
                else
                {
                    SelectedOpenIssue = OpenIssues.First();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize issue submission form");

                // Partial failures keep any types that already loaded. Local defaults are used
                // only when none arrived.
                if (IssueTypes.Count == 0)
                {
                    LoadLocalDefaults();
                    SelectedIssueType = IssueTypes.FirstOrDefault(t => t.Name == "Support Request")
                                        ?? IssueTypes.FirstOrDefault();
                    SelectedPriority = Priorities.FirstOrDefault(p => p.Name == "Medium")
                                       ?? Priorities.FirstOrDefault();
                }
            }
        }
        finally
        {
            IsLoading = false;
            StatusMessage = string.Empty;
        }

        // Set the starting step — contacts and issues are already preloaded
        if (!string.IsNullOrEmpty(PreSelectPublicId) && IsUpdateMode)
        {
            // Launched with a pre-selected issue → jump straight to Contact Details
            AutoFillContactFromPrimary();
            CurrentStep = 2;
        }
        else if (!IsStartupMode && !StartOnSubmitStep && HasOpenIssues)
        {
            CurrentStep = 1;
        }
        else
        {
            CurrentStep = 2;
        }

        // Apply pre-fills from startup dialog — set before generating default
        if (!string.IsNullOrWhiteSpace(PreFillTitle))
        {
            Title = PreFillTitle;
        }

        // Runs after the step is set and the pre-fill is applied, so an explicit title is never
        // overwritten.
        GenerateDefaultTitle();

        if (!string.IsNullOrWhiteSpace(PreFillDescription))
        {
            Description = PreFillDescription;
        }
        else if (IsStartupMode)
        {
            if (!string.IsNullOrEmpty(StartupContext?.ErrorMessage))
            {
                // Used only when no pre-filled description was given.
                Description = $"Error during database setup:\n{StartupContext.ErrorMessage}\n\n";
            }
        }

        // Step 3 needs a selected contact. Otherwise the wizard stays on the step chosen above.
        if (StartOnSubmitStep && SelectedContact is not null)
        {
            CurrentStep = 3;
        }
    }

    /// <summary>
    /// Advances from Step 1 (issue selection) to Step 2 (contact details).
    /// Both the create and update paths use Step 2 — the only difference is the button
    /// at the bottom of Step 2 (Create Issue vs Update Issue). For the create path, Step 3
    /// (Additional Files + final submit) comes after Step 2.
    /// </summary>
    [Command]
    public void GoToStep2()
    {
        if (IsUpdateMode)
        {
            AutoFillContactFromPrimary();
        }

        CurrentStep = 2;
    }

    public bool CanGoToStep3()
    {
        return !IsLoading;
    }

    /// <summary>
    /// Advances from Step 2 (contact details) to Step 3 (additional files &amp; submit).
    /// For the update path, Step 3 is skipped — the button at the bottom of Step 2 calls
    /// <see cref="SubmitIssue"/> directly.
    /// </summary>
    [Command]
    public async Task GoToStep3()
    {
        if (!CanGoToStep3())
        {
            return;
        }

        // A contact is required before moving on
        if (SelectedContact is null)
        {
            MessageBoxService.ShowMessage(
                "A contact is required before submitting an issue.\n\nPlease select a contact from the Store Contacts tab, or choose a Support Rep.",
                "Contact Required",
                MessageButton.OK,
                MessageIcon.Warning);
            return;
        }

        // New contact with unsaved details — save first
        await SaveNewContactIfNeededAsync();

        CurrentStep = 3;
    }

    /// <summary>
    /// Goes back from Step 2 to Step 1 (issue selection). Only visible/available when
    /// the open issues list has actual items.
    /// </summary>
    [Command]
    public void GoBackToStep1()
    {
        if (HasOpenIssues)
            CurrentStep = 1;
    }

    [Command]
    public void GoBackToStep2()
    {
        CurrentStep = 2;
    }

    /// <summary>
    /// Reloads the store contacts list with the current ShowDeletedContacts filter.
    /// Called when the user toggles the setting in the UI.
    /// </summary>
    private async Task ReloadContactsAsync()
    {
        var storeNumber = applicationSettingsService.StoreNumber;
        var vendorId = applicationSettingsService.PrimaryVendorId;

        if (string.IsNullOrEmpty(storeNumber) || vendorId <= 0)
        {
            return;
        }

        var response = await apiClientService.GetStoreContactsAsync(
            storeNumber, vendorId, fetchAll: true, showDeleted: ShowDeletedContacts);

        // Both lists are rebuilt with the same filtering as InitializeAsync. PreSelectContactId is
        // not applied again here.
        StoreContacts.Clear();
        SupportContacts.Clear();
        if (response?.Contacts is not null)
        {
            var seenStoreEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenSupportEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in response.Contacts)
            {
                if (string.IsNullOrWhiteSpace(c.FirstName) && string.IsNullOrWhiteSpace(c.LastName))
                    continue;
                var key = !string.IsNullOrWhiteSpace(c.Email)
                    ? c.Email.Trim()
                    : $"{c.FirstName?.Trim()} {c.LastName?.Trim()}".Trim();
                if (c.IsSupportEmployee)
                {
                    if (seenSupportEmails.Add(key))
                        SupportContacts.Add(c);
                }
                else if (c.ContactId.HasValue && seenStoreEmails.Add(key))
                {
                    StoreContacts.Add(c);
                }
            }
        }

        var defaultContact = StoreContacts.FirstOrDefault(c => c.IsPrimaryContact && c.ContactId.HasValue)
                             ?? SupportContacts.FirstOrDefault(c =>
                                 string.Equals(c.Email, DefaultSupportRepEmail, StringComparison.OrdinalIgnoreCase))
                             ?? StoreContacts.FirstOrDefault(c => c.ContactId.HasValue)
                             ?? SupportContacts.FirstOrDefault();
        // IsSelected is not set on the default here, unlike in InitializeAsync.
        SelectedContact = defaultContact;
    }

    /// <summary>
    /// Pre-fills the contact fields in Step 2 from the selected open issue's existing contact.
    /// Falls back to the store's primary contact, or the first available contact.
    /// </summary>
    private void AutoFillContactFromPrimary()
    {
        IssueContactOption? targetContact = null;

        // 1) Try to match the issue's own ContactId
        if (SelectedOpenIssue?.ContactId is { } issueContactId)
        {
            // Only store contacts are searched, so an issue whose contact is a support employee
            // falls through to the primary contact.
            targetContact = StoreContacts.FirstOrDefault(c => c.ContactId == SelectedOpenIssue.ContactId);
        }

        // 2) Fall back to primary contact
        targetContact ??= StoreContacts.FirstOrDefault(c => c.IsPrimaryContact && c.ContactId.HasValue);

        // 3) Fall back to first contact
        targetContact ??= StoreContacts.FirstOrDefault(c => c.ContactId.HasValue);

        if (targetContact is not null)
        {
            SelectedContact = targetContact;
            ContactFirstName = targetContact.FirstName ?? string.Empty;
            ContactLastName = targetContact.LastName ?? string.Empty;
            ContactEmail = targetContact.Email ?? string.Empty;
            ContactPhone = targetContact.Phone ?? string.Empty;
        }
    }

    /// <summary>
    /// Opens a contact picker dialog to add multiple CC contacts.
    /// The dialog shows all available contacts with checkboxes; selections are added to CcContacts.
    /// </summary>
    [Command]
    public void AddCcContacts()
    {
        if (ContactPickerDialogService is null)
        {
            return;
        }

        var contactPickerViewModel = DI.Get<ContactPickerViewModel>();
        contactPickerViewModel.Initialize(StoreContacts, CcContacts, SelectedContact);
        contactPickerViewModel.OnDeleteContactAsync = HandleDeleteContactAsync;

        var okCommand = new UICommand { Id = System.Windows.MessageBoxResult.OK, Caption = "OK", IsDefault = true };
        var cancelCommand = new UICommand { Id = System.Windows.MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true };
        var result = ContactPickerDialogService.ShowDialog(
            [okCommand, cancelCommand],
            "Add CC Contacts",
            contactPickerViewModel);

        // If the user deleted contacts, sync the local lists with the filtered available list
        if (contactPickerViewModel.ContactWasDeleted)
        {
            // Rebuilt from the picker's remaining rows. The selected contact is added back so
            // deletes in the picker never drop the primary.
            var remainingIds = new HashSet<int>(
                contactPickerViewModel.AvailableContacts
                    .Where(sc => sc.Contact.ContactId.HasValue)
                    .Select(sc => sc.Contact.ContactId!.Value));

            // Always preserve the selected contact
            if (SelectedContact?.ContactId is { } priorContactId)
            {
                remainingIds.Add(priorContactId);
            }

            foreach (var c in StoreContacts.Where(c => c.ContactId.HasValue && !remainingIds.Contains(c.ContactId!.Value)).ToList())
            {
                StoreContacts.Remove(c);
            }

            foreach (var c in CcContacts.Where(c => c.ContactId.HasValue && !remainingIds.Contains(c.ContactId!.Value)).ToList())
            {
                CcContacts.Remove(c);
            }
        }

        // If OK was pressed, replace the CC list with the selected contacts
        if (result == okCommand)
        {
            CcContacts.Clear();
            foreach (var contact in contactPickerViewModel.GetSelectedContacts())
            {
                CcContacts.Add(contact);
            }
        }
    }

    /// <summary>
    /// Removes a single CC contact from the list.
    /// </summary>
    [Command]
    public void RemoveCcContact(IssueContactOption? contact)
    {
        if (contact is not null)
        {
            CcContacts.Remove(contact);
        }
    }

    /// <summary>
    /// Prompts the user and deletes the selected contact via API.
    /// Called from the ContactPickerDialog when the user clicks Delete on a row.
    /// </summary>
    private async Task<bool> HandleDeleteContactAsync(SelectableContact selectableContact)
    {
        var contact = selectableContact.Contact;
        if (!contact.ContactId.HasValue || contact.IsSupportEmployee)
        {
            return false;
        }

        var confirm = MessageBoxService.ShowMessage(
            $"Are you sure you want to delete '{contact.DisplayName}' from the store's contact list?\n\nThis cannot be undone.",
            "Delete Contact",
            MessageButton.YesNo,
            MessageIcon.Warning);
        if (confirm != MessageResult.Yes)
        {
            return false;
        }

        var storeNumber = applicationSettingsService.StoreNumber ?? string.Empty;
        var vendorId = applicationSettingsService.PrimaryVendorId;
        var response = await apiClientService.DeleteContactAsync(contact.ContactId.Value, storeNumber, vendorId);
        if (response.IsSuccess)
        {
            logger.LogInformation(
                "Deleted contact {ContactId} ({Name}) from store contacts",
                contact.ContactId,
                contact.DisplayName);
            return true;
        }

        logger.LogWarning(
            "Failed to delete contact {ContactId}: [{ErrorCode}] {Error}",
            contact.ContactId, response.ErrorCode, response.ErrorMessage);
        MessageBoxService.ShowMessage(
            $"Could not delete the contact: {response.ErrorMessage ?? "Unknown error"}",
            "Delete Failed",
            MessageButton.OK,
            MessageIcon.Error);
        return false;
    }

    /// <summary>
    /// If the selected contact is new and has unsaved name/email, attempt to save it to the cloud API.
    /// If the save fails (e.g., API unreachable), proceeds with submission.
    /// </summary>
    private async Task SaveNewContactIfNeededAsync()
    {
        // Only save new contacts that the user has actually filled in
        if (SelectedContact?.ContactId.HasValue == true || SelectedContact?.IsSupportEmployee == true)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ContactFirstName))
        {
            return;
        }

        try
        {
            var contactDto = new ContactDTO
            {
                FirstName = ContactFirstName.Trim(),
                LastName = ContactLastName.Trim(),
                EmailAddress = ContactEmail.Trim(),
                PhoneNumber = ContactPhone.Trim(),
                StoreId = 0,
            };

            var saved = await apiClientService.UpdateContactToCloudAsync(contactDto);
            if (saved is not null)
            {
                var newOption = new IssueContactOption
                {
                    ContactId = saved.ContactId,
                    FirstName = saved.FirstName,
                    LastName = saved.LastName,
                    Email = saved.Email,
                    Phone = saved.Phone,
                    IsPrimaryContact = false,
                };

                // Replace the placeholder in the store contacts list
                if (SelectedContact is not null)
                {
                    // The blank placeholder is swapped for a fresh option carrying the server ID,
                    // and this reassignment triggers OnSelectedContactChanged.
                    StoreContacts.Remove(SelectedContact);
                }

                StoreContacts.Add(newOption);
                SelectedContact = newOption;

                // Invalidate contacts cache so the new contact appears next time
                var storeNumber = applicationSettingsService.StoreNumber ?? string.Empty;
                var vendorId = applicationSettingsService.PrimaryVendorId;
                apiClientService.InvalidateStoreContactsCache(storeNumber, vendorId);

                logger.LogInformation(
                    "Saved new contact {ContactId} ({Name}) to store contacts",
                    saved.ContactId, saved.FullName);
            }
        }
        catch (Exception ex)
        {
            // Save failure is non-fatal — proceed with submit
            logger.LogWarning(ex, "Failed to save new contact to cloud — proceeding with submission");
        }
    }

    /// <summary>
    /// Opens the file picker and buffers the selected files into the AdditionalFiles
    /// collection. Files are not uploaded here — they are sent in one batch when the
    /// issue is ultimately submitted, so a user can add/remove files freely before then.
    /// </summary>
    [Command]
    public void AddFiles()
    {
        if (OpenFileDialogService is null)
        {
            return;
        }

        OpenFileDialogService.Multiselect = true;
        OpenFileDialogService.Title = "Select files to attach";
        OpenFileDialogService.Filter = "All Files (*.*)|*.*";

        if (OpenFileDialogService.ShowDialog())
        {
            foreach (var file in OpenFileDialogService.Files)
            {
                var fullPath = file.GetFullName();
                // Duplicates are detected by full path, so choosing the same file twice adds it
                // once.
                if (!AdditionalFiles.Any(f => f.FilePath == fullPath))
                {
                    var fileInfo = new FileInfo(fullPath);
                    AdditionalFiles.Add(new AttachedFileInfo
                    {
                        FilePath = fullPath,
                        FileName = fileInfo.Name,
                        FileSizeBytes = fileInfo.Length,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Removes a buffered file from the attachment list (before submission only).
    /// </summary>
    [Command]
    public void RemoveFile(AttachedFileInfo? file)
    {
        if (file is not null)
        {
            AdditionalFiles.Remove(file);
        }
    }

    /// <summary>
    /// Generates a default issue title from the issue type, vendor, and store number.
    /// </summary>
    private void GenerateDefaultTitle()
    {
        // Any non-blank title is kept, whether pre-filled, from an existing issue, or typed by the
        // user.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            // Preserve anything already set (e.g., from PreFillTitle)
            return;
        }

        var type = SelectedIssueType?.Name ?? "Support Request";

        // Resolve vendor / store from startup context if available, otherwise fall back to app settings.
        var vendorName = IsStartupMode && StartupContext != null
            ? StartupContext.VendorName
            : applicationSettingsService.PrimaryVendorName;
        var storeNumber = IsStartupMode && StartupContext != null
            ? StartupContext.StoreNumber
            : applicationSettingsService.StoreNumber;

        if (!string.IsNullOrEmpty(vendorName) && !string.IsNullOrEmpty(storeNumber))
        {
            // Example: "Support Request - Acme #0123". The store number is dropped when empty, and
            // the vendor too when that is empty.
            Title = $"{type} - {vendorName} #{storeNumber}";
        }
        else if (!string.IsNullOrEmpty(vendorName))
        {
            Title = $"{type} - {vendorName}";
        }
        else
        {
            Title = type;
        }
    }

    /// <summary>
    /// Determines whether the issue can be submitted.
    /// </summary>
    public bool CanSubmitIssue() =>
        !IsSubmitting && !IsLoading &&
        !string.IsNullOrWhiteSpace(Title) &&
        SelectedIssueType is not null &&
        (IsUpdateMode || SelectedContact is not null); // Contact optional for updates

    /// <summary>
    /// Deletes the currently selected issue after user confirmation.
    /// Only available when an existing issue is selected (not a new issue).
    /// </summary>
    [Command]
    public async Task DeleteCurrentIssueAsync()
    {
        // The placeholder (IssueId 0) can't be deleted.
        if (SelectedOpenIssue is null || SelectedOpenIssue.IssueId == 0)
        {
            return;
        }

        var confirm = MessageBoxService.ShowMessage(
            $"Are you sure you want to delete issue {SelectedOpenIssue.PublicId}?\n\n" +
            $"\"{SelectedOpenIssue.Title}\"\n\n" +
            $"This cannot be undone.",
            "Delete Issue",
            MessageButton.YesNo,
            MessageIcon.Warning);

        if (confirm != MessageResult.Yes)
        {
            return;
        }

        IsSubmitting = true;
        ErrorMessage = null;

        try
        {
            var storeNumber = applicationSettingsService.StoreNumber ?? string.Empty;
            var vendorId = applicationSettingsService.PrimaryVendorId;

            var deleted = await apiClientService.DeleteIssueFromAppAsync(SelectedOpenIssue.IssueId, storeNumber, vendorId);

            if (deleted)
            {
                ResultPublicId = SelectedOpenIssue.PublicId;
                ResultIssueUrl = null;
                StatusMessage = $"Issue {SelectedOpenIssue.PublicId} has been deleted.";
                // Reuses the submitted state to show the deletion result. The issue URL is cleared
                // so it can't be opened.
                IsSubmitted = true;
            }
            else
            {
                ErrorMessage = "Failed to delete the issue. Please check your connection and try again.";
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete issue {IssueId}", SelectedOpenIssue?.IssueId);
            ErrorMessage = $"Error deleting issue: {ex.Message}";
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Submits the issue to LorraBex.
    /// </summary>
    [Command]
    public async Task SubmitIssue()
    {
        if (!CanSubmitIssue())
        {
            return;
        }

        IsSubmitting = true;
        ShowProgress = true;
        Progress = 0;
        ErrorMessage = null;
        AttachmentWarnings = null;
        _attachmentErrors.Clear();

        try
        {
            int issueId;

            if (IsUpdateMode)
            {
                issueId = await UpdateExistingIssueAsync();
            }
            else
            {
                issueId = await CreateNewIssueAsync();
            }

            // The create and update helpers return -1 after setting ErrorMessage. Returning here
            // skips all uploads and leaves IsSubmitted false, and the finally block still resets
            // the busy flags.
            if (issueId <= 0)
            {
                return;
            }

            Progress = 20;

            // Upload log files if enabled
            if (IncludeLogFiles)
            {
                var logError = await UploadLogFilesAsync(issueId);
                if (logError is not null)
                {
                    _attachmentErrors.Add($"Log files: {logError}");
                }

                await TryUploadScriptLogsAsync(issueId, EffectiveStoreNumber);
                // Progress moves straight to 90 when no backup or extra files follow, so the bar
                // doesn't stall at 40 before the notification step.
                Progress = (IncludeDatabaseBackup || AdditionalFiles.Count > 0) ? 40 : 90;
            }

            // Create and upload database backup if enabled
            if (IncludeDatabaseBackup)
            {
                var backupError = await CreateAndUploadDatabaseBackupAsync(issueId);
                if (backupError is not null)
                {
                    _attachmentErrors.Add($"Database backup: {backupError}");
                }

                // Same rule as above: 70 only when additional files are still to upload, otherwise
                // 90.
                Progress = AdditionalFiles.Count > 0 ? 70 : 90;
            }

            // Upload any buffered additional files
            if (AdditionalFiles.Count > 0)
            {
                await UploadAdditionalFilesAsync(issueId);
                Progress = 90;
            }

            // Trigger creation notification only for new issues
            if (!IsUpdateMode)
            {
                StatusMessage = "Sending notification...";
                var notified = await apiClientService.CompleteIssueSubmissionAsync(issueId);
                if (!notified)
                {
                    // One retry after a fixed 4-second pause. If it still fails, the issue stays
                    // created and the failure is added to the attachment warnings instead of
                    // failing the submission.
                    await Task.Delay(TimeSpan.FromSeconds(4));
                    notified = await apiClientService.CompleteIssueSubmissionAsync(issueId);
                }

                if (!notified)
                {
                    logger.LogWarning(
                        "Issue {PublicId}: Failed to trigger creation notification after retry",
                        ResultPublicId);
                    _attachmentErrors.Add("Submission notification could not be sent. Please contact LorraBex support directly.");
                }
            }

            Progress = 100;
            IsSubmitted = true;

            // Surface partial failures to the user instead of pretending everything succeeded
            if (_attachmentErrors.Count > 0)
            {
                // Partial failures still count as a submission: IsSubmitted stays true and the
                // joined messages are shown beside the success screen.
                AttachmentWarnings = string.Join("\n", _attachmentErrors);
                StatusMessage = "Issue submitted, but some attachments failed to upload.";
                logger.LogWarning(
                    "Issue {PublicId} submitted with attachment failures: {Errors}",
                    ResultPublicId, AttachmentWarnings);
            }
            else
            {
                var verb = IsUpdateMode ? "updated" : "submitted";
                StatusMessage = $"Issue {verb} successfully!";
                logger.LogInformation("Issue {PublicId} {Action} from WPF", ResultPublicId, verb);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to submit issue");
            ErrorMessage = $"An error occurred: {ex.Message}";
        }
        finally
        {
            IsSubmitting = false;
            ShowProgress = false;
            // Runs on success, failure and early return alike, so ZIP copies, backups and log
            // copies never outlive a submission attempt.
            CleanupTempFiles();
        }
    }

    private async Task<int> CreateNewIssueAsync()
    {
        StatusMessage = "Submitting issue...";
        Progress = 10;

        // DeferNotification holds back the server-side notification until
        // CompleteIssueSubmissionAsync is called, after the attachments are uploaded, so the
        // notification goes out with everything attached.
        var request = new IssueSubmitRequest
        {
            Title = Title,
            Description = Description,
            IssueType = SelectedIssueType!.Value,
            Priority = SelectedPriority?.Value ?? 2,
            SystemInfo = BuildSystemInfo(),
            ContactFirstName = ContactFirstName,
            ContactLastName = ContactLastName,
            ContactEmail = ContactEmail,
            ContactPhone = ContactPhone,
            ContactId = SelectedContact?.ContactId,
            AdditionalContacts = BuildAdditionalContactsList(),

            RelatedIssuePublicId = SubmitAsLinkedNewIssue && !string.IsNullOrEmpty(SelectedOpenIssue?.PublicId)
                ? SelectedOpenIssue.PublicId
                : null,

            // Defer lifecycle notification until the attachment uploads have completed.
            DeferNotification = true,
        };

        if (SelectedContact?.IsSupportEmployee == true)
        {
            request.ContactIsSupportEmployee = true;
        }

        var submitResponse = await apiClientService.SubmitIssueAsync(request);

        if (!submitResponse.IsSuccess)
        {
            if (submitResponse.ErrorCode == "CONTACT_REQUIRED")
            {
                ErrorMessage = "A contact is required. Please go back and select a contact.";
                // Sending the user back to Step 2 lets them pick a contact and resubmit without
                // losing the other fields.
                CurrentStep = 2;
            }
            else
            {
                ErrorMessage = submitResponse.ErrorMessage ?? "Failed to submit issue.";
            }

            return -1;
        }

        ResultPublicId = submitResponse.PublicId;
        ResultRelatedPublicId = request.RelatedIssuePublicId;
        await SetResultIssueUrl(submitResponse.PublicId);

        // Assumes a successful response always carries an IssueId. The null-forgiving Value throws
        // otherwise, and SubmitIssue's catch reports that as a general error.
        return submitResponse.IssueId!.Value;
    }

    private async Task<int> UpdateExistingIssueAsync()
    {
        StatusMessage = "Updating issue...";
        Progress = 10;

        var request = new IssueUpdateFromAppRequest
        {
            Description = Description,
            SystemInfo = BuildSystemInfo(),
            ContactFirstName = ContactFirstName,
            ContactLastName = ContactLastName,
            ContactEmail = ContactEmail,
            ContactPhone = ContactPhone,
            ContactId = SelectedContact?.ContactId,
            AdditionalContacts = BuildAdditionalContactsList(),
        };

        if (SelectedContact?.IsSupportEmployee == true)
        {
            request.ContactIsSupportEmployee = true;
        }
        var updateResponse = await apiClientService.UpdateIssueFromAppAsync(
            SelectedOpenIssue!.IssueId,
            request);

        if (!updateResponse.IsSuccess)
        {
            ErrorMessage = updateResponse.ErrorMessage ?? "Failed to update issue.";
            return -1;
        }

        ResultPublicId = updateResponse.PublicId;
        await SetResultIssueUrl(updateResponse.PublicId);

        return updateResponse.IssueId;
    }

    /// <summary>
    /// Sets ResultIssueUrl by fetching the server URL from the API client.
    /// </summary>
    private async Task SetResultIssueUrl(string publicId)
    {
        // Caches the public ID for OpenIssueInBrowserAsync, which builds a magic link from it even
        // when no base URL could be resolved.
        _resultPublicId = publicId;

        if (!string.IsNullOrEmpty(publicId))
        {
            var baseUrl = await apiClientService.GetLorraBexServerUrlAsync();
            if (!string.IsNullOrEmpty(baseUrl))
            {
                ResultIssueUrl = $"{baseUrl}/support/ticket/{publicId}";
            }
        }
    }

    /// <summary>
    /// Whether the issue can be opened in a browser (URL is available).
    /// </summary>
    public bool CanOpenIssueInBrowser() => !string.IsNullOrEmpty(ResultIssueUrl);

    private string? _resultPublicId;

    /// <summary>
    /// Opens the issue in the default browser.
    /// Tries to get a magic link first for auto-login support; falls back to the direct URL.
    /// </summary>
    [Command]
    public async Task OpenIssueInBrowserAsync()
    {
        if (string.IsNullOrEmpty(ResultIssueUrl))
        {
            return;
        }

        try
        {
            var targetUrl = ResultIssueUrl;

            // Try to get a magic link for auto-login
            if (!string.IsNullOrEmpty(_resultPublicId))
            {
                // The magic link takes only the relative ticket path. If it comes back empty, the
                // plain ResultIssueUrl is opened instead.
                var magicLink = await apiClientService.GetMagicLinkAsync($"/support/ticket/{_resultPublicId}");
                if (!string.IsNullOrEmpty(magicLink))
                {
                    targetUrl = magicLink;
                }
            }

            // UseShellExecute is required on .NET for Process.Start to open a URL in the default
            // browser rather than try to run it as an executable.
            Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open issue URL: {Url}", ResultIssueUrl);
        }
    }

    /// <summary>
    /// Builds a SystemInfoDto populated with SQL Server version, database, vendor, store,
    /// and machine information from the currently loaded application profile.
    /// </summary>
    private SystemInfoDto BuildSystemInfo()
    {
        // For startup mode, return a minimal SystemInfoDto built from the startup context.
        // DatabaseService may hold stale values, so we skip DB-specific reads entirely.
        if (IsStartupMode && StartupContext is not null)
        {
            // In startup mode the DB fields are fixed to "Not connected" and server, store and
            // vendor come from StartupContext, because DatabaseService may hold stale values
            // there.
            return new SystemInfoDto
            {
                Product = "AlveTro",
                Build = AlveTroVersionSettings.ProgramVersionSemVer,
                OperatingSystem = $"{WindowsVersionDetail.ProductName} (Build {WindowsVersionDetail.CurrentBuild})",

                SqlVersion = "Not connected",
                SqlEdition = "Not connected",
                DatabaseName = "Not connected",
                ServerName = StartupContext.ServerName ?? "Unknown",

                MachineName = Environment.MachineName,
                StoreNumber = StartupContext.StoreNumber ?? "Unknown",
                VendorId = StartupContext.VendorId,
                VendorName = StartupContext.VendorName ?? "Unknown",
                RSC = "Unknown",

                ClientLocalTime = DateTimeOffset.Now,
            };
        }

        var systemInfo = new SystemInfoDto
        {
            Product = "AlveTro",
            Build = AlveTroVersionSettings.ProgramVersionSemVer,
            OperatingSystem = $"{WindowsVersionDetail.ProductName} (Build {WindowsVersionDetail.CurrentBuild})",
        };

        // SQL Server info from active connection
        systemInfo.SqlVersion = databaseService.SQLServerVersionDetails?.ProductVersion ?? "Unknown";
        systemInfo.SqlEdition = databaseService.SQLServerVersionDetails?.Edition ?? "Unknown";
        systemInfo.DatabaseName = databaseService.ActiveDatabaseName ?? "Unknown";
        systemInfo.ServerName = databaseService.ActiveSqlServerName ?? "Unknown";
        systemInfo.MachineName = Environment.MachineName;

        // Application context
        systemInfo.StoreNumber = applicationSettingsService.StoreNumber ?? "Unknown";
        systemInfo.VendorId = applicationSettingsService.PrimaryVendorId;
        systemInfo.VendorName = applicationSettingsService.PrimaryVendorName ?? "Unknown";
        systemInfo.RSC = applicationSettingsService.RSC ?? "Unknown";

        // Client time context for tickets
        systemInfo.ClientLocalTime = DateTimeOffset.Now;

        // Point-of-sale system type detected from the loaded database
        systemInfo.SetPointOfSaleSystem(applicationSettingsService.PointOfSaleSystemType);

        return systemInfo;
    }

    /// <summary>
    /// Builds the list of additional contacts to CC on the issue notification email:
    /// every CC contact with an ID, excluding the primary recipient.
    /// </summary>
    private List<AdditionalContactInfo>? BuildAdditionalContactsList()
    {
        // Takes the CC list as the user left it, excluding the primary one, so a contact's
        // IsSelected flag alone never makes it a CC.
        var list = CcContacts
            .Where(c => c.ContactId.HasValue && c != SelectedContact)
            .Select(c => new AdditionalContactInfo
            {
                ContactId = c.ContactId,
                FirstName = c.FirstName,
                LastName = c.LastName,
                Email = c.Email,
                Phone = c.Phone,
                IsSupportEmployee = c.IsSupportEmployee,
            })
            .ToList();

        // Returns null rather than an empty list when there are no additional contacts.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// The store number to use for file storage — resolved from startup context or app settings.
    /// </summary>
    private string EffectiveStoreNumber => IsStartupMode && !string.IsNullOrEmpty(StartupContext?.StoreNumber)
        ? StartupContext.StoreNumber
        : applicationSettingsService.StoreNumber ?? "Unknown";

    /// <summary>
    /// File extensions that are already compressed — ZIP-wrapping them won't help and would
    /// only waste time and bandwidth. Everything else gets compressed during upload.
    /// </summary>
    private static readonly HashSet<string> CompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".gz", ".tgz", ".bz2", ".xz", ".rar", ".cab", ".zst", ".lz4",
        ".jpg", ".jpeg", ".png", ".gif", ".webp",
        ".mp4", ".mov", ".avi", ".mkv",
        ".mp3", ".aac", ".ogg", ".webm",
        ".pdf", ".docx", ".xlsx", ".pptx",
    };

    /// <summary>
    /// Returns true when the file should be ZIP-wrapped before upload.
    /// Skips small files (compression saves little) and already-compressed extensions.
    /// </summary>
    private static bool FileNeedsCompression(string filePath, long fileSize)
    {
        // Below 100 KB (102,400 bytes) the file is uploaded as is. Example: a 90 KB .log stays
        // raw, a 2 MB .log is zipped.
        if (fileSize < MinCompressSize)
            return false;
        var ext = Path.GetExtension(filePath);
        // Comparison ignores case, so ".PDF" is skipped like ".pdf". A file with no extension has
        // an empty extension here and is compressed.
        return !CompressedExtensions.Contains(ext);
    }

    /// <summary>
    /// Compresses the given file into a ZIP and returns the ZIP path.
    /// Reports progress via StatusMessage during compression.
    /// </summary>
    private async Task<string> CompressFileToZipAsync(string filePath, string fileName, long fileSize)
    {
        // The GUID suffix keeps two attachments with the same base name from sharing one temp ZIP.
        // Example: "report.txt" becomes "report_<32 hex>.zip".
        var zipPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}.zip");
        // Registered before the ZIP exists, so a half-written archive is still deleted if
        // compression throws.
        _tempFiles.Add(zipPath);

        var sizeMB = (fileSize / 1_048_576.0).ToString("F1");

        await Task.Run(() =>
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            using var entryStream = zip.CreateEntry(fileName, CompressionLevel.Optimal).Open();
            using var source = File.OpenRead(filePath);

            // Read/write in chunks so we can report compression progress.
            var buffer = new byte[1024 * 1024]; // 1 MB read buffer
            long totalRead = 0;
            int lastPct = -1;
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                entryStream.Write(buffer, 0, bytesRead);
                totalRead += bytesRead;
                // Percentage of the original file read so far, computed in long before the cast so
                // large files don't overflow. Example: 52,428,800 of 104,857,600 bytes gives 50.
                // fileSize is at least MinCompressSize here, so the divisor is never zero.
                var pct = (int)(totalRead * 100 / fileSize);
                // Updates the status only when the whole percent changes, so a large file raises
                // about 100 property changes rather than one per 1 MB chunk.
                if (pct != lastPct)
                {
                    lastPct = pct;
                    // StatusMessage is set from the Task.Run worker thread here, not from the UI
                    // thread.
                    StatusMessage = $"Compressing {fileName}... {pct}% of {sizeMB} MB";
                }
            }
        });

        var zipInfo = new FileInfo(zipPath);
        this.logger.LogInformation(
            "Compressed {FileName}: {OriginalMB} MB -> {ZipMB:F1} MB",
            fileName, sizeMB, zipInfo.Length / 1_048_576.0);

        return zipPath;
    }

    /// <summary>
    /// Uploads every buffered additional file to the issue, reporting per-file progress.
    /// Large files are compressed (ZIP) before upload when they aren't already compressed.
    /// Failures are recorded in <see cref="_attachmentErrors"/> but do not abort the submission.
    /// </summary>
    private async Task UploadAdditionalFilesAsync(int issueId)
    {
        var storeNumber = EffectiveStoreNumber;

        // Indexed over the live collection. The list must not change while uploading, because the
        // count is re-read on every pass.
        for (var i = 0; i < AdditionalFiles.Count; i++)
        {
            var file = AdditionalFiles[i];
            StatusMessage = $"Uploading file {i + 1} of {AdditionalFiles.Count}: {file.FileName}...";

            try
            {
                var filePathToUpload = file.FilePath;
                var uploadFileName = file.FileName;

                if (FileNeedsCompression(file.FilePath, file.FileSizeBytes))
                {
                    StatusMessage = $"Compressing {file.FileName}...";
                    filePathToUpload = await CompressFileToZipAsync(
                        file.FilePath, file.FileName, file.FileSizeBytes);
                    // The uploaded name is the temp ZIP name with its GUID suffix. The description
                    // below keeps the user's original file name.
                    uploadFileName = Path.GetFileName(filePathToUpload);
                }

                var progress = new Progress<double>(pct =>
                {
                    StatusMessage = $"Uploading {uploadFileName}... {pct:F0}%";
                });
                var uploadResponse = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                    issueId,
                    storeNumber,
                    filePathToUpload,
                    $"Additional file: {file.FileName}",
                    progress);

                // A failure here is recorded and the loop goes on to the next file, so one bad
                // file never stops the others.
                if (!uploadResponse.IsSuccess)
                {
                    var errorMsg = uploadResponse.ErrorMessage ?? $"Upload failed ({uploadResponse.ErrorCode})";
                    _attachmentErrors.Add($"File '{file.FileName}': {errorMsg}");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error uploading additional file: {FileName}", file.FileName);
                _attachmentErrors.Add($"File '{file.FileName}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Temp files created during upload (e.g., ZIP copies of log files).
    /// Cleaned up after submission.
    /// </summary>
    private readonly List<string> _tempFiles = [];

    /// <summary>
    /// Loads local issue types and priorities when the API is unreachable.
    /// </summary>
    private void LoadLocalDefaults()
    {
        IssueTypes.Clear();
        IssueTypes.Add(new IssueTypeOption { Value = 1, Name = "Bug" });
        IssueTypes.Add(new IssueTypeOption { Value = 2, Name = "Support Request" });
        IssueTypes.Add(new IssueTypeOption { Value = 3, Name = "Feature Request" });
        IssueTypes.Add(new IssueTypeOption { Value = 4, Name = "Data Issue" });
        IssueTypes.Add(new IssueTypeOption { Value = 5, Name = "Billing" });

        Priorities.Clear();
        Priorities.Add(new IssuePriorityOption { Value = 1, Name = "Low" });
        Priorities.Add(new IssuePriorityOption { Value = 2, Name = "Medium" });
        Priorities.Add(new IssuePriorityOption { Value = 3, Name = "High" });
        Priorities.Add(new IssuePriorityOption { Value = 4, Name = "Critical" });
        Priorities.Add(new IssuePriorityOption { Value = 5, Name = "Urgent" });
    }

    /// <summary>
    /// Collects and uploads application log files from the Velopack logs directory.
    /// Compresses all matching files into a single ZIP before uploading.
    /// </summary>
    private async Task<string?> UploadLogFilesAsync(int issueId)
    {
        try
        {
            var logDirectory = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);
            var logFiles = SupportLogFiles.Collect(logDirectory, SupportLogFiles.DefaultVelopackLogs);
            if (logFiles.Count == 0)
            {
                this.logger.LogInformation("No recent log files found to upload");
                return null;
            }

            // Copy each log file before compressing, since the app log may be held open
            // by the running application.
            var tempCopies = new List<string>();
            for (var i = 0; i < logFiles.Count; i++)
            {
                StatusMessage = $"Collecting log file...";
                // Copies are named "mmcopy_" plus the entry name, so two entries with the same
                // EntryName would overwrite each other's copy.
                var copyPath = Path.Combine(Path.GetTempPath(), "mmcopy_" + logFiles[i].EntryName);
                _tempFiles.Add(copyPath);
                // CopyShared reads the live log, which the running app may still hold open, so the
                // ZIP is built from these copies and never from the originals.
                SupportLogFiles.CopyShared(logFiles[i].File.FullName, copyPath);
                tempCopies.Add(copyPath);
            }

            var zipPath = Path.Combine(
                Path.GetTempPath(),
                $"MM_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(zipPath);

            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                for (var i = 0; i < tempCopies.Count; i++)
                {
                    StatusMessage = $"Compressing log file...";
                    // tempCopies and logFiles are filled in the same order, so index i pairs each
                    // copy with its original entry name.
                    zip.CreateEntryFromFile(tempCopies[i], logFiles[i].EntryName, CompressionLevel.Optimal);
                }
            });

            var zipInfo = new FileInfo(zipPath);
            var zipSizeMB = (zipInfo.Length / 1_048_576.0).ToString("F1");
            var progress = new Progress<double>(pct =>
            {
                StatusMessage = $"Uploading log file... {pct:F0}% of {zipSizeMB} MB";
            });
            var storeNumber = EffectiveStoreNumber;
            var uploadResponse = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId,
                storeNumber,
                zipPath,
                "Application log file",
                progress);

            if (!uploadResponse.IsSuccess)
            {
                var errorMsg = uploadResponse.ErrorMessage ?? $"Upload failed ({uploadResponse.ErrorCode})";
                logger.LogError(
                    "Failed to upload log file to issue {IssueId}: [{ErrorCode}] {Error}",
                    issueId, uploadResponse.ErrorCode, errorMsg);
                return errorMsg;
            }

            logger.LogInformation("Log file uploaded to issue {IssueId}", issueId);

            // Also upload strategy execution logs
            await TryUploadStrategyExecutionLogsAsync(issueId, storeNumber);

            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error collecting/uploading log file");
            return ex.Message;
        }
    }

    /// <summary>
    /// Uploads the strategy execution logs from the most recent run, if any exist.
    /// </summary>
    private async Task TryUploadStrategyExecutionLogsAsync(int issueId, string storeNumber)
    {
        try
        {
            var storageDir = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LorraBex",
                "AlveTro",
                "Logs",
                "StrategyExecution",
            };
            var logDir = Path.Combine(storageDir);

            if (!Directory.Exists(logDir))
            {
                return;
            }

            // Find the most recent strategy execution log file
            var latestFile = Directory.GetFiles(logDir, "*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

            if (latestFile is null)
            {
                return;
            }

            // Include every log written within a minute of the latest one
            var runFiles = Directory.GetFiles(logDir, "*.log")
                .Select(f => new FileInfo(f))
                .Where(f => (latestFile.LastWriteTime - f.LastWriteTime).TotalSeconds < 60)
                .ToList();

            // Compress log file(s)
            var strategyZipPath = Path.Combine(Path.GetTempPath(),
                $"MM_StrategyLogs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(strategyZipPath);

            StatusMessage = $"Collecting strategy execution log...";
            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(strategyZipPath, ZipArchiveMode.Create);
                foreach (var runFile in runFiles)
                {
                    zip.CreateEntryFromFile(runFile.FullName, runFile.Name,
                        CompressionLevel.Optimal);
                }
            });

            StatusMessage = $"Uploading strategy execution log...";
            // The upload result is not checked. A failed upload still logs success, and only
            // exceptions are caught.
            await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId,
                storeNumber,
                strategyZipPath,
                "Strategy execution logs");

            logger.LogInformation("Strategy execution log uploaded to issue {IssueId}", issueId);
        }
        catch (Exception ex)
        {
            // Never fail the overall submission because of a strategy log upload error
            logger.LogWarning(ex, "Failed to upload strategy execution logs — non-critical, continuing");
        }
    }

    /// <summary>
    /// Uploads today's installation script logs to the issue as a single ZIP.
    /// Failures are logged and never abort the submission.
    /// </summary>
    private async Task TryUploadScriptLogsAsync(int issueId, string storeNumber)
    {
        try
        {
            // Collects only logs for today's local date, so a run just before midnight is left out
            // of a submission made after it.
            var scriptLogs = ScriptLogCollector.CollectLogFilesForDate(DateTime.Today);
            if (scriptLogs.Count == 0)
            {
                return;
            }

            var scriptZipPath = Path.Combine(
                Path.GetTempPath(),
                $"MM_ScriptLogs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(scriptZipPath);

            StatusMessage = $"Collecting installation script logs...";
            var added = await Task.Run(() => ScriptLogCollector.CreateZipArchive(scriptZipPath, scriptLogs));
            // No archive entries means nothing to upload. The empty ZIP is still deleted later
            // because its path is already in _tempFiles.
            if (added == 0)
            {
                return;
            }

            StatusMessage = $"Uploading installation script logs...";
            await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId,
                storeNumber,
                scriptZipPath,
                "Installation script logs");

            logger.LogInformation(
                "Installation script logs ({Count} file(s)) uploaded to issue {IssueId}",
                added, issueId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to upload installation script logs — non-critical, continuing");
        }
    }

    /// <summary>
    /// Creates a database backup, then compresses it before upload to keep the
    /// upload size manageable.
    /// </summary>
    private async Task<string?> CreateAndUploadDatabaseBackupAsync(int issueId)
    {
        try
        {
            var connectionString = databaseService.ActiveConnectionString;

            if (string.IsNullOrEmpty(connectionString))
            {
                logger.LogWarning("No active database connection for backup");
                return "No active database connection";
            }

            // Create backup file name with timestamp
            var backupFileName = $"{BuildIssueBackupName(issueId)}_{DateTime.Now:yyyyMMdd_HHmmss}.bak";

            // Resolve a folder we can actually write to. The configured folder may be a
            // network share that rejects writes from the current session.
            var tempDirectory = await ResolveBackupDirectoryAsync(connectionString);
            var backupPath = Path.Combine(tempDirectory, backupFileName);
            // Registered before the backup runs, so a partial .bak is removed by CleanupTempFiles
            // even if the backup fails.
            _tempFiles.Add(backupPath);
            this.logger.LogInformation("Database backup target path: {BackupPath}", backupPath);

            // Create backup with progress reporting.
            var backupProgress = new Progress<double>(p =>
            {
                StatusMessage = $"Creating database backup... {p:F0}%";
            });

            // Build metadata for backup attribution
            var fileMetadata = this.backupMetadataProvider.CreateMetadata();

            // Create the backup with metadata
            var backupResult = await sqlBackupService.BackupDatabaseToFileAsync(
                connectionString,
                backupPath,
                new BackupOptions(Metadata: fileMetadata),
                backupProgress);

            if (!backupResult.Success)
            {
                var bakErrorMsg = backupResult.Error?.Message ?? "Unknown error";
                logger.LogError(backupResult.Error, "Database backup failed to {Path}: {Error}", backupPath, bakErrorMsg);
                return $"Backup failed: {bakErrorMsg}";
            }

            var originalSize = new FileInfo(backupPath).Length;
            var bakSizeMB = (originalSize / 1_048_576.0).ToString("F1");
            StatusMessage = $"Compressing database backup ({bakSizeMB} MB)...";

            // Compress with metadata to a self-describing archive
            var compressProgress = new Progress<double>(pct =>
            {
                StatusMessage = $"Compressing database backup... {pct:F0}% of {bakSizeMB} MB";
            });
            var gzPath = await this.backupMetadataProvider.CompressBackupWithMetadataAsync(
                backupPath, fileMetadata, compressProgress);
            // An empty path means compression failed. The raw .bak is still deleted later because
            // its path was already tracked.
            if (string.IsNullOrEmpty(gzPath))
            {
                return "Compression failed";
            }

            _tempFiles.Add(gzPath);

            var compressedSize = new FileInfo(gzPath).Length;
            var gzSizeMB = (compressedSize / 1_048_576.0).ToString("F1");
            this.logger.LogInformation(
                "Database backup compressed: {BakSize} MB -> {ZipSize} MB",
                bakSizeMB, gzSizeMB);

            // Upload the compressed file
            var uploadProgress = new Progress<BlobUploadProgress>(p =>
            {
                StatusMessage = p.ToStatusText("database backup");
            });

            var storeNumber = EffectiveStoreNumber;
            var uploadResponse = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId,
                storeNumber,
                gzPath,
                "Database backup",
                uploadProgress: null,
                detailedProgress: uploadProgress);

            if (!uploadResponse.IsSuccess)
            {
                var errorMsg = uploadResponse.ErrorMessage ?? $"Upload failed ({uploadResponse.ErrorCode})";
                logger.LogError(
                    "Failed to upload database backup to issue {IssueId}: [{ErrorCode}] {Error}",
                    issueId, uploadResponse.ErrorCode, errorMsg);
                return errorMsg;
            }

            logger.LogInformation("Database backup uploaded to issue {IssueId}", issueId);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating/uploading database backup");
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns the directory where the backup file will be written.
    ///
    /// If the configured folder is on a network share or doesn't pass a write test, asks SQL Server
    /// what its default backup directory is and uses that when it exists.
    /// </summary>
    private async Task<string> ResolveBackupDirectoryAsync(string connectionString)
    {
        var preferredDir = applicationSettingsService.GetFenteBexubPath("Backups");
        var preferredIsNetworkPath = AlveTroPaths.IsNetworkPath(preferredDir);

        // Network folders are ruled out even when writable, and a failed write probe leads to SQL
        // Server's own backup folder.
        if (!preferredIsNetworkPath && DirectoryIsWritable(preferredDir))
        {
            return preferredDir;
        }

        this.logger.LogWarning(
            "{Folder} is {Reason}, querying SQL Server default backup path",
            preferredDir,
            preferredIsNetworkPath ? "on a network share" : "not writable");

        try
        {
            var sqlBackupDir = await sqlBackupService.GetServerBackupDirectoryAsync(connectionString);
            // SQL Server's folder is used only if it also exists from this process's view. The
            // write test is not repeated on it.
            if (!string.IsNullOrEmpty(sqlBackupDir) && Directory.Exists(sqlBackupDir))
            {
                this.logger.LogInformation(
                    "Using SQL Server default backup directory: {Path}", sqlBackupDir);
                return sqlBackupDir;
            }
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to query SQL Server default backup directory");
        }

        // Last resort — fall back to the configured folder.
        return preferredDir;
    }

    /// <summary>
    /// Probes whether <paramref name="path"/> exists and is writable by the current user.
    /// </summary>
    private static bool DirectoryIsWritable(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            var probePath = Path.Combine(path, $".writetest_{Guid.NewGuid():N}");
            // Writing and deleting a zero-byte probe with a unique name confirms create and delete
            // rights without touching real files.
            File.WriteAllBytes(probePath, []);
            File.Delete(probePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cleans up temp files after upload completes.
    /// </summary>
    private void CleanupTempFiles()
    {
        foreach (var file in _tempFiles)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Failed to clean up temp file: {File}", file);
            }
        }
        // The list is cleared even when some deletes failed, so those files are not retried later.
        _tempFiles.Clear();
    }

    private string BuildIssueBackupName(int issueId)
    {
        // NameShort is read off LorraBexVendor without a null check, so a null vendor throws and the
        // backup step reports it as an error.
        var vendorCode = SanitizeBackupSegment(
            this.applicationSettingsService.LorraBexVendor.NameShort);
        var storeNumber = SanitizeBackupSegment(this.applicationSettingsService.StoreNumber);
        var storeName = SanitizeBackupSegment(this.applicationSettingsService.StoreName);
        var systemType = SanitizeBackupSegment(
            this.applicationSettingsService.PointOfSaleSystemTypeName);

        // Example: issue 42, vendor "AB", store "0012", name "Main St", system "POS 1" gives
        // "MM-42_AB_0012_Main_St_POS_1".
        return $"MM-{issueId}_{vendorCode}_{storeNumber}_{storeName}_{systemType}";
    }

    private static string SanitizeBackupSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        // Runs of non-alphanumeric characters collapse to one underscore, then edge underscores
        // are trimmed. A value made only of symbols becomes "Unknown".
        var sanitized = Regex.Replace(value.Trim(), "[^a-zA-Z0-9]+", "_").Trim('_');
        return string.IsNullOrEmpty(sanitized) ? "Unknown" : sanitized;
    }

    public void Dispose()
    {
        CleanupTempFiles();
    }
}
