/*
 * Makes the injected window the application's main window, shows it, and then awaits a callback if
 * one was set beforehand. Errors from showing the window or from the callback are logged, not
 * thrown.
 */
using System.Windows;
using Serilog;

namespace AlveTro.ViewModels.Presenters;

public sealed class MainWindowPresenter(MainMMWindow mainWindow)
{
    private MainMMWindow _mainWindow = mainWindow;
    private Func<Task>? _postShowCallback;

    public void SetPostShowCallback(Func<Task> callback)
    {
        _postShowCallback = callback;
    }

    public async void Show()
    {
        try
        {
            if (Application.Current != null)
            {
                // The license presenter uses this MainWindow as the dialog's owner.
                Application.Current.MainWindow = _mainWindow;
            }

            _mainWindow.Show();

            // Execute callback after window is shown
            if (_postShowCallback != null)
            {
                await _postShowCallback();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in Show");
        }
    }
}
