/*
 * Lets the user pick a comparison operator such as "IS > THAN" or "> AND <" in one of two list
 * boxes, then shows the From and To number editors that operator needs. The constructor gives both
 * list boxes the same list type and short name. It applies a display mask and limits by type to
 * the first editor pair only, and collapses every range row and the second tab. Operator changes
 * come from the first box's event, from UC_MMSelectionBox2_SelectionChanged for the second box, or
 * from SetToFromSelectionText, and each one toggles which editors are visible. Selection1 and
 * Selection2 read values out as invariant number strings through EditorValue, and values come in
 * through SetRangeValue, which accepts invariant or culture-formatted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Enums;

namespace AlveTro.ValreTra.UserControls
{
    /// <summary>
    /// Interaction logic for UC_MMCostSelectionBox.xaml
    /// </summary>
    public partial class UC_MMCostSelectionBox : UserControl
    {
        #region Constructor
        /// <summary>
        /// Zero is used in three places: to reset every range editor, to fill a blank editor before
        /// focusing it, and as the lower limit for whole numbers.
        /// </summary>
        private const decimal DefaultRangeValue = 0m;

        public UC_MMCostSelectionBox(string inLevelListShortName, MMListBoxType listBoxType)
        {
            // Percentage editors are limited to the range -100 to 100, and whole-number editors to
            // the range 0 to 99999.
            int intCostFrom = -100;
            int intCostTo = 100;
            int intCostRangeMax = 99999;

            InitializeComponent();

            // Each list box gets its own SelectionBoxDetail, built from the same type and short
            // name, so the two boxes keep separate selections over the same items.
            SelectionBoxDetail ucMMSelectionBox1ListBoxDetail = new SelectionBoxDetail(listBoxType,
                inLevelListShortName);
            UC_MMSelectionBox1.ListBoxDetail = ucMMSelectionBox1ListBoxDetail;

            SelectionBoxDetail ucMMSelectionBox2ListBoxDetail = new SelectionBoxDetail(listBoxType,
                inLevelListShortName);
            UC_MMSelectionBox2.ListBoxDetail = ucMMSelectionBox2ListBoxDetail;

            // Only the first list box's change event is subscribed in this constructor.
            UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;
            // Every editor starts at 0, so reading an untouched editor through Selection1 gives
            // FromText "0" rather than an empty string.
            ResetRangeEditors();
            
            switch (listBoxType)
            {
                case MMListBoxType.Percentage:
                    // Only the first From/To pair gets a mask and limits; txtRangeFrom2 and
                    // txtRangeTo2 keep their XAML settings for every list type.
                    txtRangeFrom1.Mask = "p2";
                    txtRangeFrom1.MaskUseAsDisplayFormat = true;
                    // Changes is required for Percentage Type
                    txtRangeFrom1.MinValue = intCostFrom;
                    txtRangeFrom1.MaxValue = intCostTo;
                    txtRangeTo1.MaskUseAsDisplayFormat = false;
                    txtRangeTo1.Mask = "p2";
                    txtRangeTo1.MaskUseAsDisplayFormat = true;
                    txtRangeTo1.MinValue = intCostFrom;
                    txtRangeTo1.MaxValue = intCostTo;
                    break;
                case MMListBoxType.Currency:
                    // Currency and decimal types get a mask but no MinValue or MaxValue here.
                    ApplyNumericMask("c2");
                    break;
                case MMListBoxType.DecimalNumber:
                    ApplyNumericMask("n2");
                    break;
                case MMListBoxType.WholeNumber:
                    // Whole numbers use the "N2" mask with limits 0 to 99999.
                    txtRangeFrom1.Mask = "N2";
                    txtRangeFrom1.MaskUseAsDisplayFormat = true;
                    txtRangeFrom1.MinValue = DefaultRangeValue;
                    txtRangeFrom1.MaxValue = intCostRangeMax;
                    txtRangeTo1.Mask = "N2";
                    txtRangeTo1.MaskUseAsDisplayFormat = true;
                    txtRangeTo1.MinValue = DefaultRangeValue;
                    txtRangeTo1.MaxValue = intCostRangeMax;
                    break;
                default:
                    break;
            }

            // All range rows stay hidden until an operator is chosen, and the second tab is
            // collapsed, so by default only the first list box's group is shown.
            lblRangeFrom1.Visibility = Visibility.Collapsed;
            txtRangeFrom1.Visibility = Visibility.Collapsed;
            BorderTo1.Visibility = Visibility.Collapsed;
            BorderFrom1.Visibility = Visibility.Collapsed;
            lblRangeTo1.Visibility = Visibility.Collapsed;
            txtRangeTo1.Visibility = Visibility.Collapsed;
            lblRangeFrom2.Visibility = Visibility.Collapsed;
            txtRangeFrom2.Visibility = Visibility.Collapsed;
            BorderTo2.Visibility = Visibility.Collapsed;
            BorderFrom2.Visibility = Visibility.Collapsed;
            lblRangeTo2.Visibility = Visibility.Collapsed;
            txtRangeTo2.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox1.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox2.HeaderVisible = Visibility.Collapsed;
            DXTabItem2.Visibility = Visibility.Collapsed;
        }

        public int WidthFactor { get; set; } = 2;

        /* Private variables */
        private string fieldName1Local { get; set; } = string.Empty;
        private string subWindowText1Local { get; set; } = string.Empty;
        private string subWindowText2Local { get; set; } = string.Empty;
        private string subWindowTooltip1Local { get; set; } = string.Empty;
        private string subWindowTooltip2Local { get; set; } = string.Empty;
        private string listBoxTitleLocal { get; set; } = string.Empty;
        private string _listBoxShortName { get; set; } = string.Empty;


        /// <summary>
        /// Sets the same mask on both first-row editors and makes them display in that format, for
        /// types that need no limits.
        /// </summary>
        private void ApplyNumericMask(string mask)
        {
            txtRangeFrom1.Mask = mask;
            txtRangeFrom1.MaskUseAsDisplayFormat = true;
            txtRangeTo1.Mask = mask;
            txtRangeTo1.MaskUseAsDisplayFormat = true;
        }

        /// <summary>
        /// Prepares an editor for typing. A blank editor is set to 0 first, so SelectAll has text
        /// to highlight and the first keystroke replaces it.
        /// </summary>
        private static void FocusForEntry(DevExpress.Xpf.Editors.TextEditBase editor)
        {
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                editor.EditValue = DefaultRangeValue;
            }

            editor.Focus();
            editor.SelectAll();
        }

        private void ResetRangeEditors()
        {
            txtRangeFrom1.EditValue = DefaultRangeValue;
            txtRangeFrom2.EditValue = DefaultRangeValue;
            txtRangeTo1.EditValue = DefaultRangeValue;
            txtRangeTo2.EditValue = DefaultRangeValue;
        }

        /// <summary>
        /// The invariant attempt allows only whitespace, a sign and a dot, so it runs first. In a
        /// de-DE culture, "1.234" is therefore stored as 1.234, not 1234, while "1,5" fails that
        /// attempt and is read by the culture as 1.5.
        /// </summary>
        private static void SetRangeValue(DevExpress.Xpf.Editors.TextEditBase editor, string value)
        {
            // Plain invariant text such as "12.5" is read first. Otherwise parsing uses the current
            // culture after stripping symbols, so "$1,234.50" in an en-US
            // culture stores 1234.50 as a decimal. If parsing fails, the raw text is kept rather
            // than dropped, and null becomes an empty string.
            if (decimal.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
                || decimal.TryParse(PlainNumber(value), NumberStyles.Any, CultureInfo.CurrentCulture, out number))
            {
                editor.EditValue = number;
                return;
            }

            editor.Text = value ?? string.Empty;
        }

        /// <summary>
        /// Returns a culture-free string. A non-string EditValue, such as the decimals stored by
        /// SetRangeValue or ResetRangeEditors, is written with at most four decimals, no grouping
        /// and no trailing zeros: 1234.50m gives "1234.5" and 0m gives "0".
        /// </summary>
        private static string EditorValue(DevExpress.Xpf.Editors.TextEditBase editor)
        {
            object editValue = editor.EditValue;

            if (editValue != null && editValue is not string && decimal.TryParse(Convert.ToString(editValue, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var convertedDecimalValue))
            {
                // The "0.####" format rounds past four decimals, so 1.23456 is returned as
                // "1.2346".
                return convertedDecimalValue.ToString("0.####", CultureInfo.InvariantCulture);
            }

            // A string or null EditValue falls back to the display text with symbols removed. The
            // decimal separator stays in culture form, so "1.234,50 €" in de-DE becomes "1234,50".
            return PlainNumber(editor.Text);
        }

        /// <summary>
        /// Removes the culture's currency and percent symbols and both group separators, then
        /// trims. Signs and the decimal separator are kept, and blank or null input gives an empty
        /// string.
        /// </summary>
        private static string PlainNumber(string displayText)
        {
            if (string.IsNullOrWhiteSpace(displayText))
            {
                return string.Empty;
            }

            var formatInfo = CultureInfo.CurrentCulture.NumberFormat;
            return displayText
                .Replace(formatInfo.CurrencySymbol, string.Empty)
                .Replace(formatInfo.PercentSymbol, string.Empty)
                .Replace(formatInfo.CurrencyGroupSeparator, string.Empty)
                .Replace(formatInfo.NumberGroupSeparator, string.Empty)
                .Trim();
        }

        /// <summary>
        /// Clears both list boxes and their stored values, sets every editor back to 0 and hides
        /// every range row. The tab visibility and headers set by the constructor are left
        /// unchanged.
        /// </summary>
        public void DeselectAll()
        {
            UC_MMSelectionBox1.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox2.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox1.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SpecificValue = string.Empty;

            ResetRangeEditors();
            lblRangeFrom1.Visibility = Visibility.Collapsed;
            txtRangeFrom1.Visibility = Visibility.Collapsed;
            BorderTo1.Visibility = Visibility.Collapsed;
            BorderFrom1.Visibility = Visibility.Collapsed;
            lblRangeTo1.Visibility = Visibility.Collapsed;
            txtRangeTo1.Visibility = Visibility.Collapsed;
            lblRangeFrom2.Visibility = Visibility.Collapsed;
            txtRangeFrom2.Visibility = Visibility.Collapsed;
            BorderTo2.Visibility = Visibility.Collapsed;
            BorderFrom2.Visibility = Visibility.Collapsed;
            lblRangeTo2.Visibility = Visibility.Collapsed;
            txtRangeTo2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Restores a saved operator and range into the first row without moving focus. The
        /// operator is matched without regard to case, but single-value labels show inSelection
        /// with its original casing.
        /// </summary>
        public void SetToFromSelectionText(string inSelection, string inFrom, string inTo, bool deselectDefault)
        {
            switch ((inSelection ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    lblRangeFrom1.Text = inSelection;
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Collapsed;
                    lblRangeTo1.Visibility = Visibility.Collapsed;
                    txtRangeTo1.Visibility = Visibility.Collapsed;
                    break;
                case "> AND <":
                    lblRangeFrom1.Text = "IS > THAN";
                    lblRangeTo1.Text = "IS < THAN";
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Visible;
                    lblRangeTo1.Visibility = Visibility.Visible;
                    txtRangeTo1.Visibility = Visibility.Visible;
                    break;
                case ">= AND <=":
                    lblRangeFrom1.Text = "IS >= THAN";
                    lblRangeTo1.Text = "IS <= THAN";
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Visible;
                    lblRangeTo1.Visibility = Visibility.Visible;
                    txtRangeTo1.Visibility = Visibility.Visible;
                    break;
                default:
                    lblRangeFrom1.Visibility = Visibility.Collapsed;
                    txtRangeFrom1.Visibility = Visibility.Collapsed;
                    BorderTo1.Visibility = Visibility.Collapsed;
                    BorderFrom1.Visibility = Visibility.Collapsed;
                    lblRangeTo1.Visibility = Visibility.Collapsed;
                    txtRangeTo1.Visibility = Visibility.Collapsed;
                    break;
            }

            // A non-empty From value makes the From row visible even when the operator matched no
            // case. An unknown operator with saved values therefore still shows those values.
            if (!string.IsNullOrEmpty(inFrom))
            {
                lblRangeFrom1.Visibility = Visibility.Visible;
                txtRangeFrom1.Visibility = Visibility.Visible;
                BorderFrom1.Visibility = Visibility.Visible;
                SetRangeValue(txtRangeFrom1, inFrom);
            }

            if (!string.IsNullOrEmpty(inTo))
            {
                lblRangeTo1.Visibility = Visibility.Visible;
                txtRangeTo1.Visibility = Visibility.Visible;
                BorderTo1.Visibility = Visibility.Visible;
                SetRangeValue(txtRangeTo1, inTo);
            }

            // The list box is selected by the original inSelection string, not the upper-cased one
            // used for matching; deselectDefault is passed through to SelectItemsInList.
            List<string> lstDetailName = new() { inSelection };

            UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(lstDetailName, MMListSelectionType.Specific, deselectDefault);
        }

        #endregion

        
        #region Class Properties
        /// <summary>
        /// Writing the short name pushes the new value to both list boxes' LevelListShortNames as
        /// well as storing it here.
        /// </summary>
        public string ListBoxShortName
        {
            get { return _listBoxShortName; }
            set
            {
                _listBoxShortName = value;
                UC_MMSelectionBox1.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox2.ListBoxDetail.LevelListShortNames = value;
            }
        }

        /// <summary>
        /// Only stored here; no UI element is updated when it is set.
        /// </summary>
        public string FieldName1
        {
            get { return fieldName1Local; }
            set
            {
                fieldName1Local = value;
            }
        }

        /// <summary>
        /// Setting the title also updates the Caption text block.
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
        /// Each SubWindowText and SubWindowTooltip setter also sets the header or tooltip of the
        /// matching tab.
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

        /// <summary>
        /// Each read builds a new SelectionDetail from the first list box's selected value and the
        /// first row's editors, as converted by EditorValue.
        /// </summary>
        public SelectionDetail Selection1
        {
            get
            {
                SelectionDetail ucMMCostSelectionBoxSelection1 = new SelectionDetail();
                {
                    ucMMCostSelectionBoxSelection1.SelectionText =
                        UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue;
                    ucMMCostSelectionBoxSelection1.FromText = EditorValue(txtRangeFrom1);
                    ucMMCostSelectionBoxSelection1.ToText = EditorValue(txtRangeTo1);
                }
                return ucMMCostSelectionBoxSelection1;
            }
            // Only selects the operator in the first list box, replacing any earlier selection.
            // The first row's range values are not written here; SetToFromSelectionText sets them.
            // value must not be null, because SelectionText is read from it.
            set
            {
                List<string> lstDetailName = new() { value.SelectionText };
                UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(lstDetailName,
                    MMListSelectionType.Specific, true);
            }
        }

        /// <summary>
        /// Each read builds a new SelectionDetail from the second list box's selected value and the
        /// second row's editors.
        /// </summary>
        public SelectionDetail Selection2
        {
            get
            {
                SelectionDetail ucMMCostSelectionBoxSelection2 = new SelectionDetail();
                {
                    ucMMCostSelectionBoxSelection2.SelectionText =
                        UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue;
                    ucMMCostSelectionBoxSelection2.FromText = EditorValue(txtRangeFrom2);
                    ucMMCostSelectionBoxSelection2.ToText = EditorValue(txtRangeTo2);
                }
                return ucMMCostSelectionBoxSelection2;
            }
            // Selects the operator in the second box and then writes both range values. A null
            // FromText or ToText leaves that editor's text empty instead of 0.
            set
            {
                List<string> lstDetailName = new() { value.SelectionText };
                UC_MMSelectionBox2.ListBoxDetail.SelectItemsInList(lstDetailName,
                    MMListSelectionType.Specific, true);
                SetRangeValue(txtRangeFrom2, value.FromText);
                SetRangeValue(txtRangeTo2, value.ToText);
            }
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Handles an operator change in the second list box in the same way the first box's
        /// handler does, working on the second row's editors. BoxName is not read.
        /// </summary>
        public void UC_MMSelectionBox2_SelectionChanged(string SelectedText, string BoxName)
        {
            switch (SelectedText.ToUpper() ?? string.Empty)
            {
                // Single-value operators show only the From editor, labelled with the text as it
                // was selected.
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    lblRangeFrom2.Text = SelectedText;
                    lblRangeFrom2.Visibility = Visibility.Visible;
                    txtRangeFrom2.Visibility = Visibility.Visible;
                    BorderFrom2.Visibility = Visibility.Visible;
                    BorderTo2.Visibility = Visibility.Collapsed;
                    lblRangeTo2.Visibility = Visibility.Collapsed;
                    txtRangeTo2.Visibility = Visibility.Collapsed;
                    FocusForEntry(txtRangeFrom2);

                    break;
                // Range operators show both editors with fixed labels and put focus on From, so
                // the lower bound is entered first.
                case "> AND <":
                    lblRangeFrom2.Text = "IS > THAN";
                    lblRangeTo2.Text = "IS < THAN";
                    lblRangeFrom2.Visibility = Visibility.Visible;
                    txtRangeFrom2.Visibility = Visibility.Visible;
                    BorderFrom2.Visibility = Visibility.Visible;
                    BorderTo2.Visibility = Visibility.Visible;
                    lblRangeTo2.Visibility = Visibility.Visible;
                    txtRangeTo2.Visibility = Visibility.Visible;
                    FocusForEntry(txtRangeFrom2);
                    break;
                case ">= AND <=":
                    lblRangeFrom2.Text = "IS >= THAN";
                    lblRangeTo2.Text = "IS <= THAN";
                    lblRangeFrom2.Visibility = Visibility.Visible;
                    txtRangeFrom2.Visibility = Visibility.Visible;
                    BorderFrom2.Visibility = Visibility.Visible;
                    BorderTo2.Visibility = Visibility.Visible;
                    lblRangeTo2.Visibility = Visibility.Visible;
                    txtRangeTo2.Visibility = Visibility.Visible;
                    FocusForEntry(txtRangeFrom2);
                    break;
                // Any other text, including an empty selection, hides the whole row. Values
                // already in the editors are kept.
                default:
                    lblRangeFrom2.Visibility = Visibility.Collapsed;
                    txtRangeFrom2.Visibility = Visibility.Collapsed;
                    BorderTo2.Visibility = Visibility.Collapsed;
                    BorderFrom2.Visibility = Visibility.Collapsed;
                    lblRangeTo2.Visibility = Visibility.Collapsed;
                    txtRangeTo2.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Runs on the first list box's change event. A null SelectedText counts as empty, so it
        /// falls to the default case and hides the first row.
        /// </summary>
        public void UC_MMSelectionBox1_SelectionChanged(object source,
            SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            string selectedText = selectionBoxChangedEventArgs.SelectedText;
            switch ((selectedText ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    lblRangeFrom1.Text = selectedText;
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Collapsed;
                    lblRangeTo1.Visibility = Visibility.Collapsed;
                    txtRangeTo1.Visibility = Visibility.Collapsed;
                    // Focusing the From editor turns a blank value into 0 and selects it, so the
                    // user can type over it at once.
                    FocusForEntry(txtRangeFrom1);

                    break;
                // The range labels are fixed text, not the selected item, so "> AND <" shows "IS >
                // THAN" above From and "IS < THAN" above To.
                case "> AND <":
                    lblRangeFrom1.Text = "IS > THAN";
                    lblRangeTo1.Text = "IS < THAN";
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Visible;
                    lblRangeTo1.Visibility = Visibility.Visible;
                    txtRangeTo1.Visibility = Visibility.Visible;
                    FocusForEntry(txtRangeFrom1);
                    break;
                case ">= AND <=":
                    lblRangeFrom1.Text = "IS >= THAN";
                    lblRangeTo1.Text = "IS <= THAN";
                    lblRangeFrom1.Visibility = Visibility.Visible;
                    txtRangeFrom1.Visibility = Visibility.Visible;
                    BorderFrom1.Visibility = Visibility.Visible;
                    BorderTo1.Visibility = Visibility.Visible;
                    lblRangeTo1.Visibility = Visibility.Visible;
                    txtRangeTo1.Visibility = Visibility.Visible;
                    FocusForEntry(txtRangeFrom1);
                    break;
                // Only visibility changes here; the editors keep their values, so Selection1 still
                // reports them after the row is hidden.
                default:
                    lblRangeFrom1.Visibility = Visibility.Collapsed;
                    txtRangeFrom1.Visibility = Visibility.Collapsed;
                    BorderTo1.Visibility = Visibility.Collapsed;
                    BorderFrom1.Visibility = Visibility.Collapsed;
                    lblRangeTo1.Visibility = Visibility.Collapsed;
                    txtRangeTo1.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        #endregion
        

    }
}
