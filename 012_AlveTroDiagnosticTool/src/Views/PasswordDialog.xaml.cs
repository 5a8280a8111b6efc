using System.Windows;
using DevExpress.Xpf.Core;

namespace AlveTro.DiagnosticTool.Views
{
    /// <summary>
    /// Support-password gate shown when the tool is started without --mm-authorized. DialogResult is
    /// true only once the password matches; Cancel or closing the window leaves it false.
    /// </summary>
    public partial class PasswordDialog : ThemedWindow
    {
        // The same support password the desktop app's support gates compare against (ignoring case).
        private const string SupportPassword = "<support-password>";

        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.Equals(PasswordBox.Password, SupportPassword, StringComparison.OrdinalIgnoreCase))
            {
                DialogResult = true;
                return;
            }

            // A wrong password keeps the dialog open for another try.
            ErrorText.Visibility = Visibility.Visible;
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
    }
}
