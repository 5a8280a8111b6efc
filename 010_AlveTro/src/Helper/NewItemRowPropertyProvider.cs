/*
 * Reads and writes cell values of the grid row being initialized, addressed by that row's handle.
 */
using DevExpress.Xpf.Grid;

namespace AlveTro.Helper
{
    public class NewItemRowPropertyProvider : INewItemRowPropertyProvider
    {
        public NewItemRowPropertyProvider(InitNewRowEventArgs args)
        {
            // The event source must be a GridViewBase, or this cast throws InvalidCastException;
            // the grid and row handle are captured once and used by every later get and set.
            GridControl = ((GridViewBase)args.Source).Grid;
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
}
