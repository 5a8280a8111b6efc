/*
 * Makes a DevExpress GridControl select whole columns instead of single cells. A mouse click on a
 * column, a Left or Right arrow key, or a change of current column each clear the selection and
 * then select every visible row of one column, with the work wrapped in BeginSelection and
 * EndSelection. After each selection change, every column's Tag is set to true only when all of
 * its visible rows are selected and to false otherwise. This leaves Tag as a per-column selected
 * flag.
 */
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Grid;
using System.Linq;
using System.Windows.Input;

namespace AlveTro.Xaml.Behaviors
{
  public class ColumnSelectionBehavior : Behavior<GridControl>
  {
    protected override void OnAttached()
    {
      base.OnAttached();
      AssociatedObject.PreviewMouseDown += this.AssociatedObject_PreviewMouseDown;
      AssociatedObject.SelectionChanged += this.AssociatedObject_SelectionChanged;
      AssociatedObject.PreviewKeyDown += this.AssociatedObject_PreviewKeyDown;
      AssociatedObject.CurrentColumnChanged += this.AssociatedObject_CurrentColumnChanged;
    }

    protected override void OnDetaching()
    {
      AssociatedObject.SelectionChanged -= this.AssociatedObject_SelectionChanged;
      AssociatedObject.PreviewMouseDown -= this.AssociatedObject_PreviewMouseDown;
      AssociatedObject.PreviewKeyDown -= this.AssociatedObject_PreviewKeyDown;
      base.OnDetaching();
    }

    /// <summary>
    /// Keeps the column selection in step with CurrentColumn when it is changed by means other than
    /// the handlers below. A null current column leaves the selection alone.
    /// </summary>
    private void AssociatedObject_CurrentColumnChanged(object sender, CurrentColumnChangedEventArgs e)
    {
      if (AssociatedObject.CurrentColumn == null)
        return;
      // BeginSelection and EndSelection group the clear and the reselect into one selection
      // update.
      AssociatedObject.BeginSelection();
      AssociatedObject.UnselectAll();
      // The current column itself is selected.
      GridColumn gridColumn = AssociatedObject.CurrentColumn;
      ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View).SelectCells(0, gridColumn, AssociatedObject.VisibleRowCount - 1, gridColumn);
      AssociatedObject.EndSelection();
    }

    private void AssociatedObject_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (AssociatedObject.CurrentColumn == null)
        return;
      // Visible columns in display order, so a column's VisibleIndex is its position in this list.
      var visibleColumns = ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View).VisibleColumns;
      // Right on the last column is swallowed, which keeps the index used below from running past
      // the end of the visible columns.
      if (e.Key == Key.Right && AssociatedObject.CurrentColumn.VisibleIndex >= visibleColumns.Count - 1)
      {
        e.Handled = true;
      }
      else
      {
        // Left on the first column (VisibleIndex 0) is swallowed in the same way, returning before
        // index -1 could be read.
        if (e.Key == Key.Left)
        {
          int visibleIndex = AssociatedObject.CurrentColumn.VisibleIndex;
          if (visibleIndex <= 0)
          {
            e.Handled = true;
            return;
          }
        }

        if (e.Key == Key.Right || e.Key == System.Windows.Input.Key.Left)
        {
          AssociatedObject.BeginSelection();
          AssociatedObject.UnselectAll();
          // num is +1 for Right and -1 for Left. For example, with the current column at
          // VisibleIndex 2, Right picks visibleColumns[3], makes it current, and selects rows 0 to
          // VisibleRowCount-1 in it.
          int num = e.Key == System.Windows.Input.Key.Right ? 1 : -1;
          GridColumn gridColumn = visibleColumns[AssociatedObject.CurrentColumn.VisibleIndex + num];
          AssociatedObject.CurrentColumn = gridColumn;
          ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View).SelectCells(0, gridColumn, AssociatedObject.VisibleRowCount - 1, gridColumn);
          AssociatedObject.EndSelection();
        }

        // Every key that reaches this point is marked handled, arrows or not, so the grid never
        // runs its own key handling while a column is current.
        e.Handled = true;
      }
    }

    private void AssociatedObject_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // CalcHitInfo maps the element under the mouse to a grid region and column. A null result
      // leaves the click to the grid.
      TableViewHitInfo viewHitInfo = ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View).CalcHitInfo(e.OriginalSource as System.Windows.DependencyObject);
      if (viewHitInfo == null)
        return;
      TableViewHitTest hitTest = viewHitInfo.HitTest;
      // Hits with these two HitTest values pass through untouched, so the grid handles them
      // itself, as do hits on no column; any other hit selects the clicked column.
      if ((int)hitTest == 15 || (int)hitTest == 14)
        return;
      if (viewHitInfo.Column == null)
        return;
      AssociatedObject.BeginSelection();
      AssociatedObject.UnselectAll();
      GridColumn column = viewHitInfo.Column;
      ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View).SelectCells(0, column, AssociatedObject.VisibleRowCount - 1, column);
      AssociatedObject.EndSelection();
      // Marking the click handled stops the grid from applying its own cell selection on top of
      // the column selection.
      e.Handled = true;
    }

    private void AssociatedObject_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
      // Every tag is reset first, so a column that has left the selection goes back to false.
      foreach (GridColumn column in AssociatedObject.Columns)
        column.Tag = false;
      // Selected cells are grouped by FieldName, and a column counts only when its group size
      // equals VisibleRowCount. With 10 visible rows, 10 selected cells in one column set its Tag
      // to true, while 9 leave it false.
      foreach (string fieldName in ((DevExpress.Xpf.Grid.TableView)AssociatedObject.View)
        .GetSelectedCells()
        .GroupBy<GridCell, string>(x => x.Column.FieldName)
        .Where<IGrouping<string, GridCell>>(x => x.Count<GridCell>() == AssociatedObject.VisibleRowCount)
        .Select<IGrouping<string, GridCell>, string>(x => x.Key))
        AssociatedObject.Columns[fieldName].Tag = true;
    }
  }
}
