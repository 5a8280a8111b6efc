using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for CreateMailboxBatchView.xaml
/// </summary>
public partial class CreateMailboxBatchView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public CreateMailboxBatchView()
    {
        InitializeComponent();
    }
}
