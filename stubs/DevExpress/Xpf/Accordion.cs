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
    }
}
