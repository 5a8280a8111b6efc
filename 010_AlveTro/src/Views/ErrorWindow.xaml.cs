using System.Windows;
using DevExpress.Xpf.Core;

namespace AlveTro.Views;

/// <summary>
/// The startup error dialog. ErrorView sets an IErrorViewModel as DataContext and reads
/// DialogResult after ShowDialog: OK gives true, Cancel or the close button give false/null.
/// </summary>
public partial class ErrorWindow : ThemedWindow
{
    public ErrorWindow()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
