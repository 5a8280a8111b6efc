/*
 * An attached property that, when set to true on a ListBoxEdit, selects whichever item the mouse
 * pointer moves over. The change callback adds or removes one shared static MouseMove handler, and
 * it ignores any element that is not a ListBoxEdit. The handler hit-tests at the pointer, walks up
 * to the enclosing ListBoxEditItem, and makes that item's data the selection.
 */
using DevExpress.Xpf.Editors;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AlveTro.Xaml.Behaviors
{
  public static class HoverSelectionBehavior
  {
    public static bool GetEnableHoverSelection(DependencyObject obj)
    {
      return (bool) obj.GetValue(HoverSelectionBehavior.EnableHoverSelectionProperty);
    }

    public static void SetEnableHoverSelection(DependencyObject obj, bool value)
    {
      obj.SetValue(HoverSelectionBehavior.EnableHoverSelectionProperty, value);
    }

    private static void OnEnableHoverSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (!(d is ListBoxEdit listBoxEdit))
        return;
      // The callback runs only when the value actually changes, so the handler is added once per
      // switch from false to true. The removal matches because both delegates wrap the same static
      // method.
      if ((bool) e.NewValue)
        listBoxEdit.MouseMove += new MouseEventHandler(HoverSelectionBehavior.ListBox_MouseMove);
      else
        listBoxEdit.MouseMove -= new MouseEventHandler(HoverSelectionBehavior.ListBox_MouseMove);
    }

    private static void ListBox_MouseMove(object sender, MouseEventArgs e)
    {
      ListBoxEdit hitTestTarget = (ListBoxEdit) sender;
      Point position = e.GetPosition(hitTestTarget);
      // A hit on an element nested inside the item template counts for the ListBoxEditItem that
      // contains it.
      DependencyObject hit = VisualTreeHelper.HitTest(hitTestTarget, position)?.VisualHit;
      while (hit != null && !(hit is ListBoxEditItem))
        hit = VisualTreeHelper.GetParent(hit);
      // When the pointer is over empty space or anything outside an item, the walk reaches null
      // and the selection is left unchanged.
      if (!(hit is ListBoxEditItem visualHit))
        return;
      // The item's DataContext is the bound data object. The container itself is used when
      // DataContext is null.
      hitTestTarget.SelectedItem = visualHit.DataContext ?? visualHit;
    }

    /// <summary>
    /// The default is false, so the behavior stays off until it is set to true.
    /// </summary>
    public static readonly DependencyProperty EnableHoverSelectionProperty = DependencyProperty.RegisterAttached("EnableHoverSelection", typeof (bool), typeof (HoverSelectionBehavior), new PropertyMetadata(false, new PropertyChangedCallback(HoverSelectionBehavior.OnEnableHoverSelectionChanged)));
  }
}
