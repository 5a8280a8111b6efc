using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services;

public class ScriptRunResult
{
	public int ExitCode { get; init; }
	public bool ElevationDeclined { get; init; }

	/// <summary>Instance selected by a successful run, parsed from its
	/// "[MM-RESULT] Instance=&lt;name&gt; Server=&lt;server&gt;" line; null when the run produced no
	/// result line.</summary>
	public string? ResultInstanceName { get; init; }
	public string? ResultServerName { get; init; }

	/// <summary>Script succeeded now or after a reboot (0 = ok, 3010 = reboot required).</summary>
	public bool Succeeded => !ElevationDeclined && (ExitCode == 0 || ExitCode == 3010);
	public bool RebootRequired => ExitCode == 3010;

	/// <summary>Exit code 20: the user has to consent to the sector workaround before a re-run.</summary>
	public bool NeedsSectorWorkaroundConsent => ExitCode == 20;

	public string LogText { get; init; } = string.Empty;
}

/// <summary>
/// Runs a deployment script in a hidden elevated PowerShell process (UAC prompt),
/// waiting for it to exit. An elevated process cannot be redirected, so the script's
/// log file is tailed to report its output.
/// </summary>
public class ElevatedScriptRunner : IElevatedScriptRunner
{
	/// <summary>
	/// Win32 error raised when the user dismisses the UAC prompt; also reported as the exit code
	/// then.
	/// </summary>
	private const int ErrorCancelled = 1223;
	public const string ElevationPromptHint = "Waiting for administrator approval — look for a Windows User Account Control prompt.";

	private static readonly TimeSpan SilenceNoticeAfter = TimeSpan.FromSeconds(15);

	/// <summary>
	/// Matches the first result line in the log; both values are single tokens without spaces, so a
	/// name containing spaces is cut at the first space.
	/// </summary>
	private static readonly Regex MmResultRegex = new(
		@"\[MM-RESULT\]\s+Instance=(?<instance>\S+)\s+Server=(?<server>\S+)",
		RegexOptions.Compiled);

	private readonly ILogger<ElevatedScriptRunner> logger;

	public ElevatedScriptRunner(ILogger<ElevatedScriptRunner> logger)
	{
		this.logger = logger;
	}

	public async Task<ScriptRunResult> RunAsync(
		string scriptPath,
		IReadOnlyList<string> additionalArgs,
		Action<string>? onOutput,
		// Optional mirror of the runner's stage.
		Action<ScriptRunnerState>? onState = null,
		CancellationToken cancellationToken = default)
	{
		var args = new StringBuilder();
		// Hidden and non-interactive so no console appears and the script cannot block waiting for
		// input.
		args.Append($"-ExecutionPolicy Bypass -WindowStyle Hidden -NonInteractive -File \"{scriptPath}\"");
		// The script's own log, read live. The path is injected here, so no individual script
		// has to know about it.
		var logFilePath = Path.Combine(Path.GetTempPath(), "AlveTro", $"ScriptLog_{Guid.NewGuid():N}.txt");
		// The shared temp subfolder may not exist yet; the watcher below needs the directory
		// present.
		Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)!);
		args.Append($" -LogFile \"{logFilePath}\"");
		// Extra arguments are appended unquoted, so callers must quote any value containing
		// spaces.
		foreach (var arg in additionalArgs)
			args.Append($" {arg}");

		// Falls back to the calling thread's dispatcher when no WPF application is running, so
		// draining and the timer still have a thread to run on.
		var dispatcher = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
		void EmitOnUi(string message) => onOutput?.Invoke("[AlveTro] " + message + "\r\n");

		// The elevated process is hidden and cannot be redirected; its log file is the channel
		// back to the UI.
		var tail = new TranscriptTail(logFilePath);
		var transcript = new StringBuilder();
		// Runs only on the dispatcher thread, so the transcript and tail are never touched
		// concurrently; read errors are logged and retried on the next drain.
		void DrainTail()
		{
			try
			{
				var chunk = tail.ReadNew();
				if (chunk.Length == 0) return;
				transcript.Append(chunk);
				onOutput?.Invoke(chunk);
			}
			catch (Exception ex) { logger.LogDebug(ex, "Could not read script log file"); }
		}

		// Changes to the log file trigger a drain on the UI thread.
		var watcher = new FileSystemWatcher(Path.GetDirectoryName(logFilePath)!, Path.GetFileName(logFilePath))
		{
			NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
			EnableRaisingEvents = true
		};
		// Watcher events arrive on a thread-pool thread and are marshalled to the UI thread.
		FileSystemEventHandler onChanged = (_, _) => dispatcher.BeginInvoke(DrainTail);

		// A one-second poll catches writes the watcher misses and reports a script that stays
		// silent for too long.
		DateTime? runningSinceUtc = null;
		var silenceReported = false;
		void ReportSilenceIfNeeded()
		{
			// Fires at most once, only after the process has started and before any byte has been
			// read.
			if (silenceReported || runningSinceUtc is null || tail.BytesRead > 0) return;
			if (DateTime.UtcNow - runningSinceUtc.Value < SilenceNoticeAfter) return;
			silenceReported = true;
			EmitOnUi(File.Exists(logFilePath)
				? $"No output from the script yet -- the log file exists but is empty. Log: {logFilePath}"
				: $"No output from the script yet -- the log file has not been created. Log: {logFilePath}");
		}

		var pollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
		{
			Interval = TimeSpan.FromSeconds(1)
		};
		EventHandler onTick = (_, _) => { DrainTail(); ReportSilenceIfNeeded(); };

		try
		{
			watcher.Changed += onChanged;
			watcher.Created += onChanged;
			pollTimer.Tick += onTick;
			pollTimer.Start();

			var elevationDeclined = false;
			int exitCode;
			try
			{
				var psi = new ProcessStartInfo
				{
					FileName = "powershell.exe",
					Arguments = args.ToString(),
					UseShellExecute = true,
					Verb = "runas",
					WindowStyle = ProcessWindowStyle.Hidden
				};

				onState?.Invoke(ScriptRunnerState.WaitingForElevation);
				EmitOnUi("Waiting for Windows administrator approval (User Account Control prompt)...");

				// Process.Start blocks until the UAC prompt is answered, so it runs off the UI
				// thread; the token only prevents it from starting and cannot withdraw a shown
				// prompt.
				var process = await Task.Run(() => Process.Start(psi), cancellationToken)
					?? throw new InvalidOperationException("Failed to start PowerShell process.");
				using (process)
				{
					// The silence timer starts only after approval, so time spent at the UAC
					// prompt is not counted.
					runningSinceUtc = DateTime.UtcNow;
					onState?.Invoke(ScriptRunnerState.Running);
					EmitOnUi($"Approved -- script running (process {process.Id}). Log: {logFilePath}");
					await process.WaitForExitAsync(cancellationToken);
					exitCode = process.ExitCode;
				}
			}
			catch (Win32Exception win32) when (win32.NativeErrorCode == ErrorCancelled)
			{
				logger.LogInformation("User declined elevation for {Script}", Path.GetFileName(scriptPath));
				elevationDeclined = true;
				exitCode = ErrorCancelled;
			}
			finally
			{
				// Event sources are stopped before the last drain so no queued drain races with
				// the result being built.
				watcher.EnableRaisingEvents = false;
				pollTimer.Stop();
				DrainTail(); // final flush so the tail catches up to the script's last write
				onState?.Invoke(ScriptRunnerState.Finished);
			}

			// Checked only after the final drain, so output written just before exit still counts.
			if (!elevationDeclined && tail.BytesRead == 0)
				EmitOnUi($"The script wrote no log output (exit code {exitCode}). Log: {logFilePath}");

			var logText = transcript.ToString();
			var result = MmResultRegex.Match(logText);
			return new ScriptRunResult
			{
				ExitCode = exitCode,
				LogText = logText,
				ElevationDeclined = elevationDeclined,
				ResultInstanceName = result.Success ? result.Groups["instance"].Value : null,
				ResultServerName = result.Success ? result.Groups["server"].Value : null
			};
		}
		finally
		{
			// Disposed in the outer finally so the watcher is released even when starting or
			// waiting throws.
			watcher.Dispose();
		}
	}
}
