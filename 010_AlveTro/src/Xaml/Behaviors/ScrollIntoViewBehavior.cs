/*
 * An attached property whose value is an item to bring into view. Binding it to an item makes a
 * ListBoxEdit scroll to each new value it receives.
 */
using DevExpress.Xpf.Editors;
using System.Windows;

namespace AlveTro.Xaml.Behaviors
{
  public static class ScrollIntoViewBehavior
  {
    /// <summary>
    /// The default is null. The callback fires only when the value changes, so assigning the same
    /// item again does not scroll again.
    /// </summary>
    public static readonly DependencyProperty ScrollToSelectedItemProperty = DependencyProperty.RegisterAttached("ScrollToSelectedItem", typeof (object), typeof (ScrollIntoViewBehavior), new PropertyMetadata(null, new PropertyChangedCallback(ScrollIntoViewBehavior.OnScrollToSelectedItemChanged)));

    public static object GetScrollToSelectedItem(DependencyObject obj)
    {
      return obj.GetValue(ScrollIntoViewBehavior.ScrollToSelectedItemProperty);
    }

    public static void SetScrollToSelectedItem(DependencyObject obj, object value)
    {
      obj.SetValue(ScrollIntoViewBehavior.ScrollToSelectedItemProperty, value);
    }

    private static void OnScrollToSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Null values and targets that are not a ListBoxEdit are ignored.
      if (d is ListBoxEdit listBoxEdit && e.NewValue != null)
        listBoxEdit.ScrollIntoView(e.NewValue);
    }
  }
}
