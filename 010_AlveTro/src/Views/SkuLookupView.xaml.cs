using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for SkuLookupView.xaml
    /// </summary>
    public partial class SkuLookupView : UserControl
    {
        public SkuLookupView()
        {
            // Creates the controls declared in the XAML; bindings attach once a DataContext is
            // set.
            InitializeComponent();
        }
    }
}
