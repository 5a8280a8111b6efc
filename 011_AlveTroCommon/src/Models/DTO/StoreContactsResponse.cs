/*
 * Returns a store's contacts as bindable options. Each contact setter goes through one Set helper,
 * which ignores equal values, stores the new one, and raises PropertyChanged for that property. It
 * also raises the event for DisplayName and HasNoEmail when one of their inputs changes. The two
 * selection flags are ignored by both Newtonsoft and System.Text.Json, so selection state is never
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    public class StoreContactsResponse
    {
        public List<IssueContactOption> Contacts { get; set; } = new List<IssueContactOption>();
    }

    /// <summary>
    /// Contact entry for selection lists; it implements INotifyPropertyChanged so bound views
    /// refresh when any field changes.
    /// </summary>
    public class IssueContactOption : INotifyPropertyChanged
    {
        private int? _contactId;
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _phone;
        private bool _isPrimaryContact;
        private bool _isSupportEmployee;
        private bool _isDeleted;
        private bool _isSelected;
        private bool _isSelectedAsPrimary;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values return early, so setting FirstName to its current value raises no event
            // at all.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // DisplayName has no setter, so it is announced whenever FirstName, LastName or
            // IsSupportEmployee changes.
            if (propertyName == nameof(FirstName) || propertyName == nameof(LastName) || propertyName == nameof(IsSupportEmployee))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            // HasNoEmail depends on Email and IsSupportEmployee, so a change to either also
            // notifies it.
            if (propertyName == nameof(Email) || propertyName == nameof(IsSupportEmployee))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoEmail)));
        }

        public int? ContactId { get => _contactId; set => Set(ref _contactId, value); }
        public string FirstName { get => _firstName; set => Set(ref _firstName, value); }
        public string LastName { get => _lastName; set => Set(ref _lastName, value); }
        public string Email { get => _email; set => Set(ref _email, value); }
        public string Phone { get => _phone; set => Set(ref _phone, value); }
        public bool IsPrimaryContact { get => _isPrimaryContact; set => Set(ref _isPrimaryContact, value); }
        public bool IsSupportEmployee { get => _isSupportEmployee; set => Set(ref _isSupportEmployee, value); }
        public bool IsDeleted { get => _isDeleted; set => Set(ref _isDeleted, value); }

        /// <summary>
        /// Both serializers skip the selection flags, so they are never written to or read from
        /// JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSelectedAsPrimary { get => _isSelectedAsPrimary; set => Set(ref _isSelectedAsPrimary, value); }

        public string DisplayName
        {
            get
            {
                // Trim removes the separating space when a part is missing: FirstName "Ann" with a
                // null LastName gives "Ann", and both null give an empty string.
                var name = $"{FirstName} {LastName}".Trim();
                // Support employees get a "[Support] " prefix, for example "[Support] Ann Lee".
                return IsSupportEmployee ? $"[Support] {name}" : name;
            }
        }

        /// <summary>
        /// True when this contact has no email address and is not a support employee.
        /// </summary>
        public bool HasNoEmail => !IsSupportEmployee && string.IsNullOrWhiteSpace(Email);
    }
}
