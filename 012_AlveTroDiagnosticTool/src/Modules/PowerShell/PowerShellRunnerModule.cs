/*
 * Asks the user for a PowerShell command in a modal dialog, runs it through the shared
 * PowerShellEngine, and returns the captured output as the result's RawOutput. An empty or
 * cancelled entry ends the run early with an Info issue, execution failures become an Error issue,
 * and cancellation is passed back to the caller.
 */
using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.DiagnosticTool.Modules.PowerShell;

public class PowerShellRunnerModule : IDiagnosticModule
{
    private readonly PowerShellEngine _ps;
    private readonly ILogger<PowerShellRunnerModule> _logger;

    public PowerShellRunnerModule(PowerShellEngine ps, ILogger<PowerShellRunnerModule> logger)
    {
        _ps = ps;
        _logger = logger;
    }

    public string Title => "PowerShell Runner";
    public string Description => "Run ad-hoc PowerShell commands with real-time output. Use for custom diagnostics and remediation.";
    public string Category => "Utilities";

    public async Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default)
    {
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        // Present a custom input dialog asking for the PowerShell command
        string? command = null;
        // Invoke runs the dialog on the UI thread and blocks until it closes, so command is
        // already set when the check below reads it.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new global::AlveTro.DiagnosticTool.Views.PowerShellInputDialog();
            // ShowDialog returns a nullable bool, so a dialog closed with false or null leaves
            // command null.
            if (dlg.ShowDialog() == true)
                command = dlg.Command;
        });

        if (string.IsNullOrWhiteSpace(command))
        {
            result.Issues.Add(new DiagnosticIssue(
                "No command entered. Run the module again and enter a PowerShell command.",
                IssueSeverity.Info));
            return result;
        }

        progress.Report($"Running: {command}");

        _logger.LogInformation("PowerShell runner executing: {Command}", command);

        try
        {
            var psResult = await _ps.RunCapturedAsync(command, ct);
            progress.Report(psResult.Item2);
            result.RawOutput = psResult.Item2;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"PowerShell error: {ex.Message}",
                IssueSeverity.Error));
            result.Success = false;
            _logger.LogWarning(ex, "PowerShell runner error");
        }

        return result;
    }
}
