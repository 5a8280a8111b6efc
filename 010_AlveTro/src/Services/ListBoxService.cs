/*
 * Lets callers scroll an attached DevExpress ListBoxEdit so a given item is brought into view.
 */
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Editors;

namespace AlveTro.Services;

public class ListBoxService : ServiceBase, IListBoxService
{
    #region IListBoxService members

    public void ScrollToItem(object item)
    {
        // Does nothing when the service is attached to another control or none.
        if (AssociatedObject is not ListBoxEdit le) return;
        le.ScrollIntoView(item);
    }

    #endregion
}
