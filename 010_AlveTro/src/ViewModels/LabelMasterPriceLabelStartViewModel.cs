/*
 * Lets the user pick a starting price label using the same hover, right click and leave flow as
 * the bin label picker. Here each grid row stands for a single label: visible columns 0 and 1 both
 * read the row's C1. As in the bin picker, cellClicked is the only state shared between the
 * handlers and is 0 until the first right click.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Grid;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class LabelMasterPriceLabelStartViewModel : ViewModelBase, IDocumentContent
{
    protected LabelMasterPriceLabelStartViewModel()
    {
        // Eight rows are created with the 1-based row numbers 1–8 and stored at list indexes 0–7.
        List<PriceLabelButtonRow> labelButtonRows = new();  
        for (int i = 1; i <= 8; i++)
        {
            labelButtonRows.Add(PriceLabelButtonRow.Create(i));
        }
        LabelButtonList = new ObservableCollection<PriceLabelButtonRow>(labelButtonRows);
     }

    public DevExpress.Mvvm.IDocumentOwner? DocumentOwner { get; set; }
    public virtual ObservableCollection<PriceLabelButtonRow> LabelButtonList { get; set; }
    public virtual PriceLabelButtonRow SelectedItem { get; set; }
    public virtual int StartColumn { get; set; }
    public virtual int StartRow { get; set; }
    public object? Title { get; set; }
    public static LabelMasterPriceLabelStartViewModel Create() => ViewModelSource.Create(()=>new LabelMasterPriceLabelStartViewModel());

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    /// <summary>
    /// This holds the label number from the last right click, which OnMouseLeave reapplies so the
    /// display returns to the chosen start.
    /// </summary>
    int cellClicked;
    public void OnMouseLeave(MouseEventArgs e)
    {
        SetVisible(cellClicked);
        SetMouseOver(cellClicked);
        RaisePropertiesChanged();
    }
    public void OnMouseMove(MouseEventArgs e)
    {
        if (e.Source is TableView tableView)
        {
            TableViewHitInfo hit = tableView.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (hit.InRowCell)
            {
                int rowHandle = hit.RowHandle;
                // The row handle is used as a list index, which matches the hovered row only while
                // grid rows appear in list order.
                PriceLabelButtonRow row = LabelButtonList[rowHandle];
                int cellValue = 0;
                int columnIndex = hit.Column.VisibleIndex;
                // Either column resolves to C1. Any other column leaves cellValue at 0, so no
                // label is flagged.
                switch (columnIndex)
                {
                    case 0:
                    case 1:
                        cellValue = row.C1.LabelNumber;
                        break;
                }
                SetMouseOver(cellValue);
                RaisePropertiesChanged();
            }
        }
    }
    public void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (e.Source is TableView tableView)
        {
            TableViewHitInfo hit = tableView.CalcHitInfo(e.OriginalSource as DependencyObject);
            if (hit.InRowCell)
            {
                if (tableView.DataControl.GetRow(hit.RowHandle) is not PriceLabelButtonRow row) return;
                int columnIndex = hit.Column.VisibleIndex;
                int cellValue = 0;
                // StartColumn is fixed at 1 whichever of the two columns was clicked.
                StartColumn = 1;
                switch (columnIndex)
                {
                    case 0:
                    case 1:
                        cellValue = row.C1.LabelNumber;
                        break;
                }
                cellClicked = cellValue;
                // This is integer division by 8: a clicked label number of 12 gives StartRow 1,
                // and any number from 0 to 7 gives 0.
                StartRow = Convert.ToInt32(Math.Floor(Convert.ToDouble(cellClicked / 8)));
                SetVisible(cellValue);
                RaisePropertiesChanged();
            }
        }
    }
    /// <summary>
    /// Each row receives the same cell value, so hover flags are decided by label number alone, not
    /// by grid position.
    /// </summary>
    void SetMouseOver(int cellValue)
    {
        foreach (PriceLabelButtonRow row in LabelButtonList)
        {
            row.ChangeMouseOver(cellValue);
        }
    }
    void SetVisible(int cellValue)
    {
        foreach (PriceLabelButtonRow row in LabelButtonList)
        {
            row.ChangeVisibility(cellValue);
        }
    }
}
