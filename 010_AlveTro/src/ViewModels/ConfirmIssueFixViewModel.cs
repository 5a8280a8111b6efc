/*
 * Drives a dialog where the customer accepts or rejects the resolution of an issue. Each command
 * sets IsProcessing, sends IssueId and the optional comment through the API client, and logs the
 * outcome. On success it records the result in IsCompleted and WasConfirmed and closes the window.
 * Otherwise the error text appears in StatusMessage and the dialog stays open, so the user can try
 * again.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ConfirmIssueFixViewModel : ViewModelBase
{
    private readonly ILogger<ConfirmIssueFixViewModel> _logger;
    private readonly IApiClientService _apiClientService;

    public virtual string IssuePublicId { get; set; } = "";
    public virtual string IssueTitle { get; set; } = "";
    public virtual string Comment { get; set; } = "";
    public virtual string StatusMessage { get; set; } = "";

    public ConfirmIssueFixViewModel(ILogger<ConfirmIssueFixViewModel> logger, IApiClientService apiClientService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
    }

    protected virtual IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
    protected virtual ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();

    // Additional properties for dialog
    public virtual int IssueId { get; set; }
    public virtual bool IsProcessing { get; set; }

    // Result properties
    public bool IsCompleted { get; private set; }
    public bool WasConfirmed { get; private set; }

    /// <summary>
    /// Returns false while a request is in flight.
    /// </summary>
    public bool CanExecuteConfirmFixAsync() => !IsProcessing;

    [Command]
    public async Task ConfirmFixAsync()
    {
        IsProcessing = true;
        StatusMessage = "Confirming fix...";

        try
        {
            // A blank or whitespace comment is sent as null.
            var response = await _apiClientService.ConfirmIssueFixAsync(IssueId, string.IsNullOrWhiteSpace(Comment) ? null : Comment);

            // An INVALID_STATUS error code also counts as confirmed, so the dialog closes as if
            // the call succeeded. The reject path has no such case.
            if (response.IsSuccess || response.ErrorCode == "INVALID_STATUS")
            {
                IsCompleted = true;
                WasConfirmed = true;
                _logger.LogInformation("Issue {PublicId} fix confirmed by customer", IssuePublicId);
                CurrentWindowService.Close();
            }
            else
            {
                StatusMessage = $"Error: {response.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to confirm fix for issue {PublicId}", IssuePublicId);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs after a close, an error or an exception alike, so the commands are re-enabled.
            IsProcessing = false;
        }
    }

    public bool CanExecuteRejectFixAsync() => !IsProcessing;

    [Command]
    public async Task RejectFixAsync()
    {
        IsProcessing = true;
        StatusMessage = "Submitting feedback...";

        try
        {
            // As in the confirm path, a blank comment becomes null.
            var response = await _apiClientService.RejectIssueFixAsync(IssueId, string.IsNullOrWhiteSpace(Comment) ? null : Comment);

            if (response.IsSuccess)
            {
                IsCompleted = true;
                WasConfirmed = false;
                _logger.LogInformation("Issue {PublicId} fix rejected by customer", IssuePublicId);
                CurrentWindowService.Close();
            }
            else
            {
                StatusMessage = $"Error: {response.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reject fix for issue {PublicId}", IssuePublicId);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }
}
