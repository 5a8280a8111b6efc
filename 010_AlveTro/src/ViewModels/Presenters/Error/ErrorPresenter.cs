using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.Presenters.Error
{
    /// <summary>
    /// Presents error information to the user in a dedicated error window.
    /// </summary>
    public class ErrorPresenter : IStartupFailurePresenter
    {
        private readonly IErrorView _view;
        private readonly IErrorViewModel _viewModel;
        private readonly ILogger<ErrorPresenter> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorPresenter"/> class.
        /// </summary>
        /// <param name="view">The error view instance.</param>
        /// <param name="viewModel">The error view model instance.</param>
        /// <param name="logger">The logger instance.</param>
        public ErrorPresenter(IErrorView view, IErrorViewModel viewModel, ILogger<ErrorPresenter> logger)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Shows an error in a dedicated error window.
        /// </summary>
        /// <param name="errorMessage">The error message to display.</param>
        /// <param name="result">Optional result object containing additional error details.</param>
        /// <returns>A task that returns true if the error was displayed successfully and the user clicked OK.</returns>
        public async Task<bool> ShowAsync(string errorMessage, object? result = null)
        {
            _logger.LogError("Showing error screen: {ErrorMessage}", errorMessage);

            // Update view model with error information
            _viewModel.ErrorMessage = errorMessage;

            // If we have a result object, extract additional details
            if (result != null)
            {
                // Store the result object's ToString as additional details
                _viewModel.AdditionalDetails = result.ToString() ?? string.Empty;
            }

            // Extract exception details if available
            if (result is Exception exception)
            {
                // An exception replaces the ToString text set above, so the details hold only its
                // message, stack trace and, if present, the first inner exception's message and
                // stack trace; deeper inner exceptions are not shown.
                _viewModel.AdditionalDetails = $"{exception.Message}\n\n{exception.StackTrace}";
                if (exception.InnerException != null)
                {
                    _viewModel.AdditionalDetails += $"\n\nInner Exception: {exception.InnerException.Message}\n{exception.InnerException.StackTrace}";
                }
            }

            // Show the error view
            var dialogResult = await _view.ShowAsync(_viewModel);
            // Only an OK result counts as success; closing the window any other way yields false.
            return dialogResult == DevExpress.Utils.CommonDialogs.Internal.DialogResult.OK;
        }

        /// <summary>
        /// Shows an error with a title in a dedicated error window.
        /// </summary>
        /// <param name="title">The title for the error dialog.</param>
        /// <param name="message">The error message to display.</param>
        /// <returns>A task that returns true if the error was displayed successfully and the user clicked OK.</returns>
        public async Task<bool> ShowAsync(string title, string message)
        {
            // The title is set on the shared view model before showing and is not reset, so it
            // remains for later calls that pass no title.
            _viewModel.Title = title;
            // The cast picks the (string, object?) overload; without it this call would bind back
            // to this overload and recurse.
            return await ShowAsync(message, (object?)null);
        }
    }
}
