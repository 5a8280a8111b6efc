/*
 * A WPF user control where the user picks an integer comparison, such as "IS = TO" or "> AND <",
 * from a selection list and types its bounds into From and To text boxes. Two parallel sets exist,
 * each pairing a selection box with its range editors, and the second set's tab is hidden at
 * construction. A chosen item runs the same switch whether it arrives through box 1's change
 * event, SetToFromSelectionText or box 2's handler: it shows only the From row for a single
 * comparison, shows both rows for a two-sided range, and hides both otherwise. Selection1 and
 * Selection2 read or write the chosen text together with both editor strings as a SelectionDetail,
 * and DeselectAll returns everything to the constructor's start state. Typed input to the editors
 * is filtered down to digits and '.'.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using AlveTro.Common;
using AlveTro.Common.Models;

namespace AlveTro.ValreTra.UserControls;

    public partial class UC_MMIntSelectionBox : UserControl
    {
        /// <summary>
        /// Every range editor is reset to this text, and FocusForEntry puts it into a blank editor
        /// before selecting its contents.
        /// </summary>
        private const string DefaultRangeValue = "0";

        public int WidthFactor { get; set; } = 2;

        /// <summary>
        /// Backing store for FieldName1; the value is only kept and returned, and no element in
        /// this class displays it.
        /// </summary>
        private string fieldName1Local { get; set; } = string.Empty;
        private string subWindowText1Local { get; set; } = string.Empty;
        private string subWindowText2Local { get; set; } = string.Empty;
        private string subWindowTooltip1Local { get; set; } = string.Empty;
        private string subWindowTooltip2Local { get; set; } = string.Empty;
        private string listBoxTitleLocal { get; set; } = string.Empty;
        /// <summary>
        /// Backing store for ListBoxShortName; the setter also copies the value into both lists'
        /// details.
        /// </summary>
        private string _listBoxShortName { get; set; } = string.Empty;

        // public constructor
        public UC_MMIntSelectionBox(string inLevelListShortName)
        {
            InitializeComponent();

            // Each box gets its own SelectionBoxDetail of the Int list type, built from the same
            // short name, so the two selections are held separately.
            var listBoxDetail = new SelectionBoxDetail(Common.Enums.MMListBoxType.Int, inLevelListShortName);
            UC_MMSelectionBox1.ListBoxDetail = listBoxDetail;

            var listBoxDetail2 = new SelectionBoxDetail(Common.Enums.MMListBoxType.Int, inLevelListShortName);
            UC_MMSelectionBox2.ListBoxDetail = listBoxDetail2;

            // Only box 1's change event is subscribed here; box 2's handler has a (string, string)
            // signature rather than sender and event args.
            UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;

            // The editors start at "0", so Selection1 and Selection2 return a numeric text even
            // before anything is typed.
            ResetRangeEditors();

            // All range rows start collapsed and appear only once a comparison is chosen or
            // SetToFromSelectionText passes a bound.
            lblRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
            BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
            BorderFrom1.Visibility = System.Windows.Visibility.Collapsed;
            lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;

            lblRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
            BorderTo2.Visibility = System.Windows.Visibility.Collapsed;
            BorderFrom2.Visibility = System.Windows.Visibility.Collapsed;
            lblRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeTo2.Visibility = System.Windows.Visibility.Collapsed;

            UC_MMSelectionBox1.HeaderVisible = System.Windows.Visibility.Collapsed;
            UC_MMSelectionBox2.HeaderVisible = System.Windows.Visibility.Collapsed;
            // With the second tab hidden, only the first selection box and its range editors are
            // shown by default.
            DXTabItem2.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ResetRangeEditors()
        {
            txtRangeFrom1.Text = DefaultRangeValue;
            txtRangeFrom2.Text = DefaultRangeValue;
            txtRangeTo1.Text = DefaultRangeValue;
            txtRangeTo2.Text = DefaultRangeValue;
        }

        private static void FocusForEntry(System.Windows.Controls.TextBox editor)
        {
            // A blank or whitespace editor gets "0" so the select-all below has a value to
            // replace, while any other text is kept as it is.
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                editor.Text = DefaultRangeValue;
            }

            // Focusing first and then selecting all means the user's first keystroke overwrites
            // the whole value.
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>
        /// Clears the list selection and the stored values of both boxes, puts all four editors
        /// back to "0" and collapses every range row. Tab visibility, headers and captions are left
        /// unchanged.
        /// </summary>
        public void DeselectAll()
        {
            UC_MMSelectionBox1.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox2.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue = String.Empty;
            UC_MMSelectionBox1.ListBoxDetail.SpecificValue = String.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue = String.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SpecificValue = String.Empty;

            ResetRangeEditors();

            lblRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
            BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
            BorderFrom1.Visibility = System.Windows.Visibility.Collapsed;
            lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;

            lblRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
            BorderTo2.Visibility = System.Windows.Visibility.Collapsed;
            BorderFrom2.Visibility = System.Windows.Visibility.Collapsed;
            lblRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
            txtRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
        }

        public string ListBoxShortName
        {
            // Reading returns only the stored value, while setting it also updates
            // LevelListShortNames on both lists.
            get { return _listBoxShortName; }
            set
            {
                _listBoxShortName = value;
                UC_MMSelectionBox1.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox2.ListBoxDetail.LevelListShortNames = value;
            }
        }
        public string FieldName1 
        {
            get { return fieldName1Local; }
            set { fieldName1Local = value; }
        }
        /// <summary>
        /// The setter also writes the text into the Caption element.
        /// </summary>
        public string ListBoxTitle
        {
            get { return listBoxTitleLocal; }
            set
            {
                listBoxTitleLocal = value;
                Caption.Text = value;
            }
        }

        /// <summary>
        /// The setter also shows the text as the first tab's header; SubWindowText2 and the tooltip
        /// properties do the same for the other tab and for the tooltips.
        /// </summary>
        public string SubWindowText1
        {
            get { return subWindowText1Local; }
            set
            {
                subWindowText1Local = value;
                DXTabItem1.Header = value;
            }
        }


        public string SubWindowText2
        {
            get { return subWindowText2Local; }
            set
            {
                subWindowText2Local = value;
                DXTabItem2.Header = value;
            }
        }

        public string SubWindowTooltip1
        {
            get { return subWindowTooltip1Local; }
            set
            {
                subWindowTooltip1Local = value;
                DXTabItem1.ToolTip = value;
            }
        }

        public string SubWindowTooltip2
        {
            get { return subWindowTooltip2Local; }
            set
            {
                subWindowTooltip2Local = value;
                DXTabItem2.ToolTip = value;
            }
        }

        // set To and From selection
        public void SetToFromSelectionText(string inSelection, string inFrom, string inTo, bool deselectDefault)
        {

            // The match ignores case through ToUpper, but the label keeps inSelection as it was
            // passed in.
            switch ((inSelection ?? string.Empty).ToUpper())
            {
                // For a single comparison the selection text becomes the From label and only the
                // From row is shown. The To row is hidden because one bound is enough.
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":

                    // These are single selection range selections
                    //       From
                    // Is = to
                    lblRangeFrom1.Text = inSelection;

                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;


                    BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    break;

                // For a two-sided range, fixed labels replace the selection text and both rows are
                // shown.
                case "> AND <":
                    // This one has both the To and From specified above

                    lblRangeFrom1.Text = "IS > THAN";
                    lblRangeTo1.Text = "IS < THAN";

                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;
                    BorderTo1.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    break;

                case ">= AND <=":
                    // These labels read "THAN", whereas the single-bound cases use "TO".
                    lblRangeFrom1.Text = "IS >= THAN";
                    lblRangeTo1.Text = "IS <= THAN";
                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;
                    BorderTo1.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    break;
                // Any other text, including null or empty, hides every range row of set 1.
                default:
                    lblRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
                    BorderFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }

            // See if we need to shut off the Equals to box

            if (!string.IsNullOrEmpty(inFrom))
            {
                // A non-empty inFrom forces the From row visible whatever the switch chose, and
                // replaces the editor's text. For example, inSelection "ANY", inFrom "5" and inTo
                // "" take the default branch, which hides everything; this block then shows From
                // with "5" while To stays hidden. An empty inFrom leaves the editor's current text
                // in place.
                lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                BorderFrom1.Visibility = System.Windows.Visibility.Visible;
                txtRangeFrom1.Text = inFrom;
            }

            if (!string.IsNullOrEmpty(inTo))
            {
                // The same override applies to the To row. A non-empty inTo shows it even for a
                // single comparison, so "IS = TO" with inTo "9" ends with both rows visible.
                lblRangeTo1.Visibility = System.Windows.Visibility.Visible;
                txtRangeTo1.Visibility = System.Windows.Visibility.Visible;
                BorderTo1.Visibility = System.Windows.Visibility.Visible;
                txtRangeTo1.Text = inTo;
            }

            // Set the Selection Boxes
            List<string> _selList = [inSelection];

            // The list selection is replaced by the single inSelection item, with deselectDefault
            // passed through. Unlike the change handler, this path never moves focus to an editor.
            UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(_selList, Common.Enums.MMListSelectionType.Replacement, deselectDefault);
        }

        // Property to get the selection
        public SelectionDetail Selection1
        {
            get
            {
                // Editor texts are read whether or not their rows are visible, so a single
                // comparison still carries the To text, which is "0" unless it was changed.
                SelectionDetail selectionDetail = new SelectionDetail
                {
                    SelectionText = UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue,
                    FromText = txtRangeFrom1.Text,
                    ToText = txtRangeTo1.Text
                };
                return selectionDetail;
            }

            set
            {
                // value must not be null because its members are read directly. Its SelectionText
                // replaces the current list selection, with deselectDefault set to true.
                List<string> _selList = [value.SelectionText];
                UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(_selList, Common.Enums.MMListSelectionType.Replacement, deselectDefault: true);

                // The texts are written after the selection, so the editors end with value's From
                // and To even if the selection step changed them. This setter sets no visibility
                // itself.
                txtRangeFrom1.Text = value.FromText;
                txtRangeTo1.Text = value.ToText;
            }
        }

        public SelectionDetail Selection2
        {
            get
            {
                SelectionDetail selectionDetail = new SelectionDetail
                {
                    SelectionText = UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue,
                    FromText = txtRangeFrom2.Text,
                    ToText = txtRangeTo2.Text
                };
                return selectionDetail;
            }

            set
            {
                // Works the same way as Selection1's setter, but against box 2 and its editors.
                List<string> _selList = [value.SelectionText];
                UC_MMSelectionBox2.ListBoxDetail.SelectItemsInList(_selList, Common.Enums.MMListSelectionType.Replacement, deselectDefault: true);

                txtRangeFrom2.Text = value.FromText;
                txtRangeTo2.Text = value.ToText;
            }
        }

        // Event information
        public void UC_MMSelectionBox2_SelectionChanged(string SelectedText, string BoxName)
        {
            // SelectedText must not be null because it is upper-cased directly, whereas box 1's
            // handler maps null to empty first. BoxName is not read.
            switch (SelectedText.ToUpper())
            {
                // This mirrors box 1's handler, acting on set 2's labels, rows and editors.
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":

                    // These are single selection range selections
                    //       From
                    // Is = to
                    lblRangeFrom2.Text = SelectedText;

                    lblRangeFrom2.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom2.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom2.Visibility = System.Windows.Visibility.Visible;

                    BorderTo2.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo2.Visibility = System.Windows.Visibility.Collapsed;

                    // Focus moves to From so the bound can be typed right away, and a blank editor
                    // gets "0" first.
                    FocusForEntry(txtRangeFrom2);
                    break;

                case "> AND <":
                    // This one has both the To and From specified above

                    lblRangeFrom2.Text = "IS > THAN";
                    lblRangeTo2.Text = "IS < THAN";

                    lblRangeFrom2.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom2.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom2.Visibility = System.Windows.Visibility.Visible;
                    BorderTo2.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo2.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo2.Visibility = System.Windows.Visibility.Visible;
                    // Focus goes to From even though both rows are shown, so the To value is
                    // entered second.
                    FocusForEntry(txtRangeFrom2);
                    break;

                case ">= AND <=":
                    lblRangeFrom2.Text = "IS >= THAN";
                    lblRangeTo2.Text = "IS <= THAN";
                    lblRangeFrom2.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom2.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom2.Visibility = System.Windows.Visibility.Visible;
                    BorderTo2.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo2.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo2.Visibility = System.Windows.Visibility.Visible;
                    FocusForEntry(txtRangeFrom2);
                    break;
                // No focus change happens here; every set 2 range row is collapsed.
                default:
                    lblRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeFrom2.Visibility = System.Windows.Visibility.Collapsed;
                    BorderTo2.Visibility = System.Windows.Visibility.Collapsed;
                    BorderFrom2.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo2.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        public void UC_MMSelectionBox1_SelectionChanged(object source, AlveTro.Common.SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            // A null SelectedText is mapped to empty, so it falls to the default branch and hides
            // the rows.
            var selectedText = selectionBoxChangedEventArgs.SelectedText;

            switch ((selectedText ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":

                    // These are single selection range selections
                    //       From
                    // Is = to
                    lblRangeFrom1.Text = selectedText;

                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;

                    // Focus moves to From only in the branches that show an editor; the default
                    // branch leaves focus where it is.
                    FocusForEntry(txtRangeFrom1);
                    break;

                case "> AND <":
                    // This one has both the To and From specified above

                    lblRangeFrom1.Text = "IS > THAN";
                    lblRangeTo1.Text = "IS < THAN";

                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;
                    BorderTo1.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    FocusForEntry(txtRangeFrom1);
                    break;

                case ">= AND <=":
                    lblRangeFrom1.Text = "IS >= THAN";
                    lblRangeTo1.Text = "IS <= THAN";
                    lblRangeFrom1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Visible;

                    BorderFrom1.Visibility = System.Windows.Visibility.Visible;
                    BorderTo1.Visibility = System.Windows.Visibility.Visible;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Visible;
                    FocusForEntry(txtRangeFrom1);
                    break;
                default:
                    lblRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    BorderTo1.Visibility = System.Windows.Visibility.Collapsed;
                    BorderFrom1.Visibility = System.Windows.Visibility.Collapsed;
                    lblRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    txtRangeTo1.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        // Private methods

        // Ensures numbers only are entered from the keyboard

        private bool IsInputValid(string value)
        {

            // Every character must be a digit or '.'. A '-', a ',' or a space fails, so negative
            // or grouped numbers can't be typed, and an empty string passes. Dots are not counted,
            // so "1..2" passes as well. For example, "12" returns true, while "1a" returns false
            // when the loop reaches 'a'.
            foreach (char c in value)
            {
                if ((!Char.IsDigit(c) && c != '.'))
                    return false;
            }

            return true;
        }

        private void txtEntry_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Selecting all on focus lets typing replace the old value, and any exception
                // raised here is caught and ignored.
                var e1 = sender as System.Windows.Controls.TextBox;
                e1?.SelectAll();
            }
            catch (Exception)
            {
            }
        }

        private void txtRangeFrom1_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // Does the same select-all for keyboard focus, and any exception is also caught
                // and ignored.
                var e1 = sender as System.Windows.Controls.TextBox;
                e1?.SelectAll();
            }
            catch (Exception)
            {
            }
        }

        private void DoPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled when the text fails IsInputValid stops those characters
            // from reaching the text box, while valid text passes with Handled set to false.
            e.Handled = !IsInputValid(e.Text);
            base.OnPreviewTextInput(e);
        }
    }
