/*
 * Shows a modal themed dialog with a colored headline and a report body, with buttons to copy the
 * report or close. ShowReport builds the window on the UI thread, going through the application
 * dispatcher when called from another thread, and makes the active window its owner if one exists.
 */
using DevExpress.Xpf.Core;
using System.Linq;
using System.Windows.Media;

namespace AlveTro.Views;

public partial class ConnectionReportWindow : ThemedWindow
{
    private readonly string reportText;

    public ConnectionReportWindow(string title, string headline, string reportText, bool isError)
    {
        InitializeComponent();
        Title = title;
        HeadlineText.Text = headline;
        // The headline is red when isError is true, green otherwise.
        HeadlineText.Foreground = new SolidColorBrush(isError ? System.Windows.Media.Color.FromRgb(198, 40, 40) : System.Windows.Media.Color.FromRgb(46, 125, 50));
        ReportBox.Text = reportText;
        this.reportText = reportText;
    }

    private void Copy_Click(object sender, System.Windows.RoutedEventArgs e) =>
        AlveTro.Services.ClipboardHelper.TrySetText(reportText, null);

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    public static void ShowReport(string title, string headline, string reportText, bool isError)
    {
        void Display()
        {
            var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);
            var window = new ConnectionReportWindow(title, headline, reportText, isError);
            if (owner is not null && !ReferenceEquals(owner, window))
                window.Owner = owner;
            window.ShowDialog();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no application dispatcher or the caller is already on its
        // thread; otherwise it blocks on Invoke.
        if (dispatcher is null || dispatcher.CheckAccess())
            Display();
        else
            dispatcher.Invoke(Display);
    }
}
