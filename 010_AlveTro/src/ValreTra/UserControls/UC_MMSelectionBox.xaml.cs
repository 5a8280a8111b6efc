/*
 * Shows a WPF list of SelectionListItem entries whose ItemChecked is tri-state: true means
 * included, null means excluded (set by right click where excludes are allowed) and false means
 * unchecked. A mouse-down on an item's checkbox toggles its state and applies the wildcard and
 * default-item rules. It then reconciles the value-entry boxes through ApplyValueEntryState and
 * raises OnMMSelectionBoxChanged. A Shift mouse-up fills a range that starts at the last plain
 * click. Letters and digits typed while the list is active build a prefix that scrolls to the
 * first matching shown item, and a 500 ms timer clears that prefix. ListBoxDetail must be assigned
 * first, because most members read its fields and its item collection.
 */
using DevExpress.Xpf.Bars;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlveTro.ValreTra.UserControls
{
    /// <summary>
    /// Interaction logic for UC_MMSelectionBox.xaml
    /// </summary>
    public partial class UC_MMSelectionBox : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Decides what ChangeVisibility does next: true means the next caption click hides
        /// unchecked items, false means it reveals hidden ones; ShowAllItems sets it back to true.
        /// </summary>
        private bool _AllItemsVisible = true;
        /// <summary>
        /// Type-ahead prefix built by UserControl_KeyDown and emptied by TimerTick, by the pointer
        /// leaving and by focus loss.
        /// </summary>
        private string _KeyQueue = string.Empty;
        /// <summary>
        /// Interval is 500 ms. Elapsed is raised on a thread-pool thread, and TimerTick touches
        /// only the prefix string, never a UI element.
        /// </summary>
        private readonly Timer _KeyTimer = new(500.0);

        private SelectionBoxDetail _ListBoxDetail;
        private System.Collections.ObjectModel.ObservableCollection<SelectionListItem> _ListBoxItems;
        private Visibility _headerVisible;
        /// <summary>
        /// Text of the item last clicked without the Shift-range path; it anchors the Shift-click
        /// range in listbox1_PreviewMouseUp and is cleared once that range reaches its far end.
        /// </summary>
        private string FirstSelectionListItemClickedText;

        /// <summary>
        /// Set by ApplyValueEntryState while a value box is shown, so typed keys reach that box
        /// instead of the type-ahead search.
        /// </summary>
        private bool ignoreKeyPress = false;

        /// <summary>
        /// First item of the manual special type, or null when there is none or no items are
        /// loaded.
        /// </summary>
        private SelectionListItem? ManualItem =>
            _ListBoxItems?.FirstOrDefault(x => x.SpecialItemType == SpecialItemType.Manual);

        /// <summary>
        /// Clears every check through the detail, hides txtAmount and resets the manual value to
        /// "0.00". It then scrolls to the item the detail still reports as single selected, or else
        /// to the first item.
        /// </summary>
        public void DeselectAll()
        {
            ListBoxDetail.DeselectAll();
            txtAmount.Visibility = Visibility.Collapsed;
            ResetManualEntry();

            if (null != ListBoxDetail.SingleSelectedItem)
                Items.ScrollIntoView(ListBoxDetail.SingleSelectedItem);
            else if (null != _ListBoxItems && _ListBoxItems.Count > 0)
                Items.ScrollIntoView(_ListBoxItems.First());
        }

        /// <summary>
        /// The getter refreshes SpecificValue and SelectedItemValue from the live items and the
        /// text box before returning. SelectedItemValue is the text of the first item with
        /// ItemChecked true, and excluded (null) items never count. Example: items A (null), B
        /// (true), C (true) give "B"; with none true it is empty.
        /// </summary>
        public SelectionBoxDetail ListBoxDetail
        {
            get
            {
                // When a manual entry is checked, read
                // <see cref="SelectionListItem.SpecificValue"/>; otherwise <c>txtAmount.Text</c>.
                var manualItem = ManualItem;
                _ListBoxDetail.SpecificValue = manualItem is { ItemChecked: true }
                    ? manualItem.SpecificValue
                    : txtAmount.Text;

                _ListBoxDetail.SelectedItemValue = _ListBoxItems
                    .Where(lbi => lbi.ItemChecked == true)
                    .Select(lbi => lbi.ItemText)
                    .FirstOrDefault() ?? string.Empty;
                return _ListBoxDetail;
            }
            set
            {
                _ListBoxDetail = value;
                // Making the detail the DataContext lets the XAML bindings read its title, amount
                // and items.
                DataContext = _ListBoxDetail;
                // The detail's collection is shared by reference, so check changes made here also
                // show through the detail.
                _ListBoxItems = value.SelectionListItems;

                _ListBoxDetail.SelectedItemValue = _ListBoxItems
                    .Where(lbi => lbi.ItemChecked == true)
                    .Select(lbi => lbi.ItemText)
                    .FirstOrDefault() ?? string.Empty;
            }
        }

        /// <summary>
        /// Raised at the end of each handled checkbox mouse-down, carrying the selected value and
        /// this control's Name.
        /// </summary>
        public event EventHandler<SelectionBoxChangedEventArgs> OnMMSelectionBoxChanged;

        // Raised when the user picks a taxonomy column format.
        public event EventHandler<TaxonomyDisplayFormat> TaxonomyDisplayFormatRequested;

        // Owner supplies the current format; null hides the menu.
        public void ConfigureTaxonomyMenu(TaxonomyDisplayFormat? format)
        {
            TaxonomyMenuButton.Visibility = format.HasValue
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!format.HasValue)
            {
                return;
            }

            // Each BarCheckItem is matched by comparing its string Tag with the enum member name;
            // items whose tag differs are unchecked.
            if (BarManager.GetDXContextMenu(TaxonomyMenuButton) is PopupMenu menu)
            {
                foreach (var item in menu.Items.OfType<BarCheckItem>())
                {
                    item.IsChecked = (item.Tag as string) == format.Value.ToString();
                }
            }
        }

        private void TaxonomyFormat_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Tags that are not strings, or that do not parse to a TaxonomyDisplayFormat, are
            // ignored and raise nothing; Enum.TryParse also accepts numeric strings.
            if (e.Item.Tag is string tag
                && Enum.TryParse<TaxonomyDisplayFormat>(tag, out var chosen))
            {
                TaxonomyDisplayFormatRequested?.Invoke(this, chosen);
            }
        }

        public int WidthFactor { get; set; } = 1;

        /// <summary>
        /// Reads the caption text shown on screen but writes the detail's ListBoxTitle, raising
        /// this control's PropertyChanged under that name; the setter needs ListBoxDetail to be
        /// set.
        /// </summary>
        public string HeaderText
        {
            get
            {
                return Caption.Text;
            }
            set
            {
                _ListBoxDetail.ListBoxTitle = value;
                NotifyPropertyChanged("ListBoxTitle");
            }
        }

        /// <summary>
        /// Stores the value and also pushes it straight to the group box's title visibility.
        /// </summary>
        public Visibility HeaderVisible
        {
            get
            {
                return _headerVisible;
            }
            set
            {
                _headerVisible = value;
                GroupBox1.TitleVisibility = value;
                NotifyPropertyChanged("HeaderVisible");
            }
        }

        /// <summary>
        /// Passes straight through to the detail, so ListBoxDetail must be set before this is used.
        /// </summary>
        public string Amount
        {
            get
            {
                return _ListBoxDetail.Amount;
            }
            set
            {
                _ListBoxDetail.Amount = value;
            }
        }

        public UC_MMSelectionBox()
        {
            InitializeComponent();
            // Elapsed only clears the prefix. The timer stays off until the pointer enters the
            // list or a key is accepted.
            _KeyTimer.Elapsed += (_, __) => TimerTick();
            _KeyTimer.Enabled = false;
            KeyDown += new KeyEventHandler(UserControl_KeyDown);
        }

        /// <summary>
        /// Writes to the box that is active for the current state and makes it visible. When the
        /// manual item is not checked, txtAmount is shown even if no wildcard is checked.
        /// </summary>
        public void SetAmount(string inAmount)
        {
            // When the manual item is checked the value lives in its SpecificValue;
            // otherwise it goes to txtAmount.
            var manualItem = ManualItem;
            if (manualItem is { ItemChecked: true })
            {
                manualItem.SpecificValue = inAmount;
                manualItem.SpecificValueVisibility = Visibility.Visible;
            }
            else
            {
                txtAmount.Visibility = Visibility.Visible;
                txtAmount.Text = inAmount;
            }
        }

        // Hides the manual item's value box without touching its value.
        private void HideManualEntry()
        {
            if (ManualItem is { } manualItem)
                manualItem.SpecificValueVisibility = Visibility.Collapsed;
        }

        // Hides the manual item's value box and resets its value.
        private void ResetManualEntry()
        {
            if (ManualItem is { } manualItem)
            {
                manualItem.SpecificValueVisibility = Visibility.Collapsed;
                // Because ApplyValueEntryState seeds only an empty value, this "0.00" survives a
                // later re-check of the manual item.
                manualItem.SpecificValue = "0.00";
            }
        }

        // Reconciles value-entry state with the checked items:
        // - Wildcard checked  -> txtAmount visible, manual item's value box hidden.
        // - Manual checked    -> manual item's value box visible, txtAmount hidden.
        // - Otherwise         -> both hidden, key search enabled.
        private void ApplyValueEntryState()
        {
            // Decide is given the whole item list and returns the mode plus a seed value for an
            // empty box.
            var decision = SelectionValueEntryPolicy.Decide(_ListBoxItems);
            var manualItem = ManualItem;

            switch (decision.Mode)
            {
                case SelectionValueEntryMode.Wildcard:
                    HideManualEntry();
                    // Existing text is kept and the seed fills only an empty box, so a value typed
                    // earlier survives a re-check of the wildcard.
                    if (string.IsNullOrEmpty(txtAmount.Text))
                        txtAmount.Text = decision.SeedValue;
                    ignoreKeyPress = true;
                    txtAmount.Visibility = Visibility.Visible;
                    break;

                case SelectionValueEntryMode.Manual:
                    txtAmount.Visibility = Visibility.Collapsed;
                    ignoreKeyPress = true;
                    if (manualItem != null)
                    {
                        if (string.IsNullOrEmpty(manualItem.SpecificValue))
                            manualItem.SpecificValue = decision.SeedValue; // seeds ONLY an empty value
                        manualItem.SpecificValueVisibility = Visibility.Visible;
                        // Brings the newly shown value box into view.
                        Items.ScrollIntoView(manualItem);
                    }
                    break;

                default:
                    HideManualEntry();
                    ignoreKeyPress = false;
                    txtAmount.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Counts included (true) and excluded (null) items together; only unchecked items are left
        /// out. Example: states true, null, false, true give 3.
        /// </summary>
        private int TotalSelectedItems()
        {
            return _ListBoxItems.Where(nnn => nnn.ItemChecked == null).Count() + _ListBoxItems.Where(nnn => nnn.ItemChecked == true).Count();
        }

        /// <summary>
        /// Toggle fired by a caption click. In multi-select mode the first click hides every
        /// unchecked item, leaving included and excluded ones, and the next click reveals every
        /// hidden item. In single-select mode nothing is hidden and the flag returns to true.
        /// </summary>
        public void ChangeVisibility(object sender, MouseButtonEventArgs e)
        {
            if (_ListBoxDetail.SelectionCanMultiple)
            {
                if (_AllItemsVisible)
                {
                    foreach (SelectionListItem item in _ListBoxItems.Where(nnn => nnn.ItemChecked == false))
                    {
                        item.ItemIsVisible = false;
                    }
                }
                else
                {
                    foreach (SelectionListItem item in _ListBoxItems.Where(x => x.ItemIsVisible == false))
                    {
                        item.ItemIsVisible = true;
                    }
                }
                _AllItemsVisible = !_AllItemsVisible;
            }
            else
            {
                _AllItemsVisible = true;
            }
            return;
        }

        /// <summary>
        /// First looks among main-table items for a FieldName that equals Value after trimming,
        /// ignoring case. If none matches, it takes the first item whose trimmed ItemText equals
        /// Value exactly, case included. Example: " price " matches FieldName "Price" but would not
        /// match ItemText "Price". Nothing happens when no items are loaded or nothing matches.
        /// </summary>
        public void ScrollToValue(string Value)
        {
            if (null != _ListBoxItems)
            {
                SelectionListItem? itemToScroll = null;
                List<SelectionListItem> itemsOnMainTable = _ListBoxItems.Where(x => x.IsMainTableField == true).ToList();
                if (itemsOnMainTable.Count > 0)
                {
                    itemToScroll = itemsOnMainTable.Where(x =>
                                                                    x.FieldName.Trim().Equals(Value.Trim(), System.StringComparison.OrdinalIgnoreCase))
                                            .FirstOrDefault();
                }
                if (null == itemToScroll)
                {
                    itemToScroll = _ListBoxItems.Where(items => items.ItemText.Trim() == Value.Trim()).FirstOrDefault();
                }
                if (null != itemToScroll)
                {
                    Items.ScrollIntoView(itemToScroll);
                }
            }
        }

        private void TimerTick()
        {
            _KeyQueue = string.Empty;
        }

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A click on the caption toggles which items are visible.
        /// </summary>
        private void Caption_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ChangeVisibility(sender, e);
        }

        /// <summary>
        /// Completes a Shift-click range in multi-select mode; any other click in this path only
        /// records the clicked item as the anchor for a later range.
        /// </summary>
        private void listbox1_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is CheckBox checkbox)
            {
                if (checkbox.DataContext is SelectionListItem listboxitem)
                {
                    if (IsShiftPressed && _ListBoxDetail.SelectionCanMultiple)
                    {
                        var itemText = listboxitem.ItemText;
                        var started = false;
                        // The left button fills the range with included (true) and turns excluded
                        // items outside it into included. Any other button fills with excluded
                        // (null) and turns included items outside into excluded.
                        bool? firstClickSettings = e.ChangedButton == MouseButton.Left ? true : null;
                        bool? secondClickSettings = e.ChangedButton == MouseButton.Left ? null : true;
                        foreach (var item in _ListBoxItems)
                        {
                            // The anchor and the clicked item, found by case-insensitive text, are
                            // the two ends of the range. Whichever comes first in list order opens
                            // the range and the other closes it, also taking the fill state. The
                            // anchor is then cleared, so the next range needs a new plain click.
                            // With no anchor no range opens, but the rule outside the range still
                            // runs on every item.
                            if (FirstSelectionListItemClickedText != null && (item.ItemText.Equals(FirstSelectionListItemClickedText, System.StringComparison.OrdinalIgnoreCase) || item.ItemText.Equals(itemText, System.StringComparison.OrdinalIgnoreCase)))
                            {
                                if (!started)
                                    started = true;
                                else
                                {
                                    item.ItemChecked = firstClickSettings;
                                    started = false;
                                    FirstSelectionListItemClickedText = null;
                                }
                            }

                            if (started)
                            {
                                // Inside the range, items hidden by a parent keep their current
                                // state.
                                if (!item.HiddenByParent)
                                    item.ItemChecked = firstClickSettings;
                            }
                            else
                            {
                                // Outside the range only items in the opposite checked state are
                                // switched; unchecked (false) items stay as they are.
                                if (item.ItemChecked.HasValue && item.ItemChecked == secondClickSettings)
                                    item.ItemChecked = firstClickSettings;
                            }
                        }
                    }
                    else
                    {
                        FirstSelectionListItemClickedText = listboxitem.ItemText;
                    }
                }
            }
        }

        /// <summary>
        /// Unchecks only the first item of the given special type, if there is one.
        /// </summary>
        private void DeselectSpecialItemType(SpecialItemType specialItemType)
        {
            SelectionListItem? itemToDeselect = _ListBoxItems.Where(x => x.SpecialItemType == specialItemType).FirstOrDefault();
            if (itemToDeselect != null)
            {
                itemToDeselect.ItemChecked = false;
            }
        }

        /// <summary>
        /// Main selection handler; the order of its steps is toggle, wildcard rule, default-item
        /// rule, value-box reconcile, then event.
        /// </summary>
        private void listbox1_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is CheckBox checkbox)
            {
                if (checkbox.DataContext is SelectionListItem listboxitem)
                {
                    // Reading ListBoxDetail at the end of this handler replaces this value,
                    // because the getter recomputes it from the first included item.
                    _ListBoxDetail.SelectedItemValue = listboxitem.ItemText;
                    // Toggles between included and unchecked when the left button is down, when
                    // excludes are not allowed, when the clicked item is the default item
                    // (DefaultSelectedItem is an index into the list) or when the box is
                    // single-select. Otherwise a right-button press toggles between excluded and
                    // unchecked.
                    if (e.LeftButton == MouseButtonState.Pressed || !_ListBoxDetail.SelectionAllowExclude || listboxitem.ItemText == _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemText || _ListBoxDetail.SelectionCanMultiple == false)
                    {
                        if (checkbox.IsChecked != true)
                        {
                            checkbox.IsChecked = true;
                            // Including an item turns every excluded item into included, so no
                            // excluded item remains after this step.
                            foreach (SelectionListItem item in _ListBoxItems.Where(nnn => nnn.ItemChecked == null))
                            {
                                item.ItemChecked = true;
                            }
                        }
                        else
                        {
                            checkbox.IsChecked = false;
                        }
                        // Checking the wildcard unchecks every other included item. A click on any
                        // non-wildcard item unchecks the wildcard, whatever state the click leaves
                        // that item in.
                        if (listboxitem.SpecialItemType == SpecialItemType.WildCard)
                        {
                            if (listboxitem.ItemChecked == true)
                            {
                                foreach (SelectionListItem li in _ListBoxItems.Where(x => x.ItemChecked == true && x.SpecialItemType != SpecialItemType.WildCard))
                                {
                                    li.ItemChecked = false;
                                }
                            }
                        }
                        else
                        {
                            DeselectSpecialItemType(SpecialItemType.WildCard);
                        }
                        e.Handled = true;
                    }
                    else if (e.RightButton == MouseButtonState.Pressed)
                    {
                        if (checkbox.IsChecked != null)
                        {
                            checkbox.IsChecked = null;
                            // Excluding an item turns every included item into excluded; a right
                            // click on an already excluded item unchecks it.
                            foreach (SelectionListItem item in _ListBoxItems.Where(nnn => nnn.ItemChecked == true))
                            {
                                item.ItemChecked = null;
                            }
                        }
                        else
                        {
                            checkbox.IsChecked = false;
                        }
                        // When the wildcard ends up excluded, other included items are unchecked;
                        // any other state of the wildcard after a right click unchecks it.
                        if (listboxitem.SpecialItemType == SpecialItemType.WildCard)
                        {
                            if (listboxitem.ItemChecked == null)
                            {
                                foreach (SelectionListItem li in _ListBoxItems.Where(x => x.ItemChecked == true && x.SpecialItemType != SpecialItemType.WildCard))
                                {
                                    li.ItemChecked = false;
                                }
                            }
                            else
                            {
                                DeselectSpecialItemType(SpecialItemType.WildCard);
                            }
                        }
                        e.Handled = true;
                    }
                    // Default-item rules, run after the toggle. In multi-select mode a click on
                    // the default item unchecks all others and includes only the default. If
                    // nothing is included or excluded, the default is included, or the item after
                    // it when the default is hidden. Otherwise the default is unchecked. Example:
                    // default index 0 hidden and nothing checked, so index 1 is checked.
                    if (_ListBoxDetail.SelectionCanMultiple)
                    {
                        if (listboxitem.ItemText == _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemText)
                        {
                            foreach (SelectionListItem item in _ListBoxItems.Where(nnn => nnn.ItemChecked != false))
                            {
                                item.ItemChecked = false;
                            }
                            _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemChecked = true;
                        }
                        else if (TotalSelectedItems() == 0)
                        {
                            if (!_ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemIsVisible)
                            {
                                _ListBoxItems[_ListBoxDetail.DefaultSelectedItem + 1].ItemChecked = true;
                            }
                            else
                            {
                                _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemChecked = true;
                            }
                        }
                        else
                        {
                            _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemChecked = false;
                        }
                    }
                    else
                    {
                        // Single-select: an empty selection falls back to the default item.
                        // Otherwise every checked or excluded item whose text differs from the
                        // clicked one is unchecked.
                        if (TotalSelectedItems() == 0)
                        {
                            _ListBoxItems[_ListBoxDetail.DefaultSelectedItem].ItemChecked = true;
                        }
                        else
                        {
                            foreach (SelectionListItem item in _ListBoxItems.Where(nnn => nnn.ItemChecked != false))
                            {
                                if (item.ItemText != listboxitem.ItemText)
                                {
                                    item.ItemChecked = false;
                                }
                            }
                        }
                    }
                    // The boxes are reconciled before the event, so the values seeded here are the
                    // ones ListBoxDetail returns to listeners.
                    ApplyValueEntryState();
                    // The event value is the first included item's text, or empty when only
                    // excluded or no items remain.
                    OnMMSelectionBoxChanged?.Invoke(this, new SelectionBoxChangedEventArgs(ListBoxDetail.SelectedItemValue, Name));
                }
            }
        }

        /// <summary>
        /// Entering the list starts the timer and takes keyboard focus, so type-ahead works without
        /// a prior click.
        /// </summary>
        private void Items_MouseEnter(object sender, MouseEventArgs e)
        {
            _KeyTimer.Enabled = true;
            Items.Focus();
        }

        /// <summary>
        /// Leaving the list stops the timer and drops the prefix, so the next search starts fresh.
        /// </summary>
        private void Items_MouseLeave(object sender, MouseEventArgs e)
        {
            _KeyTimer.Enabled = false;
            _KeyQueue = string.Empty;
        }

        private bool IsShiftPressed
        {
            get
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    return true;
                return false;
            }
        }

        private bool IsCtrlPressed
        {
            get
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    return true;
                return false;
            }
        }

        private bool IsAltPressed
        {
            get
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Accepts letters, top-row and keypad digits and a set of punctuation keys, only when
        /// Shift, Ctrl and Alt are all up. Only letters and digits extend the prefix, since getChar
        /// returns empty for the rest, yet each accepted key restarts the timer and reruns the
        /// search. Example: B then 2 typed within 500 ms searches for shown text that starts with
        /// "B2", ignoring case.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (ignoreKeyPress)
                return;
            if (!((e.Key >= System.Windows.Input.Key.A && e.Key <= System.Windows.Input.Key.Z)
                || (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9)
                || (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
                || e.Key == Key.OemQuestion || e.Key == Key.OemQuotes || e.Key == Key.OemPlus
                || e.Key == Key.OemOpenBrackets || e.Key == Key.OemCloseBrackets || e.Key == Key.OemMinus
                || e.Key == Key.DeadCharProcessed || e.Key == Key.OemSemicolon || e.Key == Key.OemPeriod
                || e.Key == Key.OemComma || e.Key == Key.Add || e.Key == Key.Divide || e.Key == Key.Multiply
                || e.Key == Key.Subtract || e.Key == Key.OemBackslash || e.Key == Key.Decimal))
                return;
            if (IsShiftPressed || IsCtrlPressed || IsAltPressed)
                return;
            _KeyQueue += getChar(e);
            // Turning the timer off and on restarts the 500 ms countdown from this keystroke.
            _KeyTimer.Enabled = false;
            _KeyTimer.Enabled = true;
            if (null != _ListBoxItems)
            {
                var itemToScrollIntoView = _ListBoxItems
                            .Where(x =>
                                    x.IsShown &&
                                    x.ShownText.StartsWith(_KeyQueue, System.StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();
                // The key is marked handled only on a match; otherwise it goes on to other
                // handlers.
                if (null != itemToScrollIntoView)
                {
                    Items.ScrollIntoView(itemToScrollIntoView);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Turns the key name into a character: a letter gives its uppercase name such as "A", D5
        /// gives "5" by trimming the leading D, and NumPad7 gives "7" by taking the last character.
        /// Any other key gives an empty string.
        /// </summary>
        public string getChar(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key >= System.Windows.Input.Key.A && e.Key <= System.Windows.Input.Key.Z)
                return e.Key.ToString();
            if (e.Key >= Key.D0 && e.Key <= Key.D9)
                return e.Key.ToString().TrimStart('D');
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                var npchar = e.Key.ToString();
                return npchar.Substring(npchar.Length - 1);
            }
            return string.Empty;
        }

        /// <summary>
        /// Focus loss stops the timer and drops the prefix, so a later search starts fresh.
        /// </summary>
        private void Grid_LostFocus(object sender, RoutedEventArgs e)
        {
            _KeyTimer.Enabled = false;
            _KeyQueue = string.Empty;
        }

        /// <summary>
        /// The pointer leaving the group box also stops the timer and clears the prefix.
        /// </summary>
        private void GroupBox1_MouseLeave(object sender, MouseEventArgs e)
        {
            _KeyTimer.Enabled = false;
            _KeyQueue = string.Empty;
        }

        /// <summary>
        /// Focus leaving the list clears the prefix the same way.
        /// </summary>
        private void Items_LostFocus(object sender, RoutedEventArgs e)
        {
            _KeyTimer.Enabled = false;
            _KeyQueue = string.Empty;
        }

        /// <summary>
        /// Reveals every hidden item and resets the toggle, so the next caption click hides
        /// unchecked items again.
        /// </summary>
        public void ShowAllItems()
        {
            _AllItemsVisible = true;
            foreach (SelectionListItem item in _ListBoxItems.Where(x => x.ItemIsVisible == false))
            {
                item.ItemIsVisible = true;
            }
        }
    }
}
