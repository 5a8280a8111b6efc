/*
 * Builds a price filter editor from two groups of three selection boxes: box 1 or 4 picks a
 * comparison, and boxes 2 and 3 or 5 and 6 pick the from and to values, each either a list entry
 * or a typed "Manual" amount. Choosing a comparison raises that group's change event, and the
 * matching handler shows one value box for a single comparison, both for a range, or neither.
 * SetSelectedText and the Selection setters push values in, and the Selection getters read them
 * back as a SelectionDetail. ListBoxShortName and DeselectAll apply to all six boxes alike.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AlveTro.ValreTra.UserControls
{
    /// <summary>
    /// Interaction logic for UC_MMFPriceSelectionBox.xaml
    /// </summary>
    public partial class UC_MMFPriceSelectionBox
    {
        public int WidthFactor { get; set; } = 3;

        /// <summary>
        /// Backing stores for the public properties below; they start as empty strings, so the
        /// getters return an empty string rather than null until a value is assigned.
        /// </summary>
        private string fieldName1Local { get; set; } = string.Empty;
        private string fieldName2Local { get; set; } = string.Empty;
        private string listBoxTitleLocal { get; set; } = string.Empty;
        private string _listBoxShortName { get; set; } = string.Empty;

        /// <summary>
        /// Gives each of the six boxes its own SelectionBoxDetail built from the same short name,
        /// list and flag. The boxes therefore share no selection state, and clearing or setting one
        /// box leaves the others untouched.
        /// </summary>
        public UC_MMFPriceSelectionBox(string inLevelListShortName, List<CompListItem> inCompList, bool IsVelleRex)
        {
            InitializeComponent();
            // Boxes 1 and 4 use the FPrice list type for the comparison choices, while boxes 2, 3,
            // 5 and 6 use FPriceSpecificList for the values compared against.
            var listBoxDetail = new SelectionBoxDetail(MMListBoxType.FPrice, inLevelListShortName, inCompList, IsVelleRex);


            UC_MMSelectionBox1.ListBoxDetail = listBoxDetail;
            var listBoxDetail1 = new SelectionBoxDetail(MMListBoxType.FPrice, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox4.ListBoxDetail = listBoxDetail1;
            var listBoxDetail2 = new SelectionBoxDetail(MMListBoxType.FPriceSpecificList, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox2.ListBoxDetail = listBoxDetail2;
            var listBoxDetail3 = new SelectionBoxDetail(MMListBoxType.FPriceSpecificList, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox5.ListBoxDetail = listBoxDetail3;

            var listBoxDetail4 = new SelectionBoxDetail(MMListBoxType.FPriceSpecificList, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox3.ListBoxDetail = listBoxDetail4;
            var listBoxDetail5 = new SelectionBoxDetail(MMListBoxType.FPriceSpecificList, inLevelListShortName, inCompList, IsVelleRex);
            UC_MMSelectionBox6.ListBoxDetail = listBoxDetail5;
            // Only the two comparison boxes are subscribed; the value boxes raise nothing here,
            // and their visibility is driven entirely by these two handlers and by
            // SetSelectedText.
            UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;
            UC_MMSelectionBox4.OnMMSelectionBoxChanged += UC_MMSelectionBox4_SelectionChanged;

            // The value boxes start collapsed, so nothing but the comparison lists shows until a
            // comparison is chosen or values are loaded.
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
            // The second tab is hidden from the start, which keeps boxes 4 to 6 out of view unless
            // other code makes the tab visible again.
            DXTabItem2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stores the short name and also writes it into the LevelListShortNames of every box's
        /// detail, so all six lists follow one setting.
        /// </summary>
        public string ListBoxShortName
        {
            get { return _listBoxShortName; }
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

        /// <summary>
        /// Only stores the value; unlike ListBoxShortName, it is not passed on to any of the boxes.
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
        /// Besides storing the title, this sets the caption text shown on the control, so the
        /// caption tracks every assignment.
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

        public string FieldName2
        {
            get { return fieldName2Local; }
            set
            {
                fieldName2Local = value;
            }
        }

        /// <summary>
        /// Resets the whole control: clears each list's selection, blanks both the selected value
        /// and the typed amount in all six boxes, and hides the four value boxes. Boxes 1 and 4
        /// stay visible, so the user is back at choosing a comparison.
        /// </summary>
        public void DeselectAll()
        {
            UC_MMSelectionBox1.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox2.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox3.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox4.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox5.ListBoxDetail.DeselectAll();
            UC_MMSelectionBox6.ListBoxDetail.DeselectAll();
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
        /// Loads a saved filter into the first group only and returns the from and to texts that
        /// matched no list entry. An empty list means every non-empty value was found. The result
        /// of selecting inSelection in box 1 is not checked, so a missing comparison adds nothing
        /// to the returned list.
        /// </summary>
        public List<string> SetSelectedText(string inSelection, string inFrom, string inTo, bool deselectDefault)
        {
            // Trimming happens before the empty checks, so a value made only of spaces counts as
            // empty and leaves its box untouched. Both strings must be non-null at this point.
            inFrom = inFrom.Trim();
            inTo = inTo.Trim();
            var selectionErrors = new List<string>();
            


            UC_MMSelectionBox1.ListBoxDetail.SetSingleSelectedItem(inSelection, MMListSelectionType.Single);
            // The layout is updated first so the newly selected item has a container in the list
            // before ScrollIntoView is asked to bring it into view.
            UC_MMSelectionBox1.UpdateLayout();
            UC_MMSelectionBox1.Items.ScrollIntoView(UC_MMSelectionBox1.ListBoxDetail.SingleSelectedItem);

            if (!string.IsNullOrEmpty(inFrom))
            {
                // The from box is shown whenever a from value is given, whatever comparison box 1
                // holds.
                UC_MMSelectionBox2.Visibility = Visibility.Visible;
                // A value such as "Manual 12.50" selects the Manual entry, and the text after the
                // first seven characters, "12.50", goes to the amount field. For plain "Manual"
                // (six characters), Math.Min gives 6 and the amount is an empty string. StartsWith
                // here uses the default culture-sensitive, case-sensitive comparison.
                if (inFrom.StartsWith("Manual"))
                {
                    UC_MMSelectionBox2.ListBoxDetail.SetSingleSelectedItem("Manual", MMListSelectionType.Single);
                    UC_MMSelectionBox2.SetAmount(inFrom.Substring(Math.Min(7, inFrom.Length)));
                }
                else
                {
                    if (!UC_MMSelectionBox2.ListBoxDetail.SetSingleSelectedItem(inFrom,
                            MMListSelectionType.Single))
                    {
                        selectionErrors.Add(inFrom);
                    }
                }

                UC_MMSelectionBox2.UpdateLayout();
                UC_MMSelectionBox2.Items.ScrollIntoView(UC_MMSelectionBox2.ListBoxDetail.SingleSelectedItem);
            }

            // Applies the same steps to the to value and box 3, including the Manual split and the
            // error entry when no list item matches.
            if (!string.IsNullOrEmpty(inTo))
            {
                UC_MMSelectionBox3.Visibility = Visibility.Visible;
                if (inTo.StartsWith("Manual"))
                {
                    UC_MMSelectionBox3.ListBoxDetail.SetSingleSelectedItem("Manual", MMListSelectionType.Single);
                    UC_MMSelectionBox3.SetAmount(inTo.Substring(Math.Min(7, inTo.Length)));
                }
                else
                {
                    if (!UC_MMSelectionBox3.ListBoxDetail.SetSingleSelectedItem(inTo,
                            MMListSelectionType.Single))
                    {
                        selectionErrors.Add(inTo);
                    }
                }

                UC_MMSelectionBox3.UpdateLayout();
                UC_MMSelectionBox3.Items.ScrollIntoView(UC_MMSelectionBox3.ListBoxDetail.SingleSelectedItem);
            }

            return selectionErrors;
        }

        /// <summary>
        /// Reads the first group as a SelectionDetail. Each side is resolved in this order: a
        /// Manual choice yields the typed amount, a matching list entry yields its FieldName if it
        /// is a main-table field or its ItemText if not, and otherwise the raw selected value is
        /// used.
        /// </summary>
        public SelectionDetail Selection1
        {
            get
            {
                var selectionDetail = new SelectionDetail
                {
                    SelectionText = UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue
                };
                // Box 2's selected value must be non-null here; DeselectAll sets it to an empty
                // string, which simply fails this test.
                if (UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue.Equals("Manual",StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.FromText = UC_MMSelectionBox2.ListBoxDetail.SpecificValue;
                }
                else
                {
                    // The entry is matched on ItemText ignoring case. If several entries match,
                    // the first one found is used.
                    var fromSelectionItem = UC_MMSelectionBox2.ListBoxDetail.SelectionListItems.Where(x=>x.ItemText.Equals(UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (fromSelectionItem != null)
                    {
                        if (fromSelectionItem.IsMainTableField)
                        {
                            selectionDetail.FromText = fromSelectionItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.FromText = fromSelectionItem.ItemText;
                        }
                    }
                    else
                    {
                        // No entry matched, so the stored text is returned unchanged; an empty
                        // selection gives an empty FromText.
                        selectionDetail.FromText = UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue;
                    }
                }

                // Mirrors the from logic for box 3, so a main-table entry also yields its field
                // name on the to side.
                if (UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.ToText = UC_MMSelectionBox3.ListBoxDetail.SpecificValue;
                }
                else
                {
                    var toSelectionItem = UC_MMSelectionBox3.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (toSelectionItem != null)
                    {
                        if (toSelectionItem.IsMainTableField)
                        {
                            selectionDetail.ToText = toSelectionItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.ToText = toSelectionItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.ToText = UC_MMSelectionBox3.ListBoxDetail.SelectedItemValue;
                    }
                }

                return selectionDetail;
            }
            // Selects SelectionText in box 1 and writes the from and to texts straight into the
            // stored selected values of boxes 2 and 3. An empty FromText or ToText leaves that
            // box's earlier value in place rather than clearing it, so call DeselectAll first to
            // start from a clean state.
            set
            {
                var temp = new List<string> {value.SelectionText};
                UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(temp, MMListSelectionType.Single, true);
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
        /// Same resolution as Selection1, applied to the second group: box 4 for the comparison,
        /// box 5 for the from value and box 6 for the to value.
        /// </summary>
        public SelectionDetail Selection2
        {
            get
            {
                var selectionDetail = new SelectionDetail
                {
                    SelectionText = UC_MMSelectionBox4.ListBoxDetail.SelectedItemValue
                };
                if (UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.FromText = UC_MMSelectionBox5.ListBoxDetail.SpecificValue;
                }
                else
                {
                    var fromSelectionItem = UC_MMSelectionBox5.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (fromSelectionItem != null)
                    {
                        if (fromSelectionItem.IsMainTableField)
                        {
                            selectionDetail.FromText = fromSelectionItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.FromText = fromSelectionItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.FromText = UC_MMSelectionBox5.ListBoxDetail.SelectedItemValue;
                    }
                }

                if (UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    selectionDetail.ToText = UC_MMSelectionBox6.ListBoxDetail.SpecificValue;
                }
                else
                {
                    var toSelectionItem = UC_MMSelectionBox6.ListBoxDetail.SelectionListItems.Where(x => x.ItemText.Equals(UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (toSelectionItem != null)
                    {
                        if (toSelectionItem.IsMainTableField)
                        {
                            selectionDetail.ToText = toSelectionItem.FieldName;
                        }
                        else
                        {
                            selectionDetail.ToText = toSelectionItem.ItemText;
                        }
                    }
                    else
                    {
                        selectionDetail.ToText = UC_MMSelectionBox6.ListBoxDetail.SelectedItemValue;
                    }
                }

                return selectionDetail;
            }
            // Same as the Selection1 setter for boxes 4 to 6; empty from or to texts leave the
            // existing values of boxes 5 and 6 unchanged.
            set
            {
                var temp = new List<string> { value.SelectionText };
                UC_MMSelectionBox4.ListBoxDetail.SelectItemsInList(temp, MMListSelectionType.Single, true);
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

        /// <summary>
        /// Handles a new comparison in box 4 and shows the value boxes it needs. Matching ignores
        /// case through ToUpper, and a null text becomes empty and falls to the default case, which
        /// hides both value boxes.
        /// </summary>
        public void UC_MMSelectionBox4_SelectionChanged(object source,
            SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            var selCat = selectionBoxChangedEventArgs.SelectedText;
            switch ((selCat ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    // A single comparison puts its text in box 4's list title and shows only box
                    // 5. Box 5's title is left as it was, so a title set by an earlier range
                    // choice stays in place.
                    UC_MMSelectionBox4.ListBoxDetail.ListBoxTitle = selCat;
                    UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    UC_MMSelectionBox6.Visibility = Visibility.Collapsed;
                    break;
                // Range choices show both value boxes and label them as the lower and the upper
                // bound.
                case "> AND <":
                    UC_MMSelectionBox5.ListBoxDetail.ListBoxTitle = "IS > THAN";
                    UC_MMSelectionBox6.ListBoxDetail.ListBoxTitle = "IS < THAN";
                    UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    UC_MMSelectionBox6.Visibility = Visibility.Visible;
                    break;
                case ">= AND <=":
                    UC_MMSelectionBox5.ListBoxDetail.ListBoxTitle = "IS >= THAN";
                    UC_MMSelectionBox6.ListBoxDetail.ListBoxTitle = "IS <= THAN";
                    UC_MMSelectionBox5.Visibility = Visibility.Visible;
                    UC_MMSelectionBox6.Visibility = Visibility.Visible;
                    break;
                default:
                    UC_MMSelectionBox5.Visibility = Visibility.Collapsed;
                    UC_MMSelectionBox6.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        /// <summary>
        /// Same as the box 4 handler for the first group. Here a single comparison sets box 1's
        /// HeaderText instead of its list title, and the collapsed header on box 1 is not made
        /// visible by this step.
        /// </summary>
        public void UC_MMSelectionBox1_SelectionChanged(object source,
            SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
        {
            var selCat = selectionBoxChangedEventArgs.SelectedText;
            switch ((selCat ?? string.Empty).ToUpper())
            {
                case "IS = TO":
                case "IS > THAN":
                case "IS < THAN":
                case "IS >= TO":
                case "IS <= TO":
                    UC_MMSelectionBox1.HeaderText = selCat;
                    UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
                    break;
                // Range choices show both value boxes; box 2 takes the lower-bound title and box 3
                // the upper-bound title.
                case "> AND <":
                    UC_MMSelectionBox2.ListBoxDetail.ListBoxTitle = "IS > THAN";
                    UC_MMSelectionBox3.ListBoxDetail.ListBoxTitle = "IS < THAN";
                    UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    UC_MMSelectionBox3.Visibility = Visibility.Visible;
                    break;
                case ">= AND <=":
                    UC_MMSelectionBox2.ListBoxDetail.ListBoxTitle = "IS >= THAN";
                    UC_MMSelectionBox3.ListBoxDetail.ListBoxTitle = "IS <= THAN";
                    UC_MMSelectionBox2.Visibility = Visibility.Visible;
                    UC_MMSelectionBox3.Visibility = Visibility.Visible;
                    break;
                // Any other text, including empty or null, hides both value boxes but leaves their
                // stored values and typed amounts as they are.
                default:
                    UC_MMSelectionBox2.Visibility = Visibility.Collapsed;
                    UC_MMSelectionBox3.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
