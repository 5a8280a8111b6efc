/*
 * Backs a dialog where a developer picks an open issue from the server and previews its
 * description and comments before confirming. DevExpress POCO generation makes the virtual
 * properties notify on change and turns the [Command] methods into commands. It also calls
 * OnSelectedIssueChanged whenever SelectedIssue changes, which starts a detail load. Picking
 * stores the issue's identifiers and sets IsCompleted for the caller to read after the window
 * closes. Cancel closes with IsCompleted still false.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.Support;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class BeginWorkingOnIssueViewModel
{
    private readonly ILogger<BeginWorkingOnIssueViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    /// <summary>
    /// Id of the most recent detail request. Responses for any other id are dropped, so a slow
    /// earlier load cannot overwrite the current selection.
    /// </summary>
    private int _loadingDetailForIssueId;

    public BeginWorkingOnIssueViewModel(
        ILogger<BeginWorkingOnIssueViewModel> logger,
        IApiClientService apiClientService,
        AlveTro.Common.Services.IApplicationSettingsService settingsService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        Issues = new ObservableCollection<OpenIssueListItem>();
        DetailComments = new ObservableCollection<IssueCommentForDev>();
    }

    protected virtual IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
    protected virtual ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

    public virtual bool IsLoading { get; set; }
    public virtual string? ErrorMessage { get; set; }
    public virtual ObservableCollection<OpenIssueListItem> Issues { get; set; }
    public virtual OpenIssueListItem? SelectedIssue { get; set; }
    public virtual bool IsLoadingDetail { get; set; }
    public virtual string? DetailDescription { get; set; }
    public virtual ObservableCollection<IssueCommentForDev> DetailComments { get; set; }
    public virtual string? DetailError { get; set; }
    /// <summary>
    /// These computed properties do not notify on their own, so their changes are raised by hand in
    /// OnSelectedIssueChanged and RaiseDetailPropertyChanges.
    /// </summary>
    public bool HasSelectedIssue => SelectedIssue != null;
    public bool HasComments => DetailComments.Count > 0;
    public bool HasDescription => !string.IsNullOrWhiteSpace(DetailDescription);

    /// <summary>True if the developer selected an issue and closed the window.</summary>
    public bool IsCompleted { get; private set; }
    public string? SelectedPublicId { get; private set; }
    public string? SelectedTitle { get; private set; }
    public int SelectedDbId { get; private set; }

    /// <summary>
    /// Enable rule for the SelectIssue command, queried again whenever the selection changes.
    /// </summary>
    public bool CanSelectIssue() => SelectedIssue != null && !IsLoading;

    protected void OnSelectedIssueChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SelectIssue());
        this.RaisePropertyChanged(x => x.HasSelectedIssue);
        // Started without awaiting so the selection change returns at once. Overlapping loads are
        // sorted out through _loadingDetailForIssueId.
        _ = LoadIssueDetailAsync();
    }

    [Command]
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var issues = await _apiClientService.GetOpenIssuesForDevAsync();
            // An empty result gets the same message as a connection problem, and the existing
            // Issues list is left as it was.
            if (issues.Count == 0)
            {
                ErrorMessage = "No open issues found, or unable to connect to server.";
                return;
            }
            // The collection is replaced rather than filled, so a single property change refreshes
            // the list.
            Issues = new ObservableCollection<OpenIssueListItem>(issues);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load open issues");
            ErrorMessage = "Failed to load issues: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [Command]
    public void SelectIssue()
    {
        if (SelectedIssue == null) return;

        SelectedPublicId = SelectedIssue.PublicId;
        SelectedTitle = SelectedIssue.Title;
        SelectedDbId = SelectedIssue.IssueId;
        // Set last, after the identifiers, so a caller that sees IsCompleted true also has the
        // chosen issue's values.
        IsCompleted = true;

        _logger.LogInformation(
            "Developer selected issue {PublicId} — {Title}",
            SelectedPublicId, SelectedTitle);

        CurrentWindowService.Close();
    }

    [Command]
    public void Cancel()
    {
        CurrentWindowService.Close();
    }

    private async Task LoadIssueDetailAsync()
    {
        // Details are cleared first so the previous issue's text is not shown while the new one
        // loads, or after the selection is cleared.
        DetailDescription = null;
        DetailComments = new ObservableCollection<IssueCommentForDev>();
        DetailError = null;
        RaiseDetailPropertyChanges();

        if (SelectedIssue == null) return;

        var issueId = SelectedIssue.IssueId;
        _loadingDetailForIssueId = issueId;
        IsLoadingDetail = true;

        try
        {
            var detail = await _apiClientService.GetIssueDetailForDevAsync(issueId);
            // Example: select issue 5, then 7 before 5 answers. When 5's result arrives the field
            // holds 7, so the result is discarded and IsLoadingDetail stays true for 7's load.
            if (_loadingDetailForIssueId != issueId) return;

            if (detail == null)
            {
                DetailError = "Unable to load issue details.";
            }
            else
            {
                DetailDescription = detail.Description;
                DetailComments = new ObservableCollection<IssueCommentForDev>(detail.Comments);
            }
        }
        catch (Exception ex)
        {
            if (_loadingDetailForIssueId != issueId) return;
            _logger.LogError(ex, "Failed to load detail for issue {IssueId}", issueId);
            DetailError = "Failed to load details: " + ex.Message;
        }
        finally
        {
            if (_loadingDetailForIssueId == issueId)
            {
                IsLoadingDetail = false;
                RaiseDetailPropertyChanges();
            }
        }
    }

    private void RaiseDetailPropertyChanges()
    {
        this.RaisePropertyChanged(x => x.HasComments);
        this.RaisePropertyChanged(x => x.HasDescription);
    }
}
