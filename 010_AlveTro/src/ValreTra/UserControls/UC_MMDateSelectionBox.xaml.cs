/*
 * Combines two list-based operator pickers with date pickers so that a user can build up to two
 * date conditions, each either a single comparison or a from/to range. Choosing an operator in a
 * list box triggers the matching change handler, which shows one or both date pickers and their
 * labels and moves focus to the first picker. The Selection1 and Selection2 properties read or
 * restore each condition as text: the operator, the from date and the to date. The DateOne to
 * DateFour values sit beside the pickers, and the Selection setters keep them in step.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AlveTro.ValreTra.UserControls;

/// <summary>
/// Interaction logic for UC_MMDateSelectionBox.xaml
/// </summary>
public partial class UC_MMDateSelectionBox : UserControl
{
    /// <summary>
    /// Start at DateTime.MinValue, because new DateTime() is the default value. The Selection
    /// setters replace them whenever they parse a non-empty date.
    /// </summary>
    private DateTime dateOneLocal { get; set; } = new DateTime();
    private DateTime dateTwoLocal { get; set; } = new DateTime();

    private DateTime dateThreeLocal { get; set; } = new DateTime();

    private DateTime dateFourLocal { get; set; } = new DateTime();

    public int WidthFactor { get; set; } = 2;

    private string fieldName1Local { get; set; } = string.Empty;
    private string subWindowText1Local { get; set; } = string.Empty;
    private string subWindowText2Local { get; set; } = string.Empty;

    private string subWindowTooltip1Local { get; set; } = string.Empty;
    private string subWindowTooltip2Local { get; set; } = string.Empty;

    private string listBoxTitleLocal { get; set; } = string.Empty;

    private string _listBoxShortName { get; set; } = string.Empty;



    /// <summary>
    /// Both list boxes get their own SelectionBoxDetail of type DateSelection for the same short
    /// name. This must happen before any property that reaches ListBoxDetail is set, because
    /// ListBoxShortName, DeselectAll and the Selection properties all use it.
    /// </summary>
    public UC_MMDateSelectionBox(string inLevelListShortName)
    {
        InitializeComponent();
        SelectionBoxDetail detail = new SelectionBoxDetail(MMListBoxType.DateSelection, inLevelListShortName);

        UC_MMSelectionBox1.ListBoxDetail = detail;
        SelectionBoxDetail detail2 = new SelectionBoxDetail(MMListBoxType.DateSelection, inLevelListShortName);

        UC_MMSelectionBox2.ListBoxDetail = detail2;

        UC_MMSelectionBox1.OnMMSelectionBoxChanged += UC_MMSelectionBox1_SelectionChanged;

        // Every range control starts hidden and appears only once an operator is chosen in a
        // change handler or a date is restored through a Selection setter.
        lblRangeFrom1.Visibility = Visibility.Collapsed;
        dtePick1.Visibility = Visibility.Collapsed;
        BorderTo1.Visibility = Visibility.Collapsed;
        BorderFrom1.Visibility = Visibility.Collapsed;
        lblRangeTo1.Visibility = Visibility.Collapsed;
        dtePick2.Visibility = Visibility.Collapsed;

        //UC_MMSelectionBox2
        lblRangeFrom2.Visibility = Visibility.Collapsed;
        dtePick3.Visibility = Visibility.Collapsed;
        BorderTo2.Visibility = Visibility.Collapsed;
        BorderFrom2.Visibility = Visibility.Collapsed;
        lblRangeTo2.Visibility = Visibility.Collapsed;
        dtePick4.Visibility = Visibility.Collapsed;
        // The list box headers are hidden because the Caption text block, set through
        // ListBoxTitle, serves as the visible title.
        UC_MMSelectionBox1.HeaderVisible = Visibility.Collapsed;
        UC_MMSelectionBox2.HeaderVisible = Visibility.Collapsed;

        // The second tab starts collapsed, so at first only the first condition can be seen.
        DXTabItem2.Visibility = Visibility.Collapsed;

    }

    /// <summary>
    /// Clears the list selections and the stored operator values of both boxes, then hides all six
    /// range controls of each box. Picker dates and the DateOne to DateFour values are left as they
    /// are, so a later Selection getter can still return the old dates.
    /// </summary>
    public void DeselectAll()
    {
        UC_MMSelectionBox1.ListBoxDetail.DeselectAll();
        UC_MMSelectionBox2.ListBoxDetail.DeselectAll();

        UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue = string.Empty;
        UC_MMSelectionBox1.ListBoxDetail.SpecificValue = string.Empty;
        UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue = string.Empty;
        UC_MMSelectionBox2.ListBoxDetail.SpecificValue = string.Empty;

        lblRangeFrom1.Visibility = Visibility.Collapsed;
        BorderFrom1.Visibility = Visibility.Collapsed;
        dtePick1.Visibility = Visibility.Collapsed;
        lblRangeTo1.Visibility = Visibility.Collapsed;
        BorderTo1.Visibility = Visibility.Collapsed;
        dtePick2.Visibility = Visibility.Collapsed;

        //UC_MMSelectionBox2
        lblRangeFrom2.Visibility = Visibility.Collapsed;
        BorderFrom2.Visibility = Visibility.Collapsed;
        dtePick3.Visibility = Visibility.Collapsed;
        lblRangeTo2.Visibility = Visibility.Collapsed;
        BorderTo2.Visibility = Visibility.Collapsed;
        dtePick4.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Holding the value here and pushing it into both ListBoxDetail objects keeps the two boxes on
    /// the same level list. It replaces the short name passed to the constructor.
    /// </summary>
    public string ListBoxShortName
    {
        get
        {
            return _listBoxShortName;
        }
        set
        {
            _listBoxShortName = value;
            UC_MMSelectionBox1.ListBoxDetail.LevelListShortNames = value;
            UC_MMSelectionBox2.ListBoxDetail.LevelListShortNames = value;
        }
    }

    /// <summary>
    /// Only stored; setting it changes nothing on screen.
    /// </summary>
    public string FieldName1
    {
        get
        { return fieldName1Local; }
        set
        { fieldName1Local = value; }
    }

    public string ListBoxTitle
    {
        get
        { return listBoxTitleLocal; }
        set
        {
            listBoxTitleLocal = value;
            // Mirrors the title into the visible caption, so the getter and the screen stay in
            // step.
            Caption.Text = value;
        }
    }

    public string SubWindowText1
    {
        get
        { return subWindowText1Local; }
        set
        {
            subWindowText1Local = value;
            DXTabItem1.Header = value;
        }
    }

    public string SubWindowText2
    {
        get
        { return subWindowText2Local; }
        set
        {
            subWindowText2Local = value;
            DXTabItem2.Header = value;
        }
    }

    public string SubWindowTooltip1
    {
        get
        { return subWindowTooltip1Local; }
        set
        {
            subWindowTooltip1Local = value;
            DXTabItem1.ToolTip = value;
        }
    }

    public string SubWindowTooltip2
    {
        get
        { return subWindowTooltip2Local; }
        set
        {
            subWindowTooltip2Local = value;
            DXTabItem2.ToolTip = value;
        }
    }

    /// <summary>
    /// Holds the first box's from date. The Selection1 setter writes it together with dtePick1, but
    /// a date picked by hand is not copied here. Read Selection1 to get what the picker shows.
    /// </summary>
    public DateTime DateOne
    {
        get { return dateOneLocal; }
        set { dateOneLocal = value; }
    }

    public DateTime DateTwo
    {
        get { return dateTwoLocal; }
        set { dateTwoLocal = value; }
    }

    public DateTime DateThree
    {
        get { return dateThreeLocal; }
        set { dateThreeLocal = value; }
    }

    public DateTime DateFour
    {
        get { return dateFourLocal; }
        set { dateFourLocal = value; }
    }

    /// <summary>
    /// The getter builds a fresh SelectionDetail each time from the first list box and dtePick1 and
    /// dtePick2. The setter puts a saved condition back into the same controls.
    /// </summary>
    public SelectionDetail Selection1
    {
        get
        {
            SelectionDetail SelValuesLocal = new SelectionDetail();

            SelValuesLocal.SelectionText = UC_MMSelectionBox1.ListBoxDetail.SelectedItemValue;
            // SelectedDate is a nullable DateTime, and ToString on an empty nullable gives an
            // empty string. So a blank picker yields an empty FromText, and the setter then skips
            // it.
            SelValuesLocal.FromText = dtePick1.SelectedDate.ToString();
            SelValuesLocal.ToText = dtePick2.SelectedDate.ToString();
            return SelValuesLocal;
        }
        set
        {
            // The single operator text is wrapped in a one-element list because SelectItemsInList
            // takes a list of values to select.
            System.Collections.Generic.List<string> values = new List<string> { value.SelectionText }.ToList();
            UC_MMSelectionBox1.ListBoxDetail.SelectItemsInList(values, MMListSelectionType.ListBox, true);
            // An empty or null date leaves the stored date and the picker unchanged. It does not
            // clear them.
            if (!string.IsNullOrEmpty(value.FromText))
            {
                // DateTime.Parse reads the text in the current culture, as the getter's ToString
                // writes it. Text it cannot read throws a FormatException. For example, "3/15/2024
                // 12:00:00 AM" under en-US becomes 15 March 2024 and is shown in dtePick1.
                dateOneLocal = DateTime.Parse(value.FromText);
                dtePick1.SelectedDate = dateOneLocal;
                // Only the picker is made visible here; its label and border keep whatever
                // visibility they had.
                dtePick1.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(value.ToText))
            {
                dateTwoLocal = DateTime.Parse(value.ToText);
                dtePick2.SelectedDate = dateTwoLocal;
                dtePick2.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Works like Selection1, but for the second list box with dtePick3, dtePick4 and the DateThree
    /// and DateFour values.
    /// </summary>
    public SelectionDetail Selection2
    {
        get
        {
            SelectionDetail SelValuesLocal = new SelectionDetail();

            SelValuesLocal.SelectionText = UC_MMSelectionBox2.ListBoxDetail.SelectedItemValue;
            SelValuesLocal.FromText = dtePick3.SelectedDate.ToString();
            SelValuesLocal.ToText = dtePick4.SelectedDate.ToString();
            return SelValuesLocal;
        }
        set
        {
            System.Collections.Generic.List<string> values = new List<string> { value.SelectionText }.ToList();
            UC_MMSelectionBox2.ListBoxDetail.SelectItemsInList(values, MMListSelectionType.ListBox, true);
            if (!string.IsNullOrEmpty(value.FromText))
            {
                dateThreeLocal = DateTime.Parse(value.FromText);
                dtePick3.SelectedDate = dateThreeLocal;
                dtePick3.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(value.ToText))
            {
                dateFourLocal = DateTime.Parse(value.ToText);
                dtePick4.SelectedDate = dateFourLocal;
                dtePick4.Visibility = Visibility.Visible;
            }
        }
    }




    /// <summary>
    /// Sets the range controls of the second box from the chosen operator text, following the same
    /// rules as UC_MMSelectionBox1_SelectionChanged.
    /// </summary>
    public void UC_MMSelectionBox2_SelectionChanged(string SelectedText, string BoxName)
    {
        switch (SelectedText.ToUpper() ?? string.Empty)
        {
            case "IS = TO":
            case "IS > THAN":
            case "IS < THAN":
            case "IS >= TO":
            case "IS <= TO":
                // A single comparison shows only the from picker. The label shows the operator
                // exactly as selected, not upper-cased.
                lblRangeFrom2.Text = SelectedText;
                lblRangeFrom2.Visibility = Visibility.Visible;
                dtePick3.Visibility = Visibility.Visible;
                BorderFrom2.Visibility = Visibility.Visible;
                BorderTo2.Visibility = Visibility.Collapsed;
                lblRangeTo2.Visibility = Visibility.Collapsed;
                dtePick4.Visibility = Visibility.Collapsed;
                dtePick3.Focus();
                break;
            // A two-sided range shows both pickers, and the labels are split into their lower and
            // upper comparisons.
            case "> AND <":
                lblRangeFrom2.Text = "IS > THAN";
                lblRangeTo2.Text = "IS < THAN";
                lblRangeFrom2.Visibility = Visibility.Visible;
                dtePick3.Visibility = Visibility.Visible;
                BorderFrom2.Visibility = Visibility.Visible;
                BorderTo2.Visibility = Visibility.Visible;
                lblRangeTo2.Visibility = Visibility.Visible;
                dtePick4.Visibility = Visibility.Visible;
                dtePick3.Focus();
                break;
            case ">= AND <=":
                lblRangeFrom2.Text = "IS >= THAN";
                lblRangeTo2.Text = "IS <= THAN";
                lblRangeFrom2.Visibility = Visibility.Visible;
                dtePick3.Visibility = Visibility.Visible;
                BorderFrom2.Visibility = Visibility.Visible;
                BorderTo2.Visibility = Visibility.Visible;
                lblRangeTo2.Visibility = Visibility.Visible;
                dtePick4.Visibility = Visibility.Visible;
                dtePick3.Focus();
                break;
            // Any other text, including an unmatched operator, hides every range control for this
            // box.
            default:
                lblRangeFrom2.Visibility = Visibility.Collapsed;
                dtePick3.Visibility = Visibility.Collapsed;
                BorderTo2.Visibility = Visibility.Collapsed;
                BorderFrom2.Visibility = Visibility.Collapsed;
                lblRangeTo2.Visibility = Visibility.Collapsed;
                dtePick4.Visibility = Visibility.Collapsed;
                break;

        }
    }

    /// <summary>
    /// Runs when the first list box raises OnMMSelectionBoxChanged. It switches the first box's
    /// date controls between three layouts: a single comparison, a two-sided range, or hidden.
    /// </summary>
    public void UC_MMSelectionBox1_SelectionChanged(object source, SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
    {
        string SelectedText = selectionBoxChangedEventArgs.SelectedText;
        // Matching is case-insensitive because the text is upper-cased first. A null
        // SelectedText is matched as empty.
        switch ((SelectedText ?? string.Empty).ToUpper())
        {
            case "IS = TO":
            case "IS > THAN":
            case "IS < THAN":
            case "IS >= TO":
            case "IS <= TO":
                // For example, choosing "Is > than" shows "Is > than" in the label together with
                // one date picker, and moves focus there so a date can be typed at once.
                lblRangeFrom1.Text = SelectedText;
                lblRangeFrom1.Visibility = Visibility.Visible;
                dtePick1.Visibility = Visibility.Visible;
                BorderFrom1.Visibility = Visibility.Visible;
                BorderTo1.Visibility = Visibility.Collapsed;
                lblRangeTo1.Visibility = Visibility.Collapsed;
                dtePick2.Visibility = Visibility.Collapsed;
                dtePick1.Focus();
                break;
            // Both pickers are shown. dtePick1 takes the lower bound and dtePick2 the upper bound,
            // under labels "IS > THAN" and "IS < THAN".
            case "> AND <":
                lblRangeFrom1.Text = "IS > THAN";
                lblRangeTo1.Text = "IS < THAN";
                lblRangeFrom1.Visibility = Visibility.Visible;
                dtePick1.Visibility = Visibility.Visible;
                BorderFrom1.Visibility = Visibility.Visible;
                BorderTo1.Visibility = Visibility.Visible;
                lblRangeTo1.Visibility = Visibility.Visible;
                dtePick2.Visibility = Visibility.Visible;
                dtePick1.Focus();
                break;
            // Same layout as the strict range, but the labels read "IS >= THAN" and "IS <= THAN".
            case ">= AND <=":
                lblRangeFrom1.Text = "IS >= THAN";
                lblRangeTo1.Text = "IS <= THAN";
                lblRangeFrom1.Visibility = Visibility.Visible;
                dtePick1.Visibility = Visibility.Visible;
                BorderFrom1.Visibility = Visibility.Visible;
                BorderTo1.Visibility = Visibility.Visible;
                lblRangeTo1.Visibility = Visibility.Visible;
                dtePick2.Visibility = Visibility.Visible;
                dtePick1.Focus();
                break;
            // Hiding the pickers leaves their dates in place, so Selection1 can still report them
            // after the operator is cleared.
            default:
                lblRangeFrom1.Visibility = Visibility.Collapsed;
                dtePick1.Visibility = Visibility.Collapsed;
                BorderTo1.Visibility = Visibility.Collapsed;
                BorderFrom1.Visibility = Visibility.Collapsed;
                lblRangeTo1.Visibility = Visibility.Collapsed;
                dtePick2.Visibility = Visibility.Collapsed;
                break;

        }
    }
}
