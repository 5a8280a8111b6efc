using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for WhatsNewPromptView.xaml
/// </summary>
public partial class WhatsNewPromptView : UserControl
{
    public WhatsNewPromptView()
    {
        // The visual tree is built here from the XAML; bindings resolve against the DataContext
        // set from outside.
        InitializeComponent();
    }
}
