/*
 * Tracks missing files in the shared .NET runtime by merging a disk scan with assembly names that
 * the loader reports, and raises StateChanged on every recheck. ReportMissingAssembly adds a name
 * to a session list and triggers Recheck, which combines that list with FrameworkIntegrity's
 * results into MissingFiles. ShowRepairDialogAsync builds a dialog in code; if the user picks
 * repair, it calls RunRepairScriptAsync. That method resolves the script, runs it in a progress
 * window, and clears the reported list only when a fresh scan finds nothing missing. Two flags
 * keep the dialog from stacking or repeating within a session.
 */
namespace AlveTro.Startup.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using AlveTro.Common.Helper;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Monitors the shared .NET runtime for missing files while the app runs and
/// offers a one-click repair.
/// </summary>
public class RuntimeRepairService : IRuntimeRepairService
{
    /// <summary>The repair script's file name.</summary>
    public const string ScriptFileName = "Install-DotNetRuntime.ps1";

    /// <summary>Resource sub-folder of the repair script.</summary>
    public const string ScriptResourceSubPath = "DotNet.Powershell";

    /// <summary>Blob path of the repair script.</summary>
    public const string ScriptBlobPath = "scripts/Install-DotNetRuntime.ps1";

    private readonly ILogger<RuntimeRepairService> logger;
    private readonly IServiceProvider serviceProvider;
    private readonly ISetupScriptResolver scriptResolver;
    /// <summary>
    /// Names the loader reported this session. They are kept across rechecks so a load failure
    /// stays visible even if the disk scan misses it, and are cleared only after a clean scan
    /// following a repair.
    /// </summary>
    private readonly List<string> _reported;
    /// <summary>
    /// Set on the first display and never reset, so callers passing oncePerSession see the dialog
    /// at most once per session.
    /// </summary>
    private bool _dialogShownThisSession;
    /// <summary>
    /// True while the dialog or the repair it starts is running. It blocks any second dialog,
    /// whatever oncePerSession says.
    /// </summary>
    private bool _dialogOpen;

    /// <summary>Initializes a new instance of the <see cref="RuntimeRepairService"/> class.</summary>
    /// <param name="logger">Logger.</param>
    /// <param name="serviceProvider">Container, for spawning the script window with its view model.</param>
    /// <param name="scriptResolver">The resolver that owns where the script comes from.</param>
    public RuntimeRepairService(
        ILogger<RuntimeRepairService> logger,
        IServiceProvider serviceProvider,
        ISetupScriptResolver scriptResolver)
    {
        this.logger = logger;
        this.serviceProvider = serviceProvider;
        this.scriptResolver = scriptResolver;
        this._reported = new List<string>();
        // Starts empty, so IsDamaged is false until the first Recheck.
        this.MissingFiles = Array.Empty<string>();
    }

    /// <inheritdoc/>
    public IReadOnlyList<string> MissingFiles { get; private set; }

    /// <inheritdoc/>
    public bool IsDamaged => this.MissingFiles.Count > 0;

    /// <inheritdoc/>
    public event EventHandler? StateChanged;

    /// <inheritdoc/>
    public IReadOnlyList<string> Recheck()
    {
        List<string> found;
        try
        {
            // A scan that throws is logged and treated as finding nothing; in that case only the
            // reported names can mark the runtime as damaged.
            found = FrameworkIntegrity.CheckCurrentRuntime()
                .SelectMany(c => c.MissingFiles)
                .ToList();
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Runtime integrity check failed to run");
            found = new List<string>();
        }

        // Reported names are appended after the scan, so they survive even when the disk scan
        // finds nothing.
        found.AddRange(this._reported);

        // Removes case-only duplicates and sorts case-insensitively. Distinct keeps the first
        // spelling, so a scanned "A.dll" and a reported "a.dll" become the single entry "A.dll".
        this.MissingFiles = found.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (this.IsDamaged)
        {
            this.logger.LogError("Shared .NET runtime is damaged — missing: {MissingFiles}",
                string.Join(", ", this.MissingFiles));
        }

        // Raised on every recheck, damaged or not, so listeners can also clear a warning.
        this.StateChanged?.Invoke(this, EventArgs.Empty);
        return this.MissingFiles;
    }

    /// <inheritdoc/>
    public void ReportMissingAssembly(string assemblyName)
    {
        // Appends the extension when it is missing, so the same assembly reported with and without
        // ".dll" is stored once.
        if (!assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            assemblyName = assemblyName + ".dll";
        }

        // The duplicate check ignores case. A repeated report still triggers the recheck below.
        if (!this._reported.Contains(assemblyName, StringComparer.OrdinalIgnoreCase))
        {
            this._reported.Add(assemblyName);
        }

        // The loader reports one assembly at a time and a damaged runtime usually
        // loses several, so recheck rather than trusting this one name in isolation.
        this.Recheck();
    }

    /// <inheritdoc/>
    public async Task ShowRepairDialogAsync(Window? owner = null, bool oncePerSession = false)
    {
        // _dialogShownThisSession is set before the dialog is built, so an attempt that throws
        // still counts as the session's one showing.
        if (oncePerSession && this._dialogShownThisSession)
        {
            return;
        }

        if (this._dialogOpen)
        {
            return;
        }

        this._dialogShownThisSession = true;
        this._dialogOpen = true;
        try
        {
            // Without an owner, resolve the active window ourselves.
            owner ??= ResolveOwner();

            // Only the repair button sets this. Closing the window any other way, including Later
            // or Escape through IsCancel, leaves it false.
            var runRepair = false;

            // Declared before the buttons so that their click handlers can close it; the handlers
            // only run while the dialog is shown, which is after it has been assigned.
            Window? dialog = null;

            var body = new System.Windows.Controls.TextBlock
            {
                Text = FrameworkIntegrity.DescribeDamage(this.MissingFiles) +
                       "\n\nUpdating or reinstalling AlveTro will not fix this — the .NET runtime itself has to be repaired. The repair downloads Microsoft's installer and runs it; Windows will ask for permission (UAC).",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520,
                Margin = new Thickness(20, 20, 20, 8),
            };

            var repairButton = new System.Windows.Controls.Button
            {
                Content = "Run the script to repair it",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true,
            };
            var laterButton = new System.Windows.Controls.Button
            {
                Content = "Later",
                Width = 80,
                IsCancel = true,
            };

            repairButton.Click += (_, _) =>
            {
                runRepair = true;
                dialog?.Close();
            };
            laterButton.Click += (_, _) => dialog?.Close();

            var buttonRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(20, 8, 20, 16),
            };
            buttonRow.Children.Add(repairButton);
            buttonRow.Children.Add(laterButton);

            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(body);
            content.Children.Add(buttonRow);

            dialog = new DevExpress.Xpf.Core.ThemedWindow
            {
                Title = ".NET Runtime Needs Repair",
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = owner == null,
                Topmost = owner == null,
            };
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            // Blocks until the dialog closes. The repair then runs with the dialog gone but with
            // _dialogOpen still set.
            dialog.ShowDialog();

            if (runRepair)
            {
                await this.RunRepairScriptAsync(owner);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Could not show the runtime repair dialog");
        }
        finally
        {
            // Cleared on every exit path, so a later call can show the dialog again.
            this._dialogOpen = false;
        }
    }

    /// <inheritdoc/>
    public async Task RunRepairScriptAsync(Window? owner = null)
    {
        try
        {
            // The resolver receives the file name, resource sub-folder, blob path and a list of
            // names; the path it returns is then run with -NonInteractive.
            var scriptPath = await this.scriptResolver.ResolveAsync(
                ScriptFileName,
                ScriptResourceSubPath,
                ScriptBlobPath,
                new[] { "LogFile", "NonInteractive", "Force" });

            var progress = this.serviceProvider.GetRequiredService<ScriptProgressViewModel>();
            progress.Title = "Repairing the .NET 10 Desktop Runtime...";
            progress.SubTitle = "Downloading Microsoft's installer and repairing the runtime AlveTro runs on";

            // Shown without blocking, so the await below can drive the script; the owner falls
            // back to the active window.
            var window = new ScriptProgressWindow(progress)
            {
                Owner = owner ?? ResolveOwner(),
            };
            window.Show();

            await progress.RunScriptAsync(scriptPath, new[] { "-NonInteractive" });

            // Re-check rather than trust the exit code.
            if (!FrameworkIntegrity.CheckCurrentRuntime().SelectMany(c => c.MissingFiles).Any())
            {
                // The loader-reported names are dropped only after the scan comes back clean; the
                // recheck then raises StateChanged with an empty list.
                this._reported.Clear();
                this.Recheck();

                this.logger.LogInformation("Runtime repair completed; integrity check passes. Restart AlveTro to load the repaired runtime.");

                System.Windows.MessageBox.Show(
                    "The .NET runtime was repaired. Please close and reopen AlveTro so it loads the repaired files.",
                    ".NET Runtime Repaired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Runtime repair script failed to launch");
            System.Windows.MessageBox.Show(
                "Could not run the repair script: " + ex.Message + "\n\nManual fix: Windows Settings > Apps > Installed apps > \"Microsoft Windows Desktop Runtime - 10.0.x (x64)\" > Modify > Repair.",
                ".NET Runtime Repair",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the active visible window, else the main window if it is visible, else null. A null
    /// owner makes the dialog centered on screen, topmost and shown in the taskbar.
    /// </summary>
    private static Window? ResolveOwner()
    {
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            return null;
        }

        var candidate = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                        ?? app.MainWindow;
        return candidate is { IsVisible: true } ? candidate : null;
    }
}
