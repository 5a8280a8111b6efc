/*
 * Models one node of a check-box tree for choosing what to back up or restore, with three-state
 * checking that flows in both directions. Setting IsChecked pushes the value down to the node's
 * enabled children, then asks the parent to recompute its own state, and that repeats up to the
 * root. The per-node _isUpdating flag keeps the downward walk and the upward walk from feeding
 * back into each other. Disabled children are left out of both walks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels
{
    public class BackupTreeNodeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means indeterminate: some enabled children are checked and some are not.
        /// </summary>
        private bool? _isChecked = true;
        private bool _isExpanded = true;
        private bool _isEnabled = true;
        /// <summary>
        /// Set while this node is pushing state down or recomputing from its children. A child's
        /// call back into RecalculateFromChildren on this node then returns at once instead of
        /// overwriting the state being pushed.
        /// </summary>
        private bool _isUpdating;

        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string DisabledSuffix { get; set; } = "(none exist)";
        public string DisplayText => _isEnabled
            ? (string.IsNullOrEmpty(Description) ? Name : $"{Name}  {Description}")
            : $"{Name}  {DisabledSuffix}";

        public ObservableCollection<BackupTreeNodeViewModel> Children { get; } = new();

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value || _isUpdating) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                _isUpdating = true;
                try
                {
                    // A null value is never pushed down, so only true or false reach the children.
                    // Each child's setter cascades further down. Its call to recalculate this node
                    // is ignored because _isUpdating is set here.
                    if (value.HasValue && Children.Count > 0)
                    {
                        foreach (var child in Children)
                        {
                            if (child.IsEnabled)
                                child.IsChecked = value.Value;
                        }
                    }
                    // Runs after every child is updated, so the parent sees the final state of
                    // this subtree.
                    Parent?.RecalculateFromChildren();
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                // The field is written directly rather than through the IsChecked setter, so
                // children and parent are not touched. Both change events are raised so that
                // bindings refresh.
                if (!value)
                {
                    // Auto-uncheck when disabled
                    _isChecked = false;
                }
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public BackupTreeNodeViewModel? Parent { get; set; }
        public BackupRestoreSectionType? SectionType { get; set; }
        public string? ItemKey { get; set; }

        public BackupTreeNodeViewModel AddChild(BackupTreeNodeViewModel child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }

        public BackupTreeNodeViewModel AddChild(
            string name,
            string? description = null,
            BackupRestoreSectionType? sectionType = null,
            string? itemKey = null,
            bool isEnabled = true)
        {
            // Inside the initializer IsEnabled runs first, so a disabled child already has
            // _isChecked false and the following IsChecked = false does nothing. Parent is still
            // unset, so no recalculation reaches this node.
            var child = new BackupTreeNodeViewModel
            {
                Name = name,
                Description = description,
                SectionType = sectionType,
                ItemKey = itemKey,
                IsEnabled = isEnabled,
                IsChecked = isEnabled, // enabled children start checked, disabled start unchecked
                IsExpanded = false
            };
            return AddChild(child);
        }

        private void RecalculateFromChildren()
        {
            if (_isUpdating || Children.Count == 0) return;

            _isUpdating = true;
            try
            {
                // Only count enabled children for check state calculation
                var enabledChildren = Children.Where(c => c.IsEnabled).ToList();

                bool? newState;
                // Example: enabled children holding true and false give null. If all enabled
                // children are true the result is true, whatever the disabled ones hold.
                if (enabledChildren.Count == 0)
                    newState = false; // No selectable children — nothing is checked
                else if (enabledChildren.All(c => c.IsChecked == true))
                    newState = true;
                else if (enabledChildren.All(c => c.IsChecked == false))
                    newState = false;
                else
                    newState = null;

                // Written to the field rather than through the setter, so the new state is not
                // pushed back down onto the children.
                _isChecked = newState;
                OnPropertyChanged(nameof(IsChecked));

                Parent?.RecalculateFromChildren();
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Returns the selected ItemKeys from checked child nodes. Returns null if the node is fully checked (all items).
        /// </summary>
        public List<string>? GetSelectedItemKeys()
        {
            // In the indeterminate case only direct children are examined, and those without an
            // ItemKey are skipped. Keys under a partially checked child are therefore not
            // collected.
            if (IsChecked == true) return null; // All items under this node
            if (IsChecked == false) return new List<string>(); // Nothing selected
            // Indeterminate — return checked children's keys
            return Children.Where(c => c.IsChecked == true && c.ItemKey != null)
                .Select(c => c.ItemKey!).ToList();
        }

        /// <summary>
        /// Recurses only through indeterminate nodes. A false node ends the search, and a true node
        /// answers yes without looking further.
        /// </summary>
        public bool HasAnyChecked => IsChecked == true || (IsChecked == null && Children.Any(c => c.HasAnyChecked));

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
