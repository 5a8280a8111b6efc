/*
 * Lets a user choose which contacts are linked to an issue, and add, edit or delete store contacts
 * through the API client. AvailableContacts holds checkbox wrappers for the list being shown, and
 * SelectedContacts holds the chosen contacts. _selectedContactIds keeps the chosen ids so checkbox
 * state survives each rebuild of the available list. InitializeAsync must run first to fill both
 * lists, and toggling ShowSupportContacts reloads the list from the API.
 * OnSelectableContactChanged keeps all three in step, and each successful save or delete clears
 * the store contacts cache and sets ContactsWereModified.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class IssueContactEditorViewModel : ViewModelBase
{
    private readonly ILogger<IssueContactEditorViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IApplicationSettingsService _settingsService;

    public ObservableCollection<SelectableContact> AvailableContacts { get; } = new();
    public ObservableCollection<IssueContactOption> SelectedContacts { get; } = new();
    /// <summary>
    /// Holds only contacts that have a ContactId; a selected contact with a null id is in
    /// SelectedContacts but never here.
    /// </summary>
    private readonly HashSet<int> _selectedContactIds = new();

    public IssueContactEditorViewModel(
        ILogger<IssueContactEditorViewModel> logger,
        IApiClientService apiClientService,
        IApplicationSettingsService settingsService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _settingsService = settingsService;
    }

    protected IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();

    public virtual bool ShowSupportContacts { get; set; }

    public virtual bool IsLoading { get; set; }

    /// <summary>
    /// Computed and not auto-notified, so each method that changes SelectedContacts raises its
    /// change by hand.
    /// </summary>
    public bool HasSelectedContacts => this.SelectedContacts.Count > 0;

    public virtual bool IsAddingNewContact { get; set; }
    public virtual string NewFirstName { get; set; } = string.Empty;
    public virtual string NewLastName { get; set; } = string.Empty;
    public virtual string NewEmail { get; set; } = string.Empty;
    public virtual string NewPhone { get; set; } = string.Empty;
    public virtual bool IsSaving { get; set; }

    /// <summary>
    /// Returns true if any contacts were added, edited, or deleted during this session.
    /// </summary>
    public bool ContactsWereModified { get; private set; }

    /// <summary>
    /// Runs synchronously; awaiting a completed task only gives it an async signature. Calling it
    /// again replaces all earlier state. The selected ids are filled before the list is built,
    /// because BuildAvailableContactsList reads them to set each checkbox.
    /// </summary>
    public async Task InitializeAsync(
        IEnumerable<IssueContactOption> currentIssueContacts,
        IEnumerable<IssueContactOption> allStoreContacts)
    {
        // Preserve current issue contacts
        _selectedContactIds.Clear();
        this.SelectedContacts.Clear();

        foreach (IssueContactOption contact in currentIssueContacts)
        {
            this.SelectedContacts.Add(contact);
            if (contact.ContactId.HasValue)
            {
                _selectedContactIds.Add(contact.ContactId.Value);
            }
        }

        this.RaisePropertyChanged(nameof(this.HasSelectedContacts));

        // Build available contacts list
        this.BuildAvailableContactsList(allStoreContacts);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs when ShowSupportContacts changes. Because it is async void, an exception would escape
    /// to the caller's context, so everything is caught and logged. It also closes the add form.
    /// </summary>
    protected async void OnShowSupportContactsChanged()
    {
        try
        {
            this.IsAddingNewContact = false;
            await this.LoadContactsForToggleAsync();
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error in OnShowSupportContactsChanged");
        }
    }

    [Command]
    public void RemoveSelectedContact(IssueContactOption contact)
    {
        if (contact == null) return;

        // Removal is by reference, and the matching checkbox is then cleared by id. Only wrappers
        // with an id are in AvailableContacts, so a contact with a null id clears nothing.
        this.SelectedContacts.Remove(contact);
        if (contact.ContactId.HasValue)
        {
            _selectedContactIds.Remove(contact.ContactId.Value);
        }

        // Update the checkbox in available list
        SelectableContact? availableContact = this.AvailableContacts.FirstOrDefault(c => c.Contact.ContactId == contact.ContactId);
        if (availableContact != null)
        {
            availableContact.IsSelected = false;
        }

        this.RaisePropertyChanged(nameof(this.HasSelectedContacts));
    }

    public List<IssueContactOption> GetSelectedContacts()
    {
        // Returns a new list, so changes the caller makes do not touch the bound collection.
        return [.. this.SelectedContacts];
    }

    [Command]
    public void ShowAddNewContact()
    {
        // Clears the fields so a previous entry does not appear in the new form.
        this.NewFirstName = string.Empty;
        this.NewLastName = string.Empty;
        this.NewEmail = string.Empty;
        this.NewPhone = string.Empty;
        this.IsAddingNewContact = true;
    }

    [Command]
    public void CancelAddNewContact()
    {
        this.IsAddingNewContact = false;
    }

    [Command]
    public async Task SaveNewContactAsync()
    {
        // A first name or an email is required; a last name or phone alone is ignored without any
        // message.
        if (string.IsNullOrWhiteSpace(this.NewFirstName) && string.IsNullOrWhiteSpace(this.NewEmail))
            return;

        this.IsSaving = true;

        try
        {
            ContactDTO dto = new()
            {
                ContactId = 0, // New contact
                FirstName = this.NewFirstName.Trim(),
                LastName = this.NewLastName.Trim(),
                EmailAddress = this.NewEmail.Trim(),
                PhoneNumber = this.NewPhone.Trim(),
                StoreId = 0
            };

            ContactSettings? result = await this._apiClientService.UpdateContactToCloudAsync(dto);

            // A null result leaves the form open and shows no error.
            if (result is not null)
            {
                // Built from the values the server returned, so the new server id and stored
                // fields are used rather than the typed ones.
                IssueContactOption newContact = new()
                {
                    ContactId = result.ContactId,
                    FirstName = result.FirstName,
                    LastName = result.LastName,
                    Email = result.Email,
                    Phone = result.Phone,
                    IsPrimaryContact = false,
                    IsSelected = true
                };

                // Add to available list
                SelectableContact selectableContact = new(newContact, isSelected: true);
                // Subscribed so that later unchecking this contact removes it from the selection.
                selectableContact.PropertyChanged += this.OnSelectableContactChanged;
                this.AvailableContacts.Add(selectableContact);

                // Add to selected contacts
                this._selectedContactIds.Add(result.ContactId);
                this.SelectedContacts.Add(newContact);

                this.RaisePropertyChanged(nameof(this.HasSelectedContacts));
                // The next store-contacts request for this store and vendor must fetch fresh data
                // that includes the new contact.
                this.InvalidateCache();
                this.ContactsWereModified = true;

                this.IsAddingNewContact = false;
                this._logger.LogInformation("Created new contact {ContactId} ({Name})", result.ContactId, result.FullName);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to save new contact");
            this.MessageBoxService.ShowMessage("Failed to save the new contact. Please try again.", "Error", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            // Runs on every path, so a failure cannot leave the view stuck in saving state.
            this.IsSaving = false;
        }
    }

    [Command]
    public void EditContact(SelectableContact contact)
    {
        // Support employee contacts cannot be edited here.
        if (contact == null || contact.Contact.IsSupportEmployee)
            return;

        contact.BeginEdit();
    }

    [Command]
    public void CancelEditContact(SelectableContact contact)
    {
        contact?.CancelEdit();
    }

    [Command]
    public async Task SaveEditContactAsync(SelectableContact contact)
    {
        // Only contacts that already have a server id can be updated.
        if (contact == null || contact.Contact.ContactId is null)
            return;

        // Same rule as for a new contact: the edit needs a first name or an email.
        if (string.IsNullOrWhiteSpace(contact.EditFirstName) && string.IsNullOrWhiteSpace(contact.EditEmail))
            return;

        this.IsSaving = true;

        try
        {
            ContactDTO dto = new()
            {
                ContactId = contact.Contact.ContactId.Value,
                FirstName = contact.EditFirstName.Trim(),
                LastName = contact.EditLastName.Trim(),
                EmailAddress = contact.EditEmail.Trim(),
                PhoneNumber = contact.EditPhone.Trim(),
                StoreId = 0
            };

            ContactSettings? result = await this._apiClientService.UpdateContactToCloudAsync(dto);

            if (result is not null)
            {
                // Apply the edit to the contact object
                contact.ApplyEdit();

                // Update the corresponding selected contact if this one is selected
                IssueContactOption? selectedContact = this.SelectedContacts.FirstOrDefault(c => c.ContactId == contact.Contact.ContactId);
                if (selectedContact is not null)
                {
                    selectedContact.FirstName = result.FirstName;
                    selectedContact.LastName = result.LastName;
                    selectedContact.Email = result.Email;
                    selectedContact.Phone = result.Phone;
                }

                this.InvalidateCache();
                this.ContactsWereModified = true;
                this._logger.LogInformation("Updated contact {ContactId} ({Name})", result.ContactId, result.FullName);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to update contact {ContactId}", contact.Contact.ContactId);
            this.MessageBoxService.ShowMessage("Failed to update the contact. Please try again.", "Error", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            this.IsSaving = false;
        }
    }

    [Command]
    public async Task DeleteContactAsync(SelectableContact contact)
    {
        if (contact is null || contact.Contact.ContactId is null)
            return;

        // Support employee contacts cannot be deleted.
        if (contact.Contact.IsSupportEmployee)
            return;

        // Confirm deletion
        MessageResult confirmResult = this.MessageBoxService.ShowMessage(
            $"Delete contact {contact.Contact.DisplayName}?\n\nThis will remove them from your store's contact list.",
            "Confirm Delete",
            MessageButton.YesNo,
            MessageIcon.Question);

        // Any answer other than Yes cancels without calling the API.
        if (confirmResult != MessageResult.Yes)
            return;

        this.IsSaving = true;

        try
        {
            string storeNumber = this._settingsService.StoreNumber ?? string.Empty;
            int vendorId = this._settingsService.PrimaryVendorId;

            var response = await this._apiClientService.DeleteContactAsync(contact.Contact.ContactId.Value, storeNumber, vendorId);

            // A refused delete shows the server's error text, while an exception shows a generic
            // message.
            if (response.IsSuccess)
            {
                // Remove from available contacts list
                contact.PropertyChanged -= this.OnSelectableContactChanged;
                this.AvailableContacts.Remove(contact);

                // Remove from selected contacts if it was selected
                if (contact.Contact.ContactId.HasValue)
                {
                    this._selectedContactIds.Remove(contact.Contact.ContactId.Value);
                }

                IssueContactOption? selectedContact = this.SelectedContacts.FirstOrDefault(c => c.ContactId == contact.Contact.ContactId);
                if (selectedContact is not null)
                {
                    this.SelectedContacts.Remove(selectedContact);
                }

                this.RaisePropertyChanged(nameof(this.HasSelectedContacts));
                this.InvalidateCache();
                this.ContactsWereModified = true;
                this._logger.LogInformation("Deleted contact {ContactId} ({Name})", contact.Contact.ContactId, contact.Contact.DisplayName);
            }
            else
            {
                this.MessageBoxService.ShowMessage($"Failed to delete contact: {response.ErrorMessage}", "Error", MessageButton.OK, MessageIcon.Error);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to delete contact {ContactId}", contact.Contact.ContactId);
            this.MessageBoxService.ShowMessage("Failed to delete the contact. Please try again.", "Error", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            this.IsSaving = false;
        }
    }

    /// <summary>
    /// Uses the same store number and vendor as the delete call, with a null store number sent as
    /// empty.
    /// </summary>
    private void InvalidateCache()
    {
        string storeNumber = this._settingsService.StoreNumber ?? string.Empty;
        int vendorId = this._settingsService.PrimaryVendorId;
        this._apiClientService.InvalidateStoreContactsCache(storeNumber, vendorId);
    }

    private async Task LoadContactsForToggleAsync()
    {
        this.IsLoading = true;
        try
        {
            var storeNumber = this._settingsService.StoreNumber;
            var vendorId = this._settingsService.PrimaryVendorId;

            // The flag is sent to the API and the result is also filtered here, so the list shows
            // only support employees when it is true and only other contacts when it is false.
            var response = await this._apiClientService.GetStoreContactsAsync(storeNumber, vendorId, this.ShowSupportContacts);

            // If the response or its contacts is null, or the call throws, the current list stays
            // as it was.
            if (response?.Contacts != null)
            {
                IEnumerable<IssueContactOption> filteredContacts = this.ShowSupportContacts
                    ? response.Contacts.Where(c => c.IsSupportEmployee)
                    : response.Contacts.Where(c => !c.IsSupportEmployee);

                this.BuildAvailableContactsList(filteredContacts);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Failed to load contacts for toggle");
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    private void BuildAvailableContactsList(IEnumerable<IssueContactOption> contacts)
    {
        // Old wrappers are unsubscribed before the clear so discarded wrappers no longer call the
        // handler.
        foreach (var oldContact in this.AvailableContacts)
        {
            oldContact.PropertyChanged -= this.OnSelectableContactChanged;
        }
        this.AvailableContacts.Clear();

        foreach (var contact in contacts)
        {
            // Contacts without an id are left out because the selection set can track only ids.
            if (contact.ContactId.HasValue)
            {
                // Hide empty contacts — they exist from seed data and can't be linked or deleted
                if (string.IsNullOrWhiteSpace(contact.FirstName) && string.IsNullOrWhiteSpace(contact.LastName))
                    continue;

                // Skip placeholder contacts (e.g. from seed data)
                if (string.Equals(contact.DisplayName, "Add New", StringComparison.OrdinalIgnoreCase))
                    continue;

                    // Checkbox state comes from the id set. For example, if id 7 was selected
                    // before switching to support contacts, it is checked again when switching
                    // back.
                    bool isSelected = this._selectedContactIds.Contains(contact.ContactId.Value);
                    SelectableContact selectableContact = new(contact, isSelected);
                    selectableContact.PropertyChanged += this.OnSelectableContactChanged;
                    this.AvailableContacts.Add(selectableContact);
            }
        }
    }

    /// <summary>
    /// Handles only IsSelected changes from SelectableContact wrappers and mirrors each change into
    /// the id set and SelectedContacts.
    /// </summary>
    private void OnSelectableContactChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SelectableContact.IsSelected))
            return;

        if (sender is not SelectableContact sc)
            return;

        if (sc.IsSelected)
        {
            if (sc.Contact.ContactId.HasValue)
                _selectedContactIds.Add(sc.Contact.ContactId.Value);

            // Add to selected contacts if not already
            if (!this.SelectedContacts.Any(c => c.ContactId == sc.Contact.ContactId))
            {
                this.SelectedContacts.Add(sc.Contact);
            }
        }
        else
        {
            if (sc.Contact.ContactId.HasValue)
                _selectedContactIds.Remove(sc.Contact.ContactId.Value);

        // Remove from selected contacts
        IssueContactOption? toRemove = this.SelectedContacts.FirstOrDefault(c => c.ContactId == sc.Contact.ContactId);
        if (toRemove is not null)
            {
                this.SelectedContacts.Remove(toRemove);
            }
        }

        // Raised for both check and uncheck, even when nothing was added or removed.
        this.RaisePropertyChanged(nameof(this.HasSelectedContacts));
    }
}
