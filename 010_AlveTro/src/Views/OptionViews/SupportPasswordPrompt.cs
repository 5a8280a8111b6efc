using System.Windows;
using AlveTro.Startup.Services;

namespace AlveTro.Views.OptionViews;

/// <summary>
/// The support-password gate that the option tabs put before enabling a feature; it shows the same
/// prompt as the support scripts launcher, owned by the active window.
/// </summary>
internal static class SupportPasswordPrompt
{
    public static bool Confirm()
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        return SupportScriptsLauncher.PromptForPassword(owner!, out _);
    }
}
