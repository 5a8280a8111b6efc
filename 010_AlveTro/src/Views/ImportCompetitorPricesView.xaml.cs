using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The ImportCompetitorPricesViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class ImportCompetitorPricesView : UserControl
{
    public ImportCompetitorPricesView()
    {
        InitializeComponent();
    }
}
