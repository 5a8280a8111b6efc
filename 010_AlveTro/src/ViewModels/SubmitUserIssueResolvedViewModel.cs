/*
 * Lets a user mark an issue as resolved, with an optional comment. The command builds a snapshot
 * of the local environment: build, Windows version, SQL Server details, active database and
 * server, store and vendor settings, and local time. It sends that snapshot with the comment to
 * the API client for IssueId. On success it sets IsCompleted, logs and closes the window. A failed
 * response or an exception leaves the window open with the error in StatusMessage. IsProcessing is
 * set for the whole call and disables the command until the finally block clears it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;

/// <summary>
///     ViewModel for submitting a user resolution of an issue
/// </summary>
[POCOViewModel]
public class SubmitUserIssueResolvedViewModel : ViewModelBase
{
    private readonly ILogger<SubmitUserIssueResolvedViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly DatabaseService _databaseService;

    public SubmitUserIssueResolvedViewModel(
        ILogger<SubmitUserIssueResolvedViewModel> logger,
        IApiClientService apiClientService,
        IApplicationSettingsService applicationSettingsService,
        DatabaseService databaseService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _applicationSettingsService = applicationSettingsService;
        _databaseService = databaseService;
    }

    /// <summary>
    /// Both services are looked up from the DevExpress service container on each access rather than
    /// injected.
    /// </summary>
    protected virtual IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();

    protected virtual ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    /// <summary>
    /// The numeric IssueId goes to the API, while IssuePublicId is used only in log messages.
    /// </summary>
    public virtual int IssueId { get; set; }

    public virtual string IssuePublicId { get; set; } = "";

    public virtual string IssueTitle { get; set; } = "";

    public virtual string Comment { get; set; } = "";

    public virtual bool IsProcessing { get; set; }

    public virtual string StatusMessage { get; set; } = "";

    /// <summary>
    /// This is set only after a successful response, so the caller can read it after the window has
    /// closed to tell a submit from a plain close.
    /// </summary>
    public bool IsCompleted { get; private set; }

    /// <summary>
    ///     Determines whether the SubmitResolved command can execute
    /// </summary>
    public bool CanExecuteSubmitResolvedAsync()
    {
        // This returns false while a submission is running, which stops a second request from
        // starting.
        return !IsProcessing;
    }

    /// <summary>
    ///     Submits the user resolution to the API
    /// </summary>
    [Command]
    public async Task SubmitResolvedAsync()
    {
        // The flag is set before the try block so that the finally block always resets it,
        // including on early failure.
        IsProcessing = true;
        StatusMessage = "Submitting...";

        try
        {
            var systemInfo = new SystemInfoDto
            {
                Product = "AlveTro",
                Build = AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer,
                OperatingSystem = $"{AlveTro.Common.Models.WindowsVersionDetail.ProductName} (Build {AlveTro.Common.Models.WindowsVersionDetail.CurrentBuild})",
                SqlVersion = _databaseService.SQLServerVersionDetails?.ProductVersion ?? "Unknown",
                SqlEdition = _databaseService.SQLServerVersionDetails?.Edition ?? "Unknown",
                DatabaseName = _databaseService.ActiveDatabaseName ?? "Unknown",
                ServerName = _databaseService.ActiveSqlServerName ?? "Unknown",
                MachineName = Environment.MachineName,
                StoreNumber = _applicationSettingsService.StoreNumber ?? "Unknown",
                VendorId = _applicationSettingsService.PrimaryVendorId,
                VendorName = _applicationSettingsService.PrimaryVendorName ?? "Unknown",
                RSC = _applicationSettingsService.RSC ?? "Unknown",
                ClientLocalTime = DateTimeOffset.Now
            };
            // The point-of-sale system is applied through a method after the initializer rather
            // than assigned as a property.
            systemInfo.SetPointOfSaleSystem(_applicationSettingsService.PointOfSaleSystemType);

            var request = new IssueUserResolveRequest
            {
                Comment = string.IsNullOrWhiteSpace(Comment) ? null : Comment,
                SystemInfo = systemInfo
            };

            IssueUserResolveResponse response = await _apiClientService.UserResolveIssueAsync(IssueId, request);

            if (response.IsSuccess)
            {
                IsCompleted = true;
                _logger.LogInformation("Issue {PublicId} marked as resolved by customer", IssuePublicId);
                // The window closes only on success. Both failure paths below keep it open with
                // the error shown so the user can retry.
                CurrentWindowService.Close();
            }
            else
            {
                StatusMessage = $"Error: {response.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with the issue's public id, and only its message is shown to
            // the user.
            _logger.LogError(ex, "Failed to submit user resolution for issue {PublicId}", IssuePublicId);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }
}
