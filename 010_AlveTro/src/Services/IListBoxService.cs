/*
 * Declares one call that scrolls a list box to the given item.
 */
namespace AlveTro.Services;

public interface IListBoxService
{
    void ScrollToItem(object item);
}
