/*
 * A behavior that scrolls a ListBoxEdit to its newly selected item each time SelectedIndex
 * changes.
 */
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors;
using System.Windows;

namespace AlveTro.Xaml.Behaviors
{
  public class ListBoxScrollIntoView : Behavior<ListBoxEdit>
  {
    protected override void OnAttached()
    {
      base.OnAttached();
      this.AssociatedObject.SelectedIndexChanged += new RoutedEventHandler(this.AssociatedObject_SelectedIndexChanged);
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();
      this.AssociatedObject.SelectedIndexChanged -= new RoutedEventHandler(this.AssociatedObject_SelectedIndexChanged);
    }

    private void AssociatedObject_SelectedIndexChanged(object sender, RoutedEventArgs e)
    {
      ListBoxEdit listBoxEdit = sender as ListBoxEdit;
      // A SelectedIndex of -1 means nothing is selected, so there is nothing to scroll to.
      if (listBoxEdit == null || listBoxEdit.SelectedIndex <= -1)
        return;
      // The list first scrolls to its first item and then to the selected one, so the final
      // position is always reached by scrolling down from the top, whatever the previous offset
      // was.
      if (listBoxEdit.Items.Count > 0)
        listBoxEdit.ScrollIntoView(listBoxEdit.Items[0]);
      listBoxEdit.ScrollIntoView(listBoxEdit.SelectedItem);
    }
  }
}
