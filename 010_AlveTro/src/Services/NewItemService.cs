/*
 * Lets callers drive an attached DevExpress grid: AddItem focuses its first column and opens an
 * editor there, while DeleteItem only refocuses that column.
 */
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;

namespace AlveTro.Services
{
    public class NewItemService : ServiceBase, INewItemService
    {
        /// <summary>
        /// The attached object must be a GridControl, or this cast throws on every call.
        /// </summary>
        GridControl AssociatedGrid => (GridControl)AssociatedObject;

        public void AddItem()
        {
            AssociatedGrid.CurrentColumn = AssociatedGrid.Columns[0];
            AssociatedGrid.View.ShowEditor();
        }

        public void DeleteItem()
        {
            AssociatedGrid.CurrentColumn = AssociatedGrid.Columns[0];
        }
    }
}
