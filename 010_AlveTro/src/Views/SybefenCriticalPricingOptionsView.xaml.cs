namespace AlveTro.Views;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for SybefenCriticalPricingOptionsView.xaml
/// </summary>
public partial class SybefenCriticalPricingOptionsView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; this view has no code-behind logic.
    /// </summary>
    public SybefenCriticalPricingOptionsView()
    {
        InitializeComponent();
    }


}
