/*
 * Lets code fill a grid's new-item row by field name. The constructor takes the grid and row
 * handle from the InitNewRow arguments, whose Source must be a TableView, and both accessors read
 * or write that row's cells.
 */
namespace AlveTro.ViewModels;

using DevExpress.Xpf.Grid;
using AlveTro.Helper;

public class NewItemRowPropertyProvider : INewItemRowPropertyProvider
{
    public NewItemRowPropertyProvider(InitNewRowEventArgs args)
    {
        GridControl = ((TableView)args.Source).Grid;
        RowHandle = args.RowHandle;
    }

    protected GridControl GridControl { get; private set; }

    protected int RowHandle { get; private set; }

    public virtual object GetPropertyValue(string fieldName)
    {
        return GridControl.GetCellValue(RowHandle, fieldName);
    }

    public virtual void SetPropertyValue(string fieldName, object value)
    {
        GridControl.SetCellValue(RowHandle, fieldName, value);
    }
}
