using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using AlveTro.Common.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services;

/// <summary>
/// Gets a user out of the lost-settings state, where AlveTro's data folder
/// can no longer be written to. It probes the folder and shows a dialog with a
/// one-click repair.
///
/// The repair is scoped to the one folder MM writes settings to: icacls grant
/// (OI)(CI)M on *S-1-5-32-545 under an elevation prompt, then strip read-only from
/// the *.json that lives there. It is additive: it never removes a permission.
/// </summary>
public class SettingsFolderRepairService : ISettingsFolderRepairService
{
	private ILogger<SettingsFolderRepairService> _logger;

    /// <summary>
    /// The forwardable guide: what happened and the exact command a Windows
    /// administrator can run from an elevated prompt.
    /// </summary>
	public const string HelpUrl = "https://support.example/documents/support/settings-folder-permissions";

    /// <summary>Stable BUILTIN\Users SID, locale independent.</summary>
	private const string UsersGroupSid = "*S-1-5-32-545";

    /// <summary>ERROR_CANCELLED - the user said no at the UAC prompt.</summary>
	private const int ErrorCancelled = 1223;

	public SettingsFolderRepairService(ILogger<SettingsFolderRepairService> logger)
	{
		_logger = logger;
		SettingsFolderPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"LorraBex", "AlveTro");
	}

	/// <inheritdoc />
	public string SettingsFolderPath { get; }

	/// <inheritdoc />
	public ProgramDataAccessReport? LastReport { get; private set; }

	/// <inheritdoc />
	public bool IsBlocked => LastReport?.HasCriticalProblem ?? false;

	public event EventHandler? StateChanged;

	/// <inheritdoc />
    /// <remarks>
    /// Swallows its own failures because a diagnostic must never crash the writes
    /// it is reporting on.
    /// </remarks>
	public ProgramDataAccessReport Recheck()
	{
		try
		{
			LastReport = ProgramDataAccessCheck.Probe(SettingsFolderPath);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Settings folder access check failed to run");
			// A probe that throws yields a report with an empty problem list; the failure itself
			// only reaches the log.
			LastReport = new ProgramDataAccessReport(SettingsFolderPath, true,
				Array.Empty<ProgramDataAccessProblem>());
		}

		StateChanged?.Invoke(this, EventArgs.Empty);

		return LastReport;
	}

	/// <inheritdoc />
	public async Task ShowRepairDialogAsync(Window? owner = null, bool oncePerSession = false)
	{
		// Checked before the open-dialog guard. The session flag is set even when showing the
		// dialog then fails, so a failed attempt still counts.
		if (oncePerSession && _dialogShownThisSession)
		{
			return;
		}

		// Never show a second dialog while one is already open.
		if (_dialogOpen)
		{
			return;
		}

		// Both flags are set before the first await, so a call arriving while this one is
		// suspended sees them and returns.
		_dialogShownThisSession = true;
		_dialogOpen = true;

		try
		{
			// A report already held is reused; a new probe runs only when none exists yet.
			var report = LastReport ?? Recheck();

			if (await ShowDialogOnUiAsync(
				    owner,
				    "AlveTro Cannot Save Settings",
				    DescribeProblem(report),
				    "Fix This Now"))
			{
				// The repair runs inside this try, so its failures are logged too, and _dialogOpen
				// stays true until its result dialog closes.
				await RepairAsync(owner);
			}
		}
		catch (Exception ex)
		{
			// The one dialog that must never crash AlveTro - it is shown while
			// the app is already struggling to save.
			_logger.LogError(ex, "Could not show the settings folder repair dialog");
		}
		finally
		{
			_dialogOpen = false;
		}
	}

	private bool _dialogShownThisSession;

	private bool _dialogOpen;

	/// <inheritdoc />
    /// <remarks>
    /// The report is re-checked after the grant rather than trusted.
    /// </remarks>
	public async Task<bool> RepairAsync(Window? owner = null)
	{
		// Ran means only that the elevated process started and was waited on. Its exit code is
		// logged, not used; the re-probe decides success.
		var outcome = await GrantModifyElevatedAsync(SettingsFolderPath);

		var report = Recheck();

		// A clean probe counts only after Ran. If the prompt was declined, the blocked dialog is
		// shown even when the folder now probes clean.
		if (outcome == RepairOutcome.Ran && !report.HasCriticalProblem)
		{
			_logger.LogInformation(
				"Settings folder permissions repaired for {Path}; the folder now probes clean.",
				SettingsFolderPath);

			await ShowDialogOnUiAsync(
				owner,
				"Settings Folder Repaired",
				"AlveTro can save its settings again.\n\n" +
				"Please close and reopen AlveTro so it starts from the repaired folder.",
				null);

			return true;
		}

		var diagnosis = outcome == RepairOutcome.Declined
			? "The repair needs permission from Windows, and that permission was declined.\n\n" +
			  "Run it again and choose Yes at the Windows prompt, or ask whoever " +
			  "looks after your PCs to run the command below from an administrator Command Prompt."
			: "The repair ran, but AlveTro still cannot save to its settings " +
			  "folder. This usually means the folder is managed by a group policy, " +
			  "or the account that owns it is not on this PC.\n\n" +
			  "Send the details below to whoever looks after your PCs — the command " +
			  "is all they need.";

		_logger.LogError(
			"Settings folder repair did not resolve the problem ({Outcome}) for {Path}: {Problems}",
			outcome, SettingsFolderPath, DescribeProblemsForLog(report));

		await ShowDialogOnUiAsync(
			owner,
			"Settings Folder Still Blocked",
			diagnosis + "\n\n" + RepairCommand(SettingsFolderPath),
			null);

		return false;
	}

	private static string DescribeProblem(ProgramDataAccessReport report)
	{
		var builder = new System.Text.StringBuilder();
		builder.AppendLine("Windows is blocking AlveTro from saving to its settings folder:");
		builder.AppendLine();
		builder.AppendLine(report.DirectoryPath);
		builder.AppendLine();

		if (!report.DirectoryWritable)
		{
			builder.AppendLine("AlveTro cannot create files there at all.");
		}
		else
		{
			builder.AppendLine("Files it cannot update:");
			foreach (var problem in report.CriticalProblems)
			{
				builder.AppendLine($"    • {problem.FileName ?? problem.Description}");
			}
		}

		builder.AppendLine();
		builder.AppendLine(
			"What this means: changes you make to your settings and to your " +
			"database connection will not be saved. AlveTro may ask you to " +
			"set your database up again every time you start it.");
		builder.AppendLine();
		builder.AppendLine(
			"How to fix it: click Fix This Now. Windows will ask for permission - " +
			"that is the standard Windows security prompt, and on some PCs it asks " +
			"for an administrator password. The repair only changes who is allowed to " +
			"edit files in that one folder. None of your pricing, strategies or store " +
			"data is touched. Restart AlveTro when it finishes.");
		builder.AppendLine();
		builder.Append(
			"If that does not work, click Show Me the Fix for step-by-step " +
			"instructions you can forward to whoever looks after your PCs.");

		return builder.ToString();
	}

	/// <summary>
    /// The grant the repair runs, as a command an administrator can paste.
	/// </summary>
	private static string RepairCommand(string folder) =>
		$"icacls \"{folder}\" /grant {UsersGroupSid}:(OI)(CI)M /T";

	private static string DescribeProblemsForLog(ProgramDataAccessReport report) =>
		!report.HasAnyProblem
			? "none"
			: string.Join(" | ", report.Problems.Select(p => p.Description));

	private string BuildDetails()
	{
		var report = LastReport;
		var builder = new System.Text.StringBuilder();

		builder.AppendLine("AlveTro - settings folder permissions");
		builder.AppendLine($"Folder:         {SettingsFolderPath}");
		builder.AppendLine($"Windows account: {Environment.UserDomainName}\\{Environment.UserName}");
		builder.AppendLine($"Computer:        {Environment.MachineName}");
		builder.AppendLine($"AlveTro:   {Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown"}");
		builder.AppendLine();
		builder.AppendLine("Problems found:");

		if (report == null || !report.HasAnyProblem)
		{
			builder.AppendLine("  (none recorded)");
		}
		else
		{
			foreach (var problem in report.Problems)
			{
				builder.AppendLine($"  - {problem.Description}{(problem.IsCritical ? "" : "  (not critical)")}");
			}
		}

		builder.AppendLine();
		builder.AppendLine("Fix, from an administrator Command Prompt:");
		builder.AppendLine($"  {RepairCommand(SettingsFolderPath)}");
		builder.AppendLine();
		builder.AppendLine($"Instructions: {HelpUrl}");

		return builder.ToString();
	}

	private async Task<bool> ShowDialogOnUiAsync(Window? owner, string title, string body, string? repairButtonText)
	{
		// Without a WPF application nothing is shown and false comes back, which callers read as
		// the repair not being chosen.
		if (Application.Current is not { } application)
		{
			_logger.LogWarning("No WPF application to show the settings folder dialog on");
			return false;
		}

		// Controls must be built on the dispatcher thread. ResolveOwner runs there too because it
		// reads the application's windows.
		return await application.Dispatcher.InvokeAsync(() =>
			ShowDialog(owner ?? ResolveOwner(), title, body, repairButtonText));
	}

	private bool ShowDialog(Window? owner, string title, string body, string? repairButtonText)
	{
		// Only the repair button sets this. Later, Escape or the title-bar close all leave it
		// false.
		var runRepair = false;
		Window? dialog = null;

		var message = new TextBlock
		{
			Text = body,
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 560,
			Margin = new Thickness(20, 20, 20, 8)
		};

		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(20, 8, 20, 16)
		};

		if (repairButtonText != null)
		{
			var repair = new Button
			{
				Content = repairButtonText,
				Padding = new Thickness(12, 4, 12, 4),
				Margin = new Thickness(0, 0, 8, 0),
				IsDefault = true
			};
			repair.Click += (_, _) => { runRepair = true; dialog?.Close(); };
			buttons.Children.Add(repair);
		}

		var help = new Button
		{
			Content = "Show Me the Fix",
			Padding = new Thickness(12, 4, 12, 4),
			Margin = new Thickness(0, 0, 8, 0)
		};
		help.Click += (_, _) => OpenHelpPage();
		buttons.Children.Add(help);

		var copy = new Button
		{
			Content = "Copy Details",
			Padding = new Thickness(12, 4, 12, 4),
			Margin = new Thickness(0, 0, 8, 0)
		};
		copy.Click += (_, _) => ClipboardHelper.TrySetText(BuildDetails(), _logger);
		buttons.Children.Add(copy);

		var closeButton = new Button
		{
			Content = repairButtonText == null ? "Close" : "Later",
			Width = 80,
			IsCancel = true,
			IsDefault = repairButtonText == null
		};
		closeButton.Click += (_, _) => dialog?.Close();
		buttons.Children.Add(closeButton);

		var panel = new StackPanel();
		panel.Children.Add(message);
		panel.Children.Add(buttons);

		// With no owner the dialog gets a taskbar entry and stays on top, so it is not lost behind
		// other windows.
		dialog = new ThemedWindow
		{
			Title = title,
			Content = panel,
			SizeToContent = SizeToContent.WidthAndHeight,
			WindowStartupLocation = owner != null
				? WindowStartupLocation.CenterOwner
				: WindowStartupLocation.CenterScreen,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = owner == null,
			Topmost = owner == null,
			Owner = owner
		};

		dialog.ShowDialog();

		return runRepair;
	}

	private void OpenHelpPage()
	{
		try
		{
			Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not open the settings folder help page");
		}
	}

	private Task<RepairOutcome> GrantModifyElevatedAsync(string folder)
	{
		// Runs off the calling thread because it may block for up to 30 seconds waiting on the
		// elevated process.
		return Task.Run(() =>
		{
			try
			{
				// One elevation prompt, two commands: grant Modify to Users, then
				// clear the read-only flag on the settings *.json files.
				var arguments =
					$"/c icacls \"{folder}\" /grant {UsersGroupSid}:(OI)(CI)M /T " +
					$"& attrib -R \"{Path.Combine(folder, "*.json")}\"";

				// runas needs UseShellExecute. Under shell execute CreateNoWindow has no effect,
				// so WindowStyle hides the console. The & runs attrib whatever icacls returns, and
				// attrib without /S clears only top-level *.json files.
				using var process = Process.Start(new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = arguments,
					Verb = "runas",
					UseShellExecute = true,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				});

				if (process == null)
				{
					return RepairOutcome.Failed;
				}

				// The timeout result is not checked. If the process is still running, reading
				// ExitCode throws InvalidOperationException, which the general catch turns into
				// Failed.
				process.WaitForExit(30_000);
				_logger.LogInformation("Settings folder permission grant exited with {ExitCode} for {Path}",
					process.ExitCode, folder);
				return RepairOutcome.Ran;
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
			{
				_logger.LogInformation("User declined the UAC prompt for the settings folder repair");
				return RepairOutcome.Declined;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Settings folder permission grant could not be started");
				return RepairOutcome.Failed;
			}
		});
	}

	/// <summary>
	/// Prefer the window the user is looking at, so the dialog centres on it; fall
	/// back to the main window, then to no owner at all.
	/// </summary>
	private static Window? ResolveOwner()
	{
		if (Application.Current is not { } application)
		{
			return null;
		}

		var active = application.Windows
			.OfType<Window>()
			.FirstOrDefault(w => w.IsActive && w.IsVisible);

		if (active == null)
		{
			var main = application.MainWindow;
			// A hidden main window is not used as owner, since CenterOwner would place the dialog
			// over a window the user cannot see.
			if (main == null || !main.IsVisible)
			{
				return null;
			}

			active = main;
		}

		return active;
	}

	private enum RepairOutcome
	{
		/// <summary>The elevated grant ran; the folder then probed clean or blocked.</summary>
		Ran,

		/// <summary>The user said no at the Windows prompt.</summary>
		Declined,

		/// <summary>The grant could not be started at all.</summary>
		Failed
	}
}
