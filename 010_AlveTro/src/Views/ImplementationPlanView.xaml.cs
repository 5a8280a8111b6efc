using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The ImplementationPlanViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class ImplementationPlanView : UserControl
{
    public ImplementationPlanView()
    {
        InitializeComponent();
    }
}
