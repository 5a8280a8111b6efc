/*
 * Holds one entry of a bindable selection list: its text, value, visibility, enabled and checked
 * state, and an optional typed-in value. Setters that raise PropertyChanged pass literal property
 * names, and derived properties such as IsShown are announced by the setters they depend on.
 * SpecificValue and SpecificValueNumber are two views of the same value: each setter writes both
 * backing fields, so text and number stay in step whichever one the UI edits.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace AlveTro.Common.Models
{

    public class SelectionListItem : INotifyPropertyChanged
    {

        // Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        private void FirePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a bound view sees only the value
        /// present when it first reads them.
        /// </summary>
        public string ItemText { get; set; } = string.Empty;
        public string ItemValue { get; set; } = string.Empty;
        public string ItemDescription { get; set; } = string.Empty;
        public int ItemIndex { get; set; }
        public int PadLeftZeros { get; set; }
        public string AltItemText { get; set; }

        private string displayText;
        public string DisplayText
        {
            get { return displayText; }
            set
            {
                if (displayText == value)
                    return;
                displayText = value;
                this.FirePropertyChanged("DisplayText");
            }
        }

        /// <summary>
        /// Falls back to ItemText when DisplayText is null or empty; for example, DisplayText ""
        /// and ItemText "Red" give "Red".
        /// </summary>
        public string ShownText
        {
            get
            {
                if (!string.IsNullOrEmpty(this.DisplayText))
                    return this.DisplayText;
                return ItemText;
            }
        }

        public bool AltItemTextAfter { get; set; }
        public string FieldName { get; set; }
        public bool IsMainTableField
        {
            get
            {
                if (this.FieldName == null) return false;
                if (string.IsNullOrEmpty(this.FieldName)) return false;
                return true;
            }
        }
        private bool itemIsVisible = true;
        public bool ItemIsVisible
        {
            get { return itemIsVisible; }
            // There is no equality check here, so assigning the current value still notifies;
            // IsShown is announced too because it is computed from this flag.
            set
            {
                itemIsVisible = value;
                FirePropertyChanged("ItemIsVisible");
                FirePropertyChanged("IsShown");
            }
        }

        private bool hiddenByParent;
        public bool HiddenByParent
        {
            get { return hiddenByParent; }
            set
            {
                if (hiddenByParent == value)
                    return;
                hiddenByParent = value;
                FirePropertyChanged("HiddenByParent");
                FirePropertyChanged("IsShown");
            }
        }

        /// <summary>
        /// Shown only when visible and not hidden by a parent; ItemIsVisible true with
        /// HiddenByParent true gives false.
        /// </summary>
        public bool IsShown
        {
            get { return itemIsVisible && !this.hiddenByParent; }
        }
        private bool itemIsEnabled = true;
        public bool ItemIsEnabled
        {
            get { return itemIsEnabled; }
            set
            {
                itemIsEnabled = value;
                FirePropertyChanged("ItemIsEnabled");
            }
        }

        private string _ItemToolTip = string.Empty;
        public string ItemToolTip
        {
            get
            {
                return _ItemToolTip;
            }
            set
            {
                _ItemToolTip = value;
                FirePropertyChanged("ItemToolTip");
            }
        }

        private Visibility _SpecificValueVisibility = Visibility.Collapsed;
        public Visibility SpecificValueVisibility
        {
            get
            {
                return _SpecificValueVisibility;
            }
            set
            {
                _SpecificValueVisibility = value;
                FirePropertyChanged("SpecificValueVisibility");
            }
        }

        public string SpecificValueMask { get; set; } = "C2";

        private string _SpecificValue = string.Empty;
        public string SpecificValue
        {
            get
            {
                return _SpecificValue;
            }
            // The text is stored and parsed, and both notifications fire before the mandatory
            // check. So when ItemChecked is true, an empty value is already stored by the time the
            // exception is thrown; a null ItemChecked counts as unchecked.
            set
            {
                _SpecificValue = value;
                _specificValueNumber = ParseNumber(value);
                FirePropertyChanged("SpecificValue");
                FirePropertyChanged("SpecificValueNumber");

                if (string.IsNullOrEmpty(_SpecificValue) && (_ItemChecked ?? false))
                    throw new ApplicationException("Value is Mandatory");
            }
        }

        private decimal? _specificValueNumber;
        public decimal? SpecificValueNumber
        {
            get { return _specificValueNumber; }
            // Unlike the SpecificValue setter, this runs no mandatory check, so null clears the
            // text without throwing; 3.14159 becomes "3.1416" in en-US.
            set
            {
                _specificValueNumber = value;
                // This writes the backing field directly so the text is not parsed back. It is
                // formatted with the current culture and at most four decimals, matching the
                // culture ParseNumber reads with.
                _SpecificValue = value?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;
                FirePropertyChanged("SpecificValueNumber");
                FirePropertyChanged("SpecificValue");
            }
        }

        private static decimal? ParseNumber(string? text)
        {
            // Blank text and text that fails to parse both give null. NumberStyles.Any admits
            // currency symbols, group separators and signs, so "$1,234.50" in en-US gives 1234.50.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var n) ? n : null;
        }

        private bool? _ItemChecked;
        public bool? ItemChecked
        {
            get { return _ItemChecked; }
            set
            {
                _ItemChecked = value;
                FirePropertyChanged("ItemChecked");
            }
        }
        /// <summary>
        /// Read by SelectionValueEntryPolicy.Decide to tell wildcard and manual entries apart from
        /// ordinary ones.
        /// </summary>
        public SpecialItemType SpecialItemType { get; set; }
    }

}
