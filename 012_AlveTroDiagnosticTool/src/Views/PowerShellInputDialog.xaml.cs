using System.Windows;
using DevExpress.Xpf.Core;

namespace AlveTro.DiagnosticTool.Views
{
    /// <summary>
    /// Asks for the ad-hoc command the PowerShell Runner module runs. Command holds the entered text
    /// once Run closes the dialog; it stays null on Cancel.
    /// </summary>
    public partial class PowerShellInputDialog : ThemedWindow
    {
        public string? Command { get; private set; }

        public PowerShellInputDialog()
        {
            InitializeComponent();
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            Command = CommandBox.Text;
            DialogResult = true;
        }
    }
}
