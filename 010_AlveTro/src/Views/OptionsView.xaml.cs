using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Bars;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class OptionsView : UserControl
{
    /// <summary>
    /// Only loads markup; the collapse handler below is wired from XAML.
    /// </summary>
    public OptionsView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Safety net: if an AccordionItem somehow collapses while it still has items,
    /// re-expand it immediately so it can never be permanently hidden.
    /// </summary>
    private void AccordionItem_Collapsed(object sender, RoutedEventArgs e)
    {
        // Items without children may stay collapsed; only items that have children are forced
        // open.
        if (sender is AccordionItem item && item.HasItems)
            item.IsExpanded = true;
    }
}
