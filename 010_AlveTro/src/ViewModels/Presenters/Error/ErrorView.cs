using System.Windows;
using DevExpress.Utils.CommonDialogs.Internal;
using AlveTro.Views;
using AlveTro.ViewModels.Presenters.Error;

namespace AlveTro.ViewModels.Presenters.Error
{
    /// <summary>
    /// Wraps the error window to present it in response to view model requests.
    /// </summary>
    public class ErrorView : IErrorView
    {
        private readonly ErrorWindow _window;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorView"/> class.
        /// </summary>
        /// <param name="window">The error window instance.</param>
        public ErrorView(ErrorWindow window)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
        }

        /// <summary>
        /// Displays the error window asynchronously as a modal dialog shown till the user closes it.
        /// </summary>
        /// <param name="viewModel">The view model for the view.</param>
        /// <returns>A task that returns the dialog result when the window is closed.</returns>
        public async Task<DialogResult> ShowAsync(IErrorViewModel viewModel)
        {
            (_window as FrameworkElement)!.DataContext = viewModel;

            var tcs = new TaskCompletionSource<DialogResult>();
            EventHandler? onClosed = null;
            onClosed = (sender, e) =>
            {
                // Unsubscribing first keeps the shared window from completing an old task on a
                // later close.
                _window.Closed -= onClosed;
                var dialogResult = _window.DialogResult;
                // A null DialogResult, as when the window is closed without setting it, maps to
                // Cancel.
                tcs.SetResult(dialogResult == true ? DialogResult.OK : DialogResult.Cancel);
            };
            _window.Closed += onClosed;

            // ShowDialog blocks until the window closes, so the Closed handler has already
            // completed the task by the time it is awaited.
            _window.ShowDialog();
            return await tcs.Task;
        }
    }
}
