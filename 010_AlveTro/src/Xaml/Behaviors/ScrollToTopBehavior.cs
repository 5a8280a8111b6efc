/*
 * Scrolls a DXListBox back to its top each time its items source raises CollectionChanged. The
 * subscription is made in OnAttached against the ItemsSource present at that time. A source that
 * does not implement INotifyCollectionChanged gets no handler, so the list never scrolls.
 * Scrolling is done in two steps: bring the first item into view, then reset the list's inner
 * ScrollViewer to offset zero.
 */
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Core;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlveTro.Xaml.Behaviors
{
  public class ScrollToTopBehavior : Behavior<DXListBox>
  {
    protected override void OnAttached()
    {
      base.OnAttached();
      if (!(AssociatedObject.ItemsSource is INotifyCollectionChanged itemsSource))
        return;
      itemsSource.CollectionChanged += new NotifyCollectionChangedEventHandler(Collection_CollectionChanged);
    }

    protected override void OnDetaching()
    {
      if (AssociatedObject.ItemsSource is INotifyCollectionChanged itemsSource)
        itemsSource.CollectionChanged -= new NotifyCollectionChangedEventHandler(Collection_CollectionChanged);
      base.OnDetaching();
    }

    private void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // An empty list has no first item to scroll to.
      if (AssociatedObject.Items.Count <= 0)
        return;
      AssociatedObject.ScrollIntoView(AssociatedObject.Items[0]);
      // The ScrollViewer is searched for on each change. If none is found, for example before the
      // template is applied, only the ScrollIntoView step takes effect.
      ScrollViewer scrollViewer = ScrollToTopBehavior.FindScrollViewer(AssociatedObject);
      if (scrollViewer == null)
        return;
      scrollViewer.ScrollToTop();
    }

    /// <summary>
    /// Depth-first search that returns d itself when it is a ScrollViewer, and otherwise the first
    /// one found by fully searching each child in order. It returns null when no ScrollViewer is
    /// found.
    /// </summary>
    private static ScrollViewer FindScrollViewer(DependencyObject d)
    {
      if (d is ScrollViewer scrollViewer)
        return scrollViewer;
      int childrenCount = VisualTreeHelper.GetChildrenCount(d);
      for (int index = 0; index < childrenCount; ++index)
      {
        ScrollViewer childScrollViewer = ScrollToTopBehavior.FindScrollViewer(VisualTreeHelper.GetChild(d, index));
        if (childScrollViewer != null)
          return childScrollViewer;
      }
      return null;
    }
  }
}
