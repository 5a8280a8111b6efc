using System.Diagnostics;

namespace AlveTro.Services;

/// <summary>
/// Runs git and the GitHub CLI (gh) in a local checkout: finds the repository the application runs
/// from, reads its changes against main, and branches, commits, pushes, opens and merges a pull
/// request. Every command's outcome comes back as a success flag and its output, never as an
/// exception.
/// </summary>
public class GitService : IGitService
{
    private const string MainBranch = "main";

    public async Task<string> FindRepoRootAsync()
    {
        var (exitCode, output, _) = await RunAsync(AppContext.BaseDirectory, "git", "rev-parse", "--show-toplevel");
        return exitCode == 0 && !string.IsNullOrWhiteSpace(output) ? output.Trim() : null!;
    }

    public async Task<bool> IsGitAvailableAsync() =>
        (await RunAsync(AppContext.BaseDirectory, "git", "--version")).ExitCode == 0;

    public async Task<bool> IsGhAvailableAsync() =>
        (await RunAsync(AppContext.BaseDirectory, "gh", "--version")).ExitCode == 0;

    public async Task<string> GetCurrentBranchAsync(string repoRoot)
    {
        var (exitCode, output, _) = await RunAsync(repoRoot, "git", "rev-parse", "--abbrev-ref", "HEAD");
        return exitCode == 0 ? output.Trim() : null!;
    }

    public async Task<bool> HasUncommittedChangesAsync(string repoRoot)
    {
        var (exitCode, output, _) = await RunAsync(repoRoot, "git", "status", "--porcelain");
        return exitCode == 0 && !string.IsNullOrWhiteSpace(output);
    }

    /// <summary>The files changed against main, committed or not, as git diff --stat shows them.</summary>
    public async Task<string> GetDiffSummaryAsync(string repoRoot)
    {
        var (exitCode, output, _) = await RunAsync(repoRoot, "git", "diff", "--stat", MainBranch);
        return exitCode == 0 ? output.Trim() : string.Empty;
    }

    /// <summary>The commits on this branch that main does not have, one line each.</summary>
    public async Task<string> GetLogVsMainAsync(string repoRoot)
    {
        var (exitCode, output, _) = await RunAsync(repoRoot, "git", "log", "--oneline", $"{MainBranch}..HEAD");
        return exitCode == 0 ? output.Trim() : string.Empty;
    }

    public async Task<List<string>> GetChangedFilesVsMainAsync(string repoRoot)
    {
        var (exitCode, output, _) = await RunAsync(repoRoot, "git", "diff", "--name-only", MainBranch);
        if (exitCode != 0)
            return new List<string>();

        // Files not yet added to git are changes too.
        var (untrackedExit, untracked, _) = await RunAsync(repoRoot, "git", "ls-files", "--others", "--exclude-standard");
        return Lines(output)
            .Concat(untrackedExit == 0 ? Lines(untracked) : [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<(bool, string)> CreateBranchAsync(string repoRoot, string branchName)
    {
        var (exitCode, output, error) = await RunAsync(repoRoot, "git", "checkout", "-b", branchName);
        return exitCode == 0
            ? (true, $"Created branch {branchName}. {Join(output, error)}".Trim())
            : (false, Join(error, output));
    }

    /// <summary>Stages everything, commits it (when there is something to commit) and pushes the branch.</summary>
    public async Task<(bool, string)> CommitAndPushAsync(string repoRoot, string commitMessage, string branchName)
    {
        var log = new List<string>();

        var add = await RunAsync(repoRoot, "git", "add", "-A");
        if (add.ExitCode != 0)
            return (false, "git add failed: " + Join(add.Error, add.Output));

        if (await HasUncommittedChangesAsync(repoRoot))
        {
            var commit = await RunAsync(repoRoot, "git", "commit", "-m", commitMessage);
            if (commit.ExitCode != 0)
                return (false, "git commit failed: " + Join(commit.Error, commit.Output));
            log.Add(commit.Output.Trim());
        }

        var push = await RunAsync(repoRoot, "git", "push", "-u", "origin", branchName);
        if (push.ExitCode != 0)
            return (false, "git push failed: " + Join(push.Error, push.Output));

        log.Add($"Pushed {branchName}. {Join(push.Output, push.Error)}".Trim());
        return (true, string.Join(Environment.NewLine, log.Where(l => l.Length > 0)));
    }

    /// <summary>Opens a pull request into main; on success the second value is its URL, else the third says why not.</summary>
    public async Task<(bool, string, string)> CreatePullRequestAsync(string repoRoot, string title, string body)
    {
        var (exitCode, output, error) = await RunAsync(repoRoot, "gh", "pr", "create", "--base", MainBranch, "--title", title, "--body", body);
        if (exitCode != 0)
            return (false, string.Empty, Join(error, output));

        var url = Lines(output).LastOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? output.Trim();
        return (true, url, string.Empty);
    }

    public async Task<(bool, string)> MergePullRequestAsync(string repoRoot, string prUrl)
    {
        var (exitCode, output, error) = await RunAsync(repoRoot, "gh", "pr", "merge", prUrl, "--merge");
        return exitCode == 0
            ? (true, $"Merged {prUrl}. {Join(output, error)}".Trim())
            : (false, Join(error, output));
    }

    public async Task<(bool, string)> CheckoutAndPullMainAsync(string repoRoot)
    {
        var checkout = await RunAsync(repoRoot, "git", "checkout", MainBranch);
        if (checkout.ExitCode != 0)
            return (false, "git checkout main failed: " + Join(checkout.Error, checkout.Output));

        var pull = await RunAsync(repoRoot, "git", "pull");
        return pull.ExitCode == 0
            ? (true, $"On {MainBranch}, up to date. {Join(pull.Output, pull.Error)}".Trim())
            : (false, "git pull failed: " + Join(pull.Error, pull.Output));
    }

    /// <summary>Runs a command line; a command that cannot be started gives exit code -1 and the reason.</summary>
    public async Task<(int, string, string)> RunCommandAsync(string workingDirectory, string command, string arguments)
    {
        var startInfo = NewStartInfo(workingDirectory, command);
        startInfo.Arguments = arguments;
        return await RunAsync(startInfo);
    }

    private static Task<(int ExitCode, string Output, string Error)> RunAsync(string workingDirectory, string command, params string[] arguments)
    {
        var startInfo = NewStartInfo(workingDirectory, command);
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        return RunAsync(startInfo);
    }

    private static ProcessStartInfo NewStartInfo(string workingDirectory, string command) => new()
    {
        FileName = command,
        WorkingDirectory = workingDirectory,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    };

    private static async Task<(int ExitCode, string Output, string Error)> RunAsync(ProcessStartInfo startInfo)
    {
        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
                return (-1, string.Empty, $"{startInfo.FileName} could not be started.");

            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, await output, await error);
        }
        catch (Exception ex)
        {
            return (-1, string.Empty, ex.Message);
        }
    }

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Join(string first, string second) =>
        string.Join(" ", new[] { first.Trim(), second.Trim() }.Where(s => s.Length > 0));
}
