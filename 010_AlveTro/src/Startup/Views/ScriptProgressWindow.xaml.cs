using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// Shows a running support script's progress and transcript (shown modeless; the caller then
/// awaits RunScriptAsync). The transcript is kept scrolled to its end.
/// </summary>
public partial class ScriptProgressWindow : ThemedWindow
{
    public ScriptProgressWindow(ScriptProgressViewModel progress)
    {
        InitializeComponent();
        DataContext = progress;

        EventHandler onLogAppended = (_, _) => LogBox.ScrollToEnd();
        progress.LogAppended += onLogAppended;
        Closed += (_, _) => progress.LogAppended -= onLogAppended;
    }
}
