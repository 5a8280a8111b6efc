/*
 * Drives a dialog that closes out the support issue whose identity is kept in application
 * settings. InitializeAsync reads that issue, checks that git and the GitHub CLI are present,
 * finds the repository root, then loads branch, changed-file, diff and commit-log state and
 * suggests a branch name. SubmitResolutionAsync uses that state: when files changed it creates a
 * branch if on main, commits and pushes, opens and merges a pull request, then returns to main and
 * pulls. It then posts the resolution to the server, and only on success clears the active-issue
 * settings and closes the window. _repoRoot is set only by InitializeAsync, and
 * SubmitResolutionAsync does nothing while it is null, so initialization must run first.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The POCO attribute makes DevExpress generate a runtime subclass in which virtual properties
    /// raise change notifications and call the matching On...Changed methods, so bound properties
    /// must stay virtual.
    /// </summary>
    [POCOViewModel]
    public class SubmitIssueResolvedViewModel : ViewModelBase, IDocumentContent
    {
        private readonly ILogger<SubmitIssueResolvedViewModel> _logger;
        private readonly IGitService _gitService;
        private readonly IApiClientService _apiClientService;
        private readonly IApplicationSettingsService _settingsService;
        /// <summary>
        /// Set only after git and gh are confirmed and a repository is found; null means
        /// initialization stopped earlier, and every git call in the submit flow runs against this
        /// path.
        /// </summary>
        private string? _repoRoot;

        /// <summary>
        /// Resolved from the services registered with the bound view on each access rather than
        /// injected through the constructor.
        /// </summary>
        protected virtual IMessageBoxService MessageBoxService => GetService<IMessageBoxService>()!;
        protected virtual ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>()!;

        // === Active issue info (from settings) ===

        public virtual string IssuePublicId { get; set; } = string.Empty;
        public virtual string IssueTitle { get; set; } = string.Empty;
        /// <summary>
        /// Numeric issue key sent to the server on submit; reads as 0 when the setting is absent.
        /// </summary>
        public virtual int IssueDbId { get; set; }
        public virtual bool IsGitAvailable { get; set; }
        public virtual bool IsGhAvailable { get; set; }
        public virtual string CurrentBranch { get; set; } = string.Empty;
        public virtual string DiffSummary { get; set; } = string.Empty;
        public virtual string CommitLog { get; set; } = string.Empty;
        public virtual string ChangedFilesList { get; set; } = string.Empty;
        public virtual bool HasUncommittedChanges { get; set; }
        public virtual int ChangedFileCount { get; set; }
        /// <summary>
        /// Case-insensitive match of CurrentBranch against "main"; it decides both the suggested
        /// branch name and whether submit creates a branch.
        /// </summary>
        public virtual bool IsOnMain { get; set; }

        // === Resolution input ===

        public virtual string ResolutionDescription { get; set; } = string.Empty;
        /// <summary>
        /// Target branch for branch creation and push; suggested by InitializeAsync.
        /// </summary>
        public virtual string BranchName { get; set; } = string.Empty;
        public virtual string CustomerResolutionSummary { get; set; } = string.Empty;
        public virtual string SelectedResolutionType { get; set; } = string.Empty;

        /// <summary>
        /// The chosen entry is sent as ResolutionType; an empty or whitespace selection is sent as
        /// null.
        /// </summary>
        public List<string> ResolutionTypeOptions { get; } = new()
        {
            "Code Fix",
            "Configuration Change",
            "Data Correction",
            "Training/Guidance",
            "Third-Party Resolution",
            "No Action Needed",
        };

        // === UI state ===

        public virtual bool IsProcessing { get; set; }
        /// <summary>
        /// Starts true so CanSubmit stays false until InitializeAsync reaches its finally block.
        /// </summary>
        public virtual bool IsInitializing { get; set; } = true;
        public virtual double Progress { get; set; }
        public virtual string StatusMessage { get; set; } = "Loading...";
        public virtual string ProcessingLog { get; set; } = string.Empty;
        /// <summary>
        /// Not virtual, so the generated subclass raises no change notification for these two.
        /// </summary>
        public bool IsCompleted { get; private set; }
        public string? PullRequestUrl { get; private set; }
        public virtual string? PrerequisiteErrorMessage { get; set; }

        /// <summary>
        /// Zero changed files does not block submission, since that case submits notes only. A
        /// whitespace-only description such as "   " keeps this false.
        /// </summary>
        public virtual bool CanSubmit =>
            !IsProcessing && !IsInitializing && IsGitAvailable && IsGhAvailable &&
            !string.IsNullOrWhiteSpace(ResolutionDescription);

        /// <summary>
        /// Refreshes the bound CanSubmit value as the description changes.
        /// </summary>
        protected void OnResolutionDescriptionChanged() => RaisePropertyChanged(nameof(CanSubmit));
        protected void OnIsProcessingChanged()
        {
            RaisePropertyChanged(nameof(CanSubmit));
            // Also re-queries the submit command's can-execute state, so controls bound to the
            // command follow the processing flag.
            this.RaiseCanExecuteChanged(x => x.SubmitResolutionAsync());
        }

        protected void OnIsInitializingChanged()
        {
            RaisePropertyChanged(nameof(CanSubmit));
            this.RaiseCanExecuteChanged(x => x.SubmitResolutionAsync());
        }

        /// <summary>
        /// ChangedFileCount is not part of CanSubmit, so this only re-raises the same value.
        /// </summary>
        protected void OnChangedFileCountChanged() => RaisePropertyChanged(nameof(CanSubmit));

        /// <summary>
        /// Only stores dependencies; all loading happens in InitializeAsync.
        /// </summary>
        public SubmitIssueResolvedViewModel(
            ILogger<SubmitIssueResolvedViewModel> logger,
            IGitService gitService,
            IApiClientService apiClientService,
            IApplicationSettingsService settingsService)
        {
            _logger = logger;
            _gitService = gitService;
            _apiClientService = apiClientService;
            _settingsService = settingsService;
        }

        [Command]
        public async Task InitializeAsync()
        {
            // Keeps submit disabled for the whole load; the finally block clears it on every exit
            // path, including early returns.
            IsInitializing = true;
            try
            {
                // Read active issue from settings
                IssuePublicId = _settingsService.GetValue(ApplicationSettingKey.ActiveSupportIssuePublicId, "");
                IssueTitle = _settingsService.GetValue(ApplicationSettingKey.ActiveSupportIssueTitle, "");
                IssueDbId = _settingsService.GetValue(ApplicationSettingKey.ActiveSupportIssueId, 0);

                // Stops before any prerequisite check, leaving IsGitAvailable false, so CanSubmit
                // stays false.
                if (string.IsNullOrEmpty(IssuePublicId))
                {
                    StatusMessage = "No active support issue found. Use 'Become Support Issue User' first.";
                    return;
                }

                StatusMessage = "Checking prerequisites...";

                // Check git availability
                IsGitAvailable = await _gitService.IsGitAvailableAsync();
                // Each check returns early, so later flags stay false; gh is not checked at all
                // when git is missing.
                if (!IsGitAvailable)
                {
                    PrerequisiteErrorMessage = "Git is not installed or not found on PATH.";
                    StatusMessage = PrerequisiteErrorMessage;
                    return;
                }

                IsGhAvailable = await _gitService.IsGhAvailableAsync();
                if (!IsGhAvailable)
                {
                    PrerequisiteErrorMessage = "GitHub CLI (gh) is not installed or not found on PATH.";
                    StatusMessage = PrerequisiteErrorMessage;
                    return;
                }

                // A null root means no repository was found; submit then stays a no-op because of
                // its _repoRoot guard.
                _repoRoot = await _gitService.FindRepoRootAsync();
                if (_repoRoot == null)
                {
                    PrerequisiteErrorMessage = "Could not detect a git repository from the application directory.";
                    StatusMessage = PrerequisiteErrorMessage;
                    return;
                }

                StatusMessage = "Loading git state...";

                // A null branch becomes "unknown", which is not main, so BranchName is then also
                // "unknown".
                CurrentBranch = await _gitService.GetCurrentBranchAsync(_repoRoot) ?? "unknown";
                IsOnMain = CurrentBranch.Equals("main", StringComparison.OrdinalIgnoreCase);

                // Suggest a branch name based on issue
                if (IsOnMain)
                {
                    // Lowercases the title and collapses every run of characters outside a-z and
                    // 0-9 into one hyphen, then trims edge hyphens. Example: "Login fails: 500
                    // error!" becomes "login-fails-500-error".
                    var sanitized = Regex.Replace(IssueTitle.ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
                    if (sanitized.Length > 40)
                    {
                        // Trimming after the cut removes a hyphen left dangling when the
                        // 40-character limit falls on a separator.
                        sanitized = sanitized.Substring(0, 40).TrimEnd('-');
                    }

                    // Example: public id "SI-12" with the title above gives
                    // "fix/si-12-login-fails-500-error"; a title with no letters or digits leaves
                    // the name ending in "fix/si-12-".
                    BranchName = $"fix/{IssuePublicId.ToLowerInvariant()}-{sanitized}";
                }
                else
                {
                    BranchName = CurrentBranch;
                }

                HasUncommittedChanges = await _gitService.HasUncommittedChangesAsync(_repoRoot);
                var changedFiles = await _gitService.GetChangedFilesVsMainAsync(_repoRoot);
                ChangedFileCount = changedFiles.Count;
                // The placeholder text is shown in the dialog and in the pull request body, and is
                // filtered back out when the file list is sent to the server.
                ChangedFilesList = changedFiles.Count > 0
                    ? string.Join(Environment.NewLine, changedFiles)
                    : "(no changed files)";

                DiffSummary = await _gitService.GetDiffSummaryAsync(_repoRoot) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(DiffSummary))
                {
                    DiffSummary = "(no diff output)";
                }

                CommitLog = await _gitService.GetLogVsMainAsync(_repoRoot) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(CommitLog))
                {
                    // The placeholder differs by branch so the dialog shows why the log is empty.
                    CommitLog = IsOnMain ? "(on main — no branch commits yet)" : "(no commits ahead of main)";
                }

                if (ChangedFileCount == 0)
                {
                    StatusMessage = "No code changes detected. Enter resolution notes to mark the issue as resolved.";
                }
                else
                {
                    StatusMessage = $"{ChangedFileCount} file(s) changed vs main. Enter a resolution description and click Submit.";
                }
            }
            catch (Exception ex)
            {
                // Fields set before the failure keep their values; if _repoRoot and both
                // availability flags were already set, submission remains possible.
                _logger.LogError(ex, "Failed to initialize SubmitIssueResolved");
                StatusMessage = $"Initialization error: {ex.Message}";
            }
            finally
            {
                IsInitializing = false;
            }
        }

        [Command]
        public async Task SubmitResolutionAsync()
        {
            // Re-checks the same condition as the command's can-execute, and also refuses to run
            // without a repository root.
            if (!CanSubmit || _repoRoot == null)
            {
                return;
            }

            IsProcessing = true;
            // Log and progress restart on every attempt, so a retry shows only its own steps.
            ProcessingLog = string.Empty;
            Progress = 0;

            try
            {
                string? prUrl = null;

                // The git and pull request steps run only when files differ from main; otherwise
                // only the server update runs.
                if (ChangedFileCount > 0)
                {
                    // Step 1: Create branch if on main
                    if (IsOnMain)
                    {
                        AppendLog($"Creating branch '{BranchName}'...");
                        StatusMessage = "Creating branch...";
                        Progress = 5;

                        // Git operations return a success flag plus a message; the message is
                        // either logged output or the error text.
                        var (branchOk, branchResult) = await _gitService.CreateBranchAsync(_repoRoot, BranchName);
                        if (!branchOk)
                        {
                            AppendLog($"FAILED: {branchResult}");
                            StatusMessage = $"Failed to create branch: {branchResult}";
                            return;
                        }

                        AppendLog(branchResult);
                        CurrentBranch = BranchName;
                        // Updating these means a later retry after a failure skips branch creation
                        // and goes straight to commit and push.
                        IsOnMain = false;
                    }

                    // Step 2: Commit and push
                    var commitMessage = $"Fix {IssuePublicId}: {IssueTitle}";
                    AppendLog($"Committing and pushing to '{BranchName}'...");
                    StatusMessage = "Committing and pushing...";
                    Progress = 15;

                    var (commitOk, commitResult) = await _gitService.CommitAndPushAsync(_repoRoot, commitMessage, BranchName);
                    if (!commitOk)
                    {
                        AppendLog($"FAILED: {commitResult}");
                        StatusMessage = $"Failed to commit/push: {commitResult}";
                        return;
                    }

                    AppendLog(commitResult);

                    // Step 3: Create PR
                    var prTitle = $"Fix {IssuePublicId}: {IssueTitle}";
                    var prBody = BuildPrBody();
                    AppendLog("Creating pull request...");
                    StatusMessage = "Creating pull request...";
                    Progress = 35;

                    // On failure the flow stops before any merge, leaving the pushed branch in
                    // place.
                    var (prOk, prUrlResult, prError) = await _gitService.CreatePullRequestAsync(_repoRoot, prTitle, prBody);
                    if (!prOk)
                    {
                        AppendLog($"FAILED: {prError}");
                        StatusMessage = $"Failed to create PR: {prError}";
                        return;
                    }

                    prUrl = prUrlResult;
                    PullRequestUrl = prUrl;
                    AppendLog($"PR: {prUrl}");

                    // Step 4: Merge PR
                    AppendLog("Merging pull request...");
                    StatusMessage = "Merging pull request...";
                    Progress = 55;

                    // Merges by the URL returned from the create call.
                    var (mergeOk, mergeResult) = await _gitService.MergePullRequestAsync(_repoRoot, prUrl!);
                    if (!mergeOk)
                    {
                        // Only a "no pull requests found" failure gets one recreate-and-merge
                        // retry; any other merge failure ends the flow.
                        if (mergeResult.Contains("no pull requests found", StringComparison.OrdinalIgnoreCase))
                        {
                            AppendLog("PR not found — recreating pull request...");
                            StatusMessage = "Recreating pull request...";

                            var (retryPrOk, retryPrResult, retryPrError) = await _gitService.CreatePullRequestAsync(_repoRoot, prTitle, prBody);
                            if (!retryPrOk)
                            {
                                AppendLog($"FAILED to recreate PR: {retryPrError}");
                                StatusMessage = $"Failed to recreate PR: {retryPrError}";
                                return;
                            }

                            // Both fields move to the recreated URL so the server request and the
                            // final log refer to the merged pull request.
                            PullRequestUrl = retryPrResult;
                            prUrl = retryPrResult;
                            AppendLog($"Recreated PR: {retryPrResult}");

                            var (retryMergeOk, retryMergeResult) = await _gitService.MergePullRequestAsync(_repoRoot, retryPrResult!);
                            if (!retryMergeOk)
                            {
                                AppendLog($"FAILED retry merge: {retryMergeResult}");
                                StatusMessage = $"Failed to merge PR on retry: {retryMergeResult}";
                                return;
                            }

                            AppendLog("PR merged successfully on retry.");
                        }
                        else
                        {
                            AppendLog($"FAILED: {mergeResult}");
                            StatusMessage = $"Failed to merge PR: {mergeResult}";
                            return;
                        }
                    }
                    else
                    {
                        AppendLog(mergeResult);
                    }

                    // Step 5: Switch to main and pull
                    AppendLog("Switching to main and pulling...");
                    StatusMessage = "Pulling latest main...";
                    Progress = 70;

                    // A failed checkout or pull is only logged as a warning; the server update
                    // still runs because the merge already succeeded.
                    var (pullOk, pullResult) = await _gitService.CheckoutAndPullMainAsync(_repoRoot);
                    if (!pullOk)
                    {
                        AppendLog($"Warning: {pullResult}");
                    }
                    else
                    {
                        AppendLog(pullResult);
                    }
                }
                else
                {
                    AppendLog("No code changes — submitting resolution notes only.");
                    // Jumps progress to the same point the git path reaches, so the server step
                    // shows 85 in both paths.
                    Progress = 70;
                }

                // Step 6: Update issue server-side
                AppendLog("Posting resolution to server...");
                StatusMessage = "Updating issue status...";
                Progress = 85;

                // Code-related fields are filled only when files changed. ChangedFiles is rebuilt
                // by splitting the display list on newlines and dropping the placeholder entry.
                var request = new IssueResolveFromDevRequest
                {
                    PullRequestUrl = prUrl,
                    ResolutionDescription = ResolutionDescription,
                    CodeChangesSummary = ChangedFileCount > 0 ? DiffSummary : null,
                    CommitLog = ChangedFileCount > 0 ? CommitLog : null,
                    ChangedFiles = ChangedFileCount > 0
                        ? ChangedFilesList.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Where(f => f != "(no changed files)").ToList()
                        : null,
                    ResolutionSummary = string.IsNullOrWhiteSpace(CustomerResolutionSummary) ? null : CustomerResolutionSummary,
                    ResolutionType = string.IsNullOrWhiteSpace(SelectedResolutionType) ? null : SelectedResolutionType,
                };

                var response = await _apiClientService.ResolveIssueFromDevAsync(IssueDbId, request);

                // A server error stops the flow. The active issue is kept and the window stays
                // open, so the resolution can be submitted again.
                if (!response.IsSuccess)
                {
                    AppendLog($"Warning: Server returned error: {response.ErrorCode} — {response.ErrorMessage}");
                    if (ChangedFileCount > 0)
                    {
                        AppendLog("The PR was merged successfully but the issue status may not have been updated.");
                    }
                    else
                    {
                        AppendLog("The issue status may not have been updated on the server.");
                    }

                    StatusMessage = $"Failed to update issue on server: {response.ErrorMessage}";
                    return;
                }
                else
                {
                    AppendLog($"Issue {IssuePublicId} status updated to Ready for Testing.");
                }

                // Clear active issue
                await _settingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssuePublicId, "");
                await _settingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssueTitle, "");
                await _settingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssueId, 0);

                Progress = 100;
                // Set just before closing; reaching this line requires every earlier step and the
                // server update to succeed.
                IsCompleted = true;
                AppendLog("Done! Support team has been notified.");
                StatusMessage = "Issue resolved successfully. Closing...";

                // The structured PrInfo value is either " via PR <url>" or " (notes only)",
                // depending on whether a pull request was created.
                _logger.LogInformation("Issue {PublicId} resolved{PrInfo}", IssuePublicId, prUrl != null ? $" via PR {prUrl}" : " (notes only)");

                // Closes the hosting window through the view's window service.
                CurrentWindowService.Close();
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends the flow with the log and status showing the
                // message; completed git steps are not undone.
                _logger.LogError(ex, "Failed to submit issue resolution");
                AppendLog($"Error: {ex.Message}");
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Mirrors CanSubmit for the submit command's can-execute check.
        /// </summary>
        public bool CanExecuteSubmitResolutionAsync() => CanSubmit;

        /// <summary>
        /// Builds a Markdown body from the issue, the description and the changed-file list. The
        /// raw string removes indentation up to the closing quotes; inserted multi-line values keep
        /// their own line breaks.
        /// </summary>
        private string BuildPrBody()
        {
            return $"""
                ## Summary
                Resolves support issue **{IssuePublicId}**: {IssueTitle}

                ## Resolution
                {ResolutionDescription}

                ## Changed Files ({ChangedFileCount})
                {ChangedFilesList}
                """;
        }

        private void AppendLog(string message)
        {
            // The first message is stored as-is so the log never starts with a blank line; later
            // messages each go on a new line.
            if (string.IsNullOrEmpty(ProcessingLog))
            {
                ProcessingLog = message;
            }
            else
            {
                // Reassigning the whole string raises a change notification each time, so bound
                // log views update after every step.
                ProcessingLog += Environment.NewLine + message;
            }
        }

        // IDocumentContent

        public IDocumentOwner DocumentOwner { get; set; } = null!;
        /// <summary>
        /// Fixed title the document host shows for this content.
        /// </summary>
        object IDocumentContent.Title => "Submit Issue Resolved";

        /// <summary>
        /// Leaves the event arguments untouched, so closing is never cancelled here.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
        }

        /// <summary>
        /// Holds nothing that needs releasing when the document is destroyed.
        /// </summary>
        public void OnDestroy()
        {
        }
    }
}
