/*
 * Declares awaitable git and gh operations on a repository. They cover finding the root, checking
 * that the tools are available, and reading branch, diff, log and changed-file state. They also
 * create branches, commit and push, open and merge pull requests, and run arbitrary commands.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IGitService
{
    Task<string> FindRepoRootAsync();
    Task<bool> IsGitAvailableAsync();
    Task<bool> IsGhAvailableAsync();
    Task<string> GetCurrentBranchAsync(string repoRoot);
    Task<bool> HasUncommittedChangesAsync(string repoRoot);
    Task<string> GetDiffSummaryAsync(string repoRoot);
    Task<string> GetLogVsMainAsync(string repoRoot);
    Task<List<string>> GetChangedFilesVsMainAsync(string repoRoot);
    /// <summary>
    /// The calls that change the repository return a bool plus one string, and
    /// CreatePullRequestAsync returns a second string as well.
    /// </summary>
    Task<(bool, string)> CreateBranchAsync(string repoRoot, string branchName);
    Task<(bool, string)> CommitAndPushAsync(string repoRoot, string commitMessage, string branchName);
    Task<(bool, string, string)> CreatePullRequestAsync(string repoRoot, string title, string body);
    Task<(bool, string)> MergePullRequestAsync(string repoRoot, string prUrl);
    Task<(bool, string)> CheckoutAndPullMainAsync(string repoRoot);
    Task<(int, string, string)> RunCommandAsync(string workingDirectory, string command, string arguments);
}
