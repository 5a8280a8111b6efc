// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.Accordion), not DevExpress: only the names AlveTro's code uses.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Accordion
{
    public class AccordionItem : HeaderedItemsControl
    {
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(AccordionItem));
        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

        // Declared for EventSetters in the XAML; the stand-in never collapses an item, so it is never raised.
        public static readonly RoutedEvent CollapsedEvent =
            EventManager.RegisterRoutedEvent(nameof(Collapsed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccordionItem));
        public event RoutedEventHandler Collapsed { add => AddHandler(CollapsedEvent, value); remove => RemoveHandler(CollapsedEvent, value); }
    }

    public class AccordionControl : ItemsControl
    {
        public static readonly DependencyProperty ChildrenPathProperty =
            DependencyProperty.Register(nameof(ChildrenPath), typeof(string), typeof(AccordionControl));
        public string ChildrenPath { get => (string)GetValue(ChildrenPathProperty); set => SetValue(ChildrenPathProperty, value); }

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(AccordionControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    }
}
