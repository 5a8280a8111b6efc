using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Runs PowerShell scripts and streams output to callers.
/// Scripts are executed with the -EncodedCommand pattern.
/// </summary>
public class PowerShellEngine
{
    // PowerShell 7 preferred, falling back to Windows PowerShell.
    private static readonly string PowerShellExe = ResolvePowerShellExe();

    private readonly ILogger<PowerShellEngine> _logger;

    public PowerShellEngine(ILogger<PowerShellEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Execute an inline PowerShell command. Output lines are reported via <paramref name="output"/>.
    /// </summary>
    /// <param name="command">PowerShell source text.</param>
    /// <param name="output">Optional progress sink for stdout lines.</param>
    /// <param name="ct">Cancellation token — kills the process tree on cancel.</param>
    /// <param name="elevated">
    /// When true, launches via Verb="runas" — a UAC prompt appears and the process runs elevated.
    /// Output cannot be redirected in elevated mode (Windows limitation).
    /// </param>
    /// <returns>Exit code of the script.</returns>
    public async Task<int> RunAsync(string command, IProgress<string>? output = null, CancellationToken ct = default, bool elevated = false)
    {
        // Encoding.Unicode is UTF-16LE, which -EncodedCommand requires; UTF-8 bytes would decode
        // as garbage.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        return await RunEncodedAsync(encoded, output, ct, elevated);
    }

    /// <summary>Execute a .ps1 file by path.</summary>
    public async Task<int> RunScriptFileAsync(string scriptPath, IProgress<string>? output = null, CancellationToken ct = default, bool elevated = false)
    {
        // Single quotes are doubled so a path like C:\O'Brien\x.ps1 stays one literal; the call
        // operator runs it in the current session.
        var command = $"& '{scriptPath?.Replace("'", "''")}'";
        return await RunAsync(command, output, ct, elevated);
    }

    /// <summary>Run and capture all output.</summary>
    public async Task<(int ExitCode, string Output)> RunCapturedAsync(string command, CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        // Lines are appended synchronously under a lock as they arrive, so all output is present
        // in the returned text once RunAsync returns.
        var progress = new SyncProgress(line => { lock (sb) sb.AppendLine(line); });
        var code = await RunAsync(command, progress, ct, elevated: false);
        return (code, sb.ToString());
    }

    private sealed class SyncProgress : IProgress<string>
    {
        private readonly Action<string> _handler;
        public SyncProgress(Action<string> handler) => _handler = handler;
        public void Report(string value) => _handler(value);
    }

    private static string ResolvePowerShellExe()
    {
        // Only the default 64-bit install folder for version 7 is checked; any other location
        // falls back to Windows PowerShell.
        var pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe");
        if (!File.Exists(pwsh)) return "powershell.exe";
        return pwsh;
    }

    private async Task<int> RunEncodedAsync(string encodedCommand, IProgress<string>? output, CancellationToken ct, bool elevated)
    {
        // UseShellExecute must be true for the runas verb, and redirection requires it false, so
        // every setting here flips together on elevated.
        var startInfo = new ProcessStartInfo
        {
            FileName = PowerShellExe,
            Arguments = $"-NonInteractive -NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}",
            UseShellExecute = elevated,
            CreateNoWindow = !elevated,
            RedirectStandardOutput = !elevated,
            RedirectStandardError = !elevated,
        };

        // Verb=runas triggers the UAC prompt.
        if (elevated) startInfo.Verb = "runas";

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

        try
        {
            if (!elevated)
            {
                // Only redirect when not using UseShellExecute=true (redirection is incompatible).
                process.OutputDataReceived += (_, e) => { if (e.Data != null) output?.Report(e.Data); };
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    // Drop PowerShell CLIXML noise.
                    if (e.Data.StartsWith("#< CLIXML") || e.Data.TrimStart().StartsWith("<")) return;
                    output?.Report($"ERR: {e.Data}");
                };
            }

            // Handlers are attached before Start and reading begins after it; BeginOutputReadLine
            // throws if called before Start.
            process.Start();

            if (!elevated)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // In elevated mode nothing is read, so the only result is the exit code; a declined
            // UAC prompt surfaces as an exception from Start and returns -1 below.
            await process.WaitForExitAsync(ct);

            _logger.LogDebug("PowerShell exited with code {ExitCode}", process.ExitCode);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Cancellation stops the wait, not the process, so it is killed here before
            // rethrowing; the whole tree goes so child processes do not linger.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
        catch (Exception ex)
        {
            // Failures other than cancellation are reported through output and the -1 return,
            // never thrown.
            _logger.LogError(ex, "PowerShell execution failed");
            output?.Report($"ERROR: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Build a command that runs a script within a transcript written to <paramref name="logPath"/>.
    /// </summary>
    public static string WrapWithTranscript(string scriptPath, string logPath)
    {
        // The directory is created now because Start-Transcript fails if it is missing; the
        // null-forgiving operator assumes logPath has a directory part.
        var dir = Path.GetDirectoryName(logPath)!;
        Directory.CreateDirectory(dir);
        // Doubled braces are literal braces in the interpolated string; finally stops the
        // transcript even when the script throws.
        return $"Start-Transcript -Path '{logPath?.Replace("'", "''")}' -Force; try {{ & '{scriptPath?.Replace("'", "''")}' }} finally {{ Stop-Transcript }}";
    }
}
