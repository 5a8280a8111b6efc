/*
 * User control code-behind with no logic of its own; its constructor only builds the controls
 * declared in the matching XAML file.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for ManageMailboxBatchView.xaml
    /// </summary>
    public partial class ManageMailboxBatchView : UserControl
    {
        public ManageMailboxBatchView()
        {
            this.InitializeComponent();
        }
    }
}
