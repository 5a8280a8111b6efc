using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DTO;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ContactPickerViewModel : ViewModelBase
{
    public virtual string HeaderText { get; set; } = "Select contacts to CC on this issue:";
    public ObservableCollection<SelectableContact> AvailableContacts { get; } = new();

    /// <summary>
    /// Optional delegate invoked when a contact needs to be deleted.
    /// Returns true if deletion was confirmed and should proceed.
    /// </summary>
    public Func<SelectableContact, Task<bool>>? OnDeleteContactAsync { get; set; }

    /// <summary>
    /// Indicates whether any contact was deleted (so the caller can refresh).
    /// </summary>
    public bool ContactWasDeleted { get; set; }

    /// <summary>
    /// Indicates whether the contact list is empty (used to show a "no contacts" message).
    /// </summary>
    public virtual bool HasNoContacts { get; set; }

    public void Initialize(IEnumerable<IssueContactOption> allContacts, IEnumerable<IssueContactOption> alreadySelectedCc, IssueContactOption? primaryContact)
    {
        AvailableContacts.Clear();

        // Build a set of IDs from the already-selected CC list for quick lookup
        HashSet<int> selectedIds = new();
        // Selected contacts without an ID cannot be matched, so they never start out ticked.
        foreach (var cc in alreadySelectedCc.Where(c => c.ContactId.HasValue))
        {
            selectedIds.Add(cc.ContactId!.Value);
        }

        foreach (var contact in allContacts)
        {
            // Skip the primary contact (already in To)
            if (primaryContact?.ContactId is not null && contact.ContactId == primaryContact.ContactId)
            {
                continue;
            }

            var isSelected = contact.ContactId.HasValue && selectedIds.Contains(contact.ContactId.Value);
            AvailableContacts.Add(new SelectableContact(contact, isSelected));
        }

        HasNoContacts = AvailableContacts.Count == 0;
    }

    /// <summary>
    /// Initializes the picker with support reps (assigned employees or internal contacts)
    /// for selecting a FROM address. No primary contact is excluded.
    /// </summary>
    public void InitializeForSupportReps(IEnumerable<IssueContactOption> supportReps)
    {
        // No contact starts selected, since the support reps carry no prior selection.
        AvailableContacts.Clear();

        foreach (var rep in supportReps)
        {
            AvailableContacts.Add(new SelectableContact(rep, false));
        }

        HasNoContacts = AvailableContacts.Count == 0;
    }

    public List<IssueContactOption> GetSelectedContacts()
    {
        return AvailableContacts
            .Where(sc => sc.IsSelected)
            .Select(sc => sc.Contact)
            .ToList();
    }

    /// <summary>
    /// Command to delete a selectable contact after confirmation.
    /// </summary>
    [Command]
    public async Task DeleteContact(SelectableContact? contact)
    {
        // Without a delete handler the command does nothing.
        if (contact is null || OnDeleteContactAsync is null)
        {
            return;
        }

        var confirmed = await OnDeleteContactAsync(contact);
        if (confirmed)
        {
            // The row is removed only after the handler confirms; ContactWasDeleted stays true
            // once set, for the caller to refresh.
            AvailableContacts.Remove(contact);
            ContactWasDeleted = true;
            HasNoContacts = AvailableContacts.Count == 0;
        }
    }
}

public class SelectableContact : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isEditing;
    private string _editFirstName = string.Empty;
    private string _editLastName = string.Empty;
    private string _editEmail = string.Empty;
    private string _editPhone = string.Empty;

    public SelectableContact(IssueContactOption contact, bool isSelected)
    {
        Contact = contact;
        _isSelected = isSelected;
    }

    public IssueContactOption Contact { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notification fires only on a real change, avoiding redundant binding updates.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (_isEditing != value)
            {
                _isEditing = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditing)));
            }
        }
    }

    public string EditFirstName
    {
        get => _editFirstName;
        set
        {
            _editFirstName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditFirstName)));
        }
    }

    public string EditLastName
    {
        get => _editLastName;
        set
        {
            _editLastName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditLastName)));
        }
    }

    public string EditEmail
    {
        get => _editEmail;
        set
        {
            _editEmail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditEmail)));
        }
    }

    public string EditPhone
    {
        get => _editPhone;
        set
        {
            _editPhone = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditPhone)));
        }
    }

    /// <summary>
    /// Whether this contact can be deleted (only non-support contacts with a ContactId can be deleted).
    /// </summary>
    public bool CanDelete => Contact.ContactId.HasValue && !Contact.IsSupportEmployee;

    /// <summary>
    /// Whether this contact can be edited (only non-support contacts with a ContactId can be edited).
    /// </summary>
    public bool CanEdit => Contact.ContactId.HasValue && !Contact.IsSupportEmployee;

    public void BeginEdit()
    {
        // Edit fields are loaded from the contact, null becoming empty, so CancelEdit just
        // discards them with no restore.
        EditFirstName = Contact.FirstName ?? string.Empty;
        EditLastName = Contact.LastName ?? string.Empty;
        EditEmail = Contact.Email ?? string.Empty;
        EditPhone = Contact.Phone ?? string.Empty;
        IsEditing = true;
    }

    public void CancelEdit()
    {
        IsEditing = false;
    }

    public void ApplyEdit()
    {
        // Values are trimmed and written into the shared Contact object only on apply.
        Contact.FirstName = EditFirstName.Trim();
        Contact.LastName = EditLastName.Trim();
        Contact.Email = EditEmail.Trim();
        Contact.Phone = EditPhone.Trim();
        IsEditing = false;

        // Notify so the DisplayLabel in the grid refreshes
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contact)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
