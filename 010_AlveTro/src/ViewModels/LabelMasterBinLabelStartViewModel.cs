/*
 * Drives an 8×8 grid of label slots numbered 0–63 from which the user picks the first label to
 * print. Hovering over a cell flags every label before it as MouseOver. A right click fixes that
 * cell as the start, excludes the earlier labels and records StartRow and StartColumn. Leaving the
 * grid reapplies the clicked state. The only state the handlers share is cellClicked, which is 0
 * until the first click, so leaving before any click shows every label included and none hovered.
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
public class LabelMasterBinLabelStartViewModel : ViewModelBase, IDocumentContent
{

    protected LabelMasterBinLabelStartViewModel()
    {
        // Rows 1–8 are stored at list indexes 0–7, so list index r holds labels r*8 to r*8+7.
        List<LabelButtonRow> labelButtonRows = new();
        for (int i = 1; i <= 8; i++)
        {
            labelButtonRows.Add(LabelButtonRow.Create(i));
        }
        LabelButtonList = new ObservableCollection<LabelButtonRow>(labelButtonRows);
     }

    public DevExpress.Mvvm.IDocumentOwner? DocumentOwner { get; set; }
    public virtual ObservableCollection<LabelButtonRow> LabelButtonList { get; set; }
    public virtual LabelButtonRow SelectedItem { get; set; }
    public virtual int StartColumn { get; set; }
    public virtual int StartRow { get; set; }
    public object? Title { get; set; }
    public static LabelMasterBinLabelStartViewModel Create() => ViewModelSource.Create(()=>new LabelMasterBinLabelStartViewModel());

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    /// <summary>
    /// This holds the label number of the last right click. It persists across mouse leaves and is
    /// what OnMouseLeave restores.
    /// </summary>
    int cellClicked;
    public void OnMouseLeave(MouseEventArgs e)
    {
        // Both flags are recomputed from the click, so the hover highlight snaps back to the
        // chosen start: after a click on label 19, labels 0–18 stay excluded and flagged.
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
                // The hit's row handle indexes LabelButtonList directly, which matches the hovered
                // row only while grid rows appear in list order.
                LabelButtonRow row = LabelButtonList[rowHandle];
                int cellValue = 0;
                int columnIndex = hit.Column.VisibleIndex;
                // Visible columns 0–7 map to C1–C8. Any other index leaves cellValue at 0, which
                // flags no label. For example, row index 2, column 3 reads C4, label 19, and flags
                // labels 0–18.
                switch (columnIndex)
                {
                    case 0:
                        cellValue = row.C1.LabelNumber;
                        break;
                    case 1:
                        cellValue = row.C2.LabelNumber;
                        break;
                    case 2:
                        cellValue = row.C3.LabelNumber;
                        break;
                    case 3:
                        cellValue = row.C4.LabelNumber;
                        break;
                    case 4:
                        cellValue = row.C5.LabelNumber;
                        break;
                    case 5:
                        cellValue = row.C6.LabelNumber;
                        break;
                    case 6:
                        cellValue = row.C7.LabelNumber;
                        break;
                    case 7:
                        cellValue = row.C8.LabelNumber;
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
                // The row is read from the clicked row handle, so a right click on a row that is
                // not selected reads that row's cells.
                if (tableView.DataControl.GetRow(hit.RowHandle) is not LabelButtonRow row) return;
                int columnIndex = hit.Column.VisibleIndex;
                int cellValue = 0;
                // This is the zero-based visible column of the click.
                StartColumn = columnIndex;
                switch (columnIndex)
                {
                    case 0:
                        cellValue = row.C1.LabelNumber;
                        break;
                    case 1:
                        cellValue = row.C2.LabelNumber;
                        break;
                    case 2:
                        cellValue = row.C3.LabelNumber;
                        break;
                    case 3:
                        cellValue = row.C4.LabelNumber;
                        break;
                    case 4:
                        cellValue = row.C5.LabelNumber;
                        break;
                    case 5:
                        cellValue = row.C6.LabelNumber;
                        break;
                    case 6:
                        cellValue = row.C7.LabelNumber;
                        break;
                    case 7:
                        cellValue = row.C8.LabelNumber;
                        break;
                }
                cellClicked = cellValue;
                // cellClicked / 8 is already integer division, giving the zero-based row: label 19
                // gives StartRow 2, and the column index gives 3.
                StartRow = Convert.ToInt32(Math.Floor(Convert.ToDouble(cellClicked / 8)));
                // Labels below the clicked one are excluded; the clicked label and all later ones
                // remain included.
                SetVisible(cellValue);
                RaisePropertiesChanged();
            }
        }
    }
    /// <summary>
    /// The same value is sent to every row, so the hover boundary runs across row ends: a value of
    /// 10 flags all of row 0 and the first two labels of row 1.
    /// </summary>
    void SetMouseOver(int cellValue)
    {
        foreach (LabelButtonRow row in LabelButtonList)
        {
            row.ChangeMouseOver(cellValue);
        }
    }
    void SetVisible(int cellValue)
    {
        foreach (LabelButtonRow row in LabelButtonList)
        {
            row.ChangeVisibility(cellValue);
        }
    }
}
