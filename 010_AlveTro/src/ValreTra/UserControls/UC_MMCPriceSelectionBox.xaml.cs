/*
 * Two linked groups of WPF selection lists let the user build comparison conditions: box 1 picks a
 * comparison kind and boxes 2 and 3 hold its lower and upper operands, while box 4 and boxes 5 and
 * 6 form a second group of the same shape. The constructors give every box its own
 * SelectionBoxDetail, subscribe to changes on boxes 1 and 4, and collapse the operand boxes, all
 * headers and the second tab item. When a comparison is picked, the change handlers show one
 * operand box for a single comparison or both for a range, and hide both otherwise.
 * SetSelectedText restores the first group from text and returns the operand texts it could not
 * match. Selection1 and Selection2 read and write each group as a SelectionDetail, and DeselectAll
 * resets all six boxes.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.ValreTra.UserControls
{
    /// <summary>
    /// Interaction logic for UC_MMCPriceSelectionBox.xaml
    /// </summary>
    public partial class UC_MMCPriceSelectionBox : UserControl
    {
        #region Properties

        public int WidthFactor { get; set; } = 3;

        /// <summary>
        /// Backing value for FieldName1; the property only stores and returns it and does not touch
        /// any of the boxes.
        /// </summary>
        private string fieldName1Local { get; set; } = string.Empty;

        private string fieldName2Local { get; set; } = string.Empty;

        /// <summary>
        /// Backing value for ListBoxTitle; the property setter also copies it into the Caption
        /// element's text.
        /// </summary>
        private string listBoxTitleLocal { get; set; } = string.Empty;

        /// <summary>
        /// Backing value for ListBoxShortName. The getter returns this field rather than reading
        /// any box's detail, so it reports the last value assigned through the property.
        /// </summary>
        private string _listBoxShortName { get; set; } = string.Empty;
        #endregion

        #region Selection Box Initialization

        /// <summary>
        /// Boxes 1 and 4 get MMCStyle details, which list comparison kinds, and boxes 2, 3, 5 and 6
        /// get MathTypes details, which list operands. The operand boxes stay collapsed until a
        /// comparison is chosen in their group.
        /// </summary>
        public UC_MMCPriceSelectionBox(string inLevelListShortName)
        {
            InitializeComponent();

            // A separate detail object is built for each box, so each box keeps its own selection,
            // SelectedItemValue and SpecificValue, and the getters below read them independently.
            SelectionBoxDetail selectionBoxDetail = new(MMListBoxType.MMCStyle, inLevelListShortName);
            this.UC_MMSelectionBox1.ListBoxDetail = selectionBoxDetail;

            SelectionBoxDetail selectionBoxDetail2 = new(MMListBoxType.MMCStyle, inLevelListShortName);
            this.UC_MMSelectionBox4.ListBoxDetail = selectionBoxDetail2;

            SelectionBoxDetail selectionBoxDetail3 = new(MMListBoxType.MathTypes, inLevelListShortName);
            this.UC_MMSelectionBox2.ListBoxDetail = selectionBoxDetail3;

            SelectionBoxDetail selectionBoxDetail4 = new(MMListBoxType.MathTypes, inLevelListShortName);
            this.UC_MMSelectionBox5.ListBoxDetail = selectionBoxDetail4;

            SelectionBoxDetail selectionBoxDetail5 = new(MMListBoxType.MathTypes, inLevelListShortName);
            this.UC_MMSelectionBox3.ListBoxDetail = selectionBoxDetail5;

            SelectionBoxDetail selectionBoxDetail6 = new(MMListBoxType.MathTypes, inLevelListShortName);
            this.UC_MMSelectionBox6.ListBoxDetail = selectionBoxDetail6;

            // Only the two comparison boxes are observed. A change in an operand box runs no code
            // in this control, and its value is read only when Selection1 or Selection2 is read.
            UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;
            UC_MMSelectionBox4.OnMMSelectionBoxChanged += UC_MMSelectionBox4_SelectionChanged;

            //Hide right side panel initially
            UC_MMSelectionBox2.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox5.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox6.Visibility = Visibility.Collapsed;

            // All six headers are hidden, so the HeaderText that box 1's change handler writes has
            // no visible header while this setting stands.
            UC_MMSelectionBox1.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox2.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox3.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox4.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox5.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox6.HeaderVisible = Visibility.Collapsed;

            // The second tab item is collapsed here and in the other constructor, and no member of
            // this class makes it visible again.
            DXTabItem2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same setup as the other constructor, except that the component list and the IsVelleRex
        /// flag are passed to every one of the six details.
        /// </summary>
        public UC_MMCPriceSelectionBox(string inLevelListShortName, List<CompListItem> inCompList, bool IsVelleRex)
        {
            InitializeComponent();

            SelectionBoxDetail selectionBoxDetail = new(MMListBoxType.MMCStyle, inLevelListShortName, inCompList, IsVelleRex);
            this.UC_MMSelectionBox1.ListBoxDetail = selectionBoxDetail;

            SelectionBoxDetail selectionBoxDetail2 = new(MMListBoxType.MMCStyle, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;
            UC_MMSelectionBox4.OnMMSelectionBoxChanged += UC_MMSelectionBox4_SelectionChanged;

            this.UC_MMSelectionBox4.ListBoxDetail = selectionBoxDetail2;

            SelectionBoxDetail selectionBoxDetail3 = new(MMListBoxType.MathTypes, inLevelListShortName, inCompList, IsVelleRex);
            this.UC_MMSelectionBox2.ListBoxDetail = selectionBoxDetail3;

            SelectionBoxDetail selectionBoxDetail4 = new(MMListBoxType.MathTypes, inLevelListShortName, inCompList, IsVelleRex);
            this.UC_MMSelectionBox5.ListBoxDetail = selectionBoxDetail4;

            SelectionBoxDetail selectionBoxDetail5 = new(MMListBoxType.MathTypes, inLevelListShortName, inCompList, IsVelleRex);
            this.UC_MMSelectionBox3.ListBoxDetail = selectionBoxDetail5;

            SelectionBoxDetail selectionBoxDetail6 = new(MMListBoxType.MathTypes, inLevelListShortName, inCompList, IsVelleRex);
            this.UC_MMSelectionBox6.ListBoxDetail = selectionBoxDetail6;

            //Hide right side panel initially
            UC_MMSelectionBox2.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox5.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox6.Visibility = Visibility.Collapsed;

            UC_MMSelectionBox1.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox2.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox3.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox4.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox5.HeaderVisible = Visibility.Collapsed;
            UC_MMSelectionBox6.HeaderVisible = Visibility.Collapsed;

            DXTabItem2.Visibility = Visibility.Collapsed;
        }

        #endregion Selection Box Initialization

        #region Selection Box Methods

        /// <summary>
        /// Clears each box's selection, then blanks the selected and specific values and collapses
        /// the four operand boxes. Boxes 1 and 4 stay visible, and their titles and header text are
        /// not reset.
        /// </summary>
        public void DeselectAll()
        {
            UC_MMSelectionBox1.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox2.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox3.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox4.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox5.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox6.ListBoxDetail.DeselectAll();

            // These are set to string.Empty rather than null because the Selection1 and Selection2
            // getters call Equals on SelectedItemValue and would fail on a null value. After this,
            // both getters report empty SelectionText, FromText and ToText.
            UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox1.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox2.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox3.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox4.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox4.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox5.ListBoxDetail.SpecificValue = string.Empty;
            UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue = string.Empty;
            UC_MMSelectionBox6.ListBoxDetail.SpecificValue = string.Empty;

            UC_MMSelectionBox2.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox5.Visibility = Visibility.Collapsed;
            UC_MMSelectionBox6.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Selects inSelection in box 1. For each non-empty operand text it shows the matching
        /// operand box and either selects "Manual" with an amount or selects the text as an item.
        /// It returns the operand texts that matched nothing, so an empty list means both were
        /// found. A failed match for inSelection itself is not reported. For example, ("&gt; and
        /// &lt;", "Manual 5", "Cost", ...) selects Manual with amount "5" in box 2 and returns
        /// ["Cost"] if box 3 has no "Cost" item.
        /// </summary>
        public List<string> SetSelectedText(string inSelection, string inFrom, string inTo, bool deselectDefault)
        {
            // Trimming keeps leading spaces from defeating the StartsWith("Manual") tests, and it
            // makes whitespace-only input count as empty in the IsNullOrEmpty checks.
            inFrom = inFrom.Trim();
            inTo = inTo.Trim();

            List<string> listOfFailedValues = new();

            UC_MMSelectionBox1.ListBoxDetail.SetSingleSelectedItem(inSelection);
            // The layout is updated so that the list reflects the new selection before
            // ScrollIntoView brings that item into view.
            this.UC_MMSelectionBox1.UpdateLayout();
            this.UC_MMSelectionBox1.Items.ScrollIntoView(UC_MMSelectionBox1.ListBoxDetail.SingleSelectedItem);

            if (!string.IsNullOrEmpty(inFrom))
            {
                // The box is made visible directly, so box 2 appears whenever inFrom is non-empty,
                // whichever comparison box 1 now holds.
                this.UC_MMSelectionBox2.Visibility = Visibility.Visible;

                if (inFrom.StartsWith("Manual"))
                {
                    UC_MMSelectionBox2.ListBoxDetail.SetSingleSelectedItem("Manual");

                    // The seven characters skipped are the six of "Manual" plus one separator, so
                    // "Manual 12.50" passes "12.50" as the amount, and a bare "Manual" an empty one.
                    this.UC_MMSelectionBox2.SetAmount(inFrom.Substring(Math.Min(7, inFrom.Length)));
                }
                else
                {
                    // A false result from SetSingleSelectedItem is treated as no match, and the
                    // trimmed text is passed back to the caller.
                    if (!UC_MMSelectionBox2.ListBoxDetail.SetSingleSelectedItem(inFrom))
                    {
                        listOfFailedValues.Add(inFrom);
                    }                  
                }

                this.UC_MMSelectionBox2.UpdateLayout();
                // This scroll also runs after a failed match, and then targets whatever item
                // SingleSelectedItem currently holds.
                this.UC_MMSelectionBox2.Items.ScrollIntoView(UC_MMSelectionBox2.ListBoxDetail.SingleSelectedItem);
            }

            if (!string.IsNullOrEmpty(inTo))
            {
                this.UC_MMSelectionBox3.Visibility = Visibility.Visible;
                if (inTo.StartsWith("Manual"))
                {
                    this.UC_MMSelectionBox3.ListBoxDetail.SetSingleSelectedItem("Manual");

                    // The same seven-character rule as the From side applies, so "Manual 3" gives
                    // an amount of "3".
                    this.UC_MMSelectionBox3.SetAmount(inTo.Substring(Math.Min(7, inTo.Length)));
                }               
                else
                {

                    if (!UC_MMSelectionBox3.ListBoxDetail.SetSingleSelectedItem(inTo))
                    {
                        listOfFailedValues.Add(inTo);
                    }
                }

                this.UC_MMSelectionBox3.UpdateLayout();                
                this.UC_MMSelectionBox3.Items.ScrollIntoView(UC_MMSelectionBox3.ListBoxDetail.SingleSelectedItem);
            }

            return listOfFailedValues;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Setting the short name pushes the same value into LevelListShortNames on all six
        /// details, so both groups always switch together.
        /// </summary>
        public string ListBoxShortName
        {
            get => _listBoxShortName;
            set
            {
                _listBoxShortName = value;

                UC_MMSelectionBox1.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox2.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox3.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox4.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox5.ListBoxDetail.LevelListShortNames = value;
                UC_MMSelectionBox6.ListBoxDetail.LevelListShortNames = value;
            }
        }

        public string FieldName1
        {
            get => fieldName1Local;
            set
            {
                fieldName1Local = value;
            }
        }

        public string ListBoxTitle
        {
            get => listBoxTitleLocal;
            set
            {
                listBoxTitleLocal = value;

                Caption.Text = value;
            }
        }

        public string FieldName2
        {
            get => fieldName2Local;
            set
            {
                fieldName2Local = value;
            }
        }

        /// <summary>
        /// Builds a new SelectionDetail from boxes 1 to 3 on each read. SelectionText is box 1's
        /// selected text. Each operand comes from one of three sources. "Manual", in any casing,
        /// yields the typed SpecificValue. A listed item yields its FieldName if it is a main-table
        /// field, or its ItemText otherwise. Text that is not in the list is returned as it stands.
        /// </summary>
        public SelectionDetail Selection1
        {
            get
            {
                SelectionDetail selectionDetail = new SelectionDetail();
                
                selectionDetail.SelectionText = UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue;

                #region Area 2

                if (UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.FromText = UC_MMSelectionBox2.ListBoxDetail.SpecificValue;
                }
                else
                {
                    // The case-insensitive search takes the first item whose ItemText matches, so
                    // only the first of any duplicate texts can supply FieldName.
                    SelectionListItem selectListItem = UC_MMSelectionBox2.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (selectListItem != null)
                    {
                        // This is where a display label is converted to a field name. An item that
                        // is not a main-table field reports its ItemText instead.
                        if (selectListItem.IsMainTableField == true)
                        {
                            selectionDetail.FromText = selectListItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.FromText = selectListItem.ItemText;
                        }
                    }
                    else
                    {
                        // This fallback keeps a value that was assigned through the setter, or one
                        // that is not in the list, rather than dropping it.
                        selectionDetail.FromText = UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue;
                    }
                }

                #endregion

                #region Area 3

                // The To operand follows the same Manual, main-table and not-found rules as Area
                // 2, using box 3.
                if (UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.ToText = UC_MMSelectionBox3.ListBoxDetail.SpecificValue;
                }
                else
                {
                    SelectionListItem selectListItem = UC_MMSelectionBox3.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (selectListItem != null)
                    {
                        if (selectListItem.IsMainTableField == true)
                        {
                            selectionDetail.ToText = selectListItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.ToText = selectListItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.ToText = UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue;
                    }
                }

                #endregion

                return selectionDetail;
            }
            // Selects SelectionText in box 1 as a single selection. From and To are written as
            // SelectedItemValue only when they are non-empty, so an empty operand leaves box 2 or
            // 3 holding its earlier value. This setter changes neither visibility nor
            // SpecificValue.
            set
            {
                List<string> filters = new List<string>() { value.SelectionText };

                UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(filters, MMListSelectionType.Single);

                if (!string.IsNullOrEmpty(value.FromText))
                {
                    UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue = value.FromText;
                }

                if (!string.IsNullOrEmpty(value.ToText))
                {
                    UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue = value.ToText;
                }
            }
        }

        /// <summary>
        /// Reads boxes 4 to 6 with exactly the same rules as Selection1, so the second group can be
        /// stored separately from the first.
        /// </summary>
        public SelectionDetail Selection2
        {
            get
            {
                SelectionDetail selectionDetail = new SelectionDetail();

                selectionDetail.SelectionText = UC_MMSelectionBox4.ListBoxDetail.SelectedItemValue;

                #region Area 5

                // "Manual" in box 5 yields the typed amount. Any other text is resolved through
                // the list in the same way as in Area 2.
                if (UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.FromText = UC_MMSelectionBox5.ListBoxDetail.SpecificValue;
                }
                else
                {
                    SelectionListItem selectListItem = UC_MMSelectionBox5.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (selectListItem != null)
                    {
                        if (selectListItem.IsMainTableField == true)
                        {
                            selectionDetail.FromText = selectListItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.FromText = selectListItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.FromText = UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue;
                    }
                }

                #endregion

                #region Area 6

                // Box 6 supplies ToText with the same three-way resolution: manual amount,
                // main-table FieldName or ItemText, or the raw text.
                if (UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.ToText = UC_MMSelectionBox6.ListBoxDetail.SpecificValue;
                }
                else
                {
                    SelectionListItem selectListItem = UC_MMSelectionBox6.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (selectListItem != null)
                    {
                        if (selectListItem.IsMainTableField == true)
                        {
                            selectionDetail.ToText = selectListItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.ToText = selectListItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.ToText = UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue;
                    }
                }

                #endregion

                return selectionDetail;
            }

            // Mirrors the Selection1 setter for boxes 4 to 6: a single selection in box 4, and
            // operands written only when they are non-empty.
            set
            {
                List<string> filters = new() { value.SelectionText };

                UC_MMSelectionBox4.ListBoxDetail.SelectItemsInList(filters, MMListSelectionType.Single);

                if (!string.IsNullOrEmpty(value.FromText))
                {
                    UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue = value.FromText;
                }

                if (!string.IsNullOrEmpty(value.ToText))
                {
                    UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue = value.ToText;
                }
            }
        }

        #endregion

        /// <summary>
        /// Shows the second group's operand boxes to match the comparison chosen in box 4. A single
        /// comparison shows box 5 only, the two range kinds show boxes 5 and 6 with bound titles,
        /// and any other text hides both.
        /// </summary>
        public void UC_MMSelectionBox4_SelectionChanged(Object source, SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            string selectedItem = selectionBoxChangedEventArgs.SelectedText;

            // Matching uses upper-case text, so any casing of the comparison labels works.
            switch ((selectedItem ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    // The text stored is the original selectedItem, not the upper-cased key, so
                    // the title keeps the casing from the list.
                    this.UC_MMSelectionBox4.ListBoxDetail.ListBoxTitle = selectedItem;

                    this.UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    this.UC_MMSelectionBox6.Visibility = Visibility.Collapsed;
                    break;

                // A strict range needs two operands, so box 5 is titled as the lower bound and box
                // 6 as the upper bound, and both are shown.
                case "> AND <":
                    this.UC_MMSelectionBox5.ListBoxDetail.ListBoxTitle = "IS > THAN";
                    this.UC_MMSelectionBox6.ListBoxDetail.ListBoxTitle = "IS < THAN";

                    this.UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    this.UC_MMSelectionBox6.Visibility = Visibility.Visible;                    
                    break;

                // The inclusive range follows the same pattern, with inclusive bound titles on
                // boxes 5 and 6.
                case ">= AND <=":
                    this.UC_MMSelectionBox5.ListBoxDetail.ListBoxTitle = "IS >= THAN";
                    this.UC_MMSelectionBox6.ListBoxDetail.ListBoxTitle = "IS <= THAN";

                    this.UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    this.UC_MMSelectionBox6.Visibility = Visibility.Visible;
                    break;

                // A null selection, which becomes an empty key, and any unrecognised text both
                // land here. The boxes are only hidden, so their earlier selections remain and
                // Selection2 still reads them.
                default:
                    this.UC_MMSelectionBox5.Visibility = Visibility.Collapsed;
                    this.UC_MMSelectionBox6.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Does the same for the first group: box 1's choice decides whether box 2, or both boxes 2
        /// and 3, are shown. For a single comparison it writes the label to box 1's HeaderText
        /// rather than to a list title.
        /// </summary>
        public void UC_MMSelectionBox1_SelectionChanged(Object source, SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            string selectedItem = selectionBoxChangedEventArgs.SelectedText;

            // Upper-casing the key lets any casing of the labels match, and the empty fallback
            // sends a null selection to the default branch.
            switch ((selectedItem ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    this.UC_MMSelectionBox1.HeaderText = selectedItem;

                    this.UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    // Box 3 is collapsed when a single comparison replaces a range, but its
                    // selected value is kept and still feeds ToText in Selection1.
                    this.UC_MMSelectionBox3.Visibility = Visibility.Collapsed;                    
                    break;

                // Box 2 becomes the lower bound and box 3 the upper bound of a strict range. Both
                // are then shown.
                case "> AND <":
                    this.UC_MMSelectionBox2.ListBoxDetail.ListBoxTitle = "IS > THAN";
                    this.UC_MMSelectionBox3.ListBoxDetail.ListBoxTitle = "IS < THAN";

                    this.UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    this.UC_MMSelectionBox3.Visibility = Visibility.Visible;
                    break;

                // The inclusive range sets inclusive bound titles on boxes 2 and 3 and shows both.
                case ">= AND <=":
                    this.UC_MMSelectionBox2.ListBoxDetail.ListBoxTitle = "IS >= THAN";
                    this.UC_MMSelectionBox3.ListBoxDetail.ListBoxTitle = "IS <= THAN";

                    this.UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    this.UC_MMSelectionBox3.Visibility = Visibility.Visible;
                    break;

                // No comparison recognised, so both operand boxes are hidden, and their values are
                // left in place for the Selection1 getter.
                default:
                    this.UC_MMSelectionBox2.Visibility = Visibility.Collapsed;
                    this.UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
