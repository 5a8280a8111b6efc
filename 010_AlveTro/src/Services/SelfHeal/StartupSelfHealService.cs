using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Services.SelfHeal;

/// <summary>
/// Recovery for a torn velopack update: re-downloads the latest FULL release
/// straight from the release feed and hands it to Velopack's Update.exe, so the
/// newest version works without any manual reinstall.
///
/// <para>The full nupkg is staged under %TEMP% and Update.exe is run detached
/// with the apply + --waitPid options, so it waits for this process to exit
/// before applying the package.</para>
///
/// <para>Safeguards against a self-loop with chronically bad feed entries:
/// the release feed is the source of truth (the latest full release is
/// targeted), and each target version is attempted at most twice.</para>
/// </summary>
internal static class StartupSelfHealService
{
    private const string FeedBaseUrl = "https://lorrabex.blob.core.windows.net/alvetroautoupdate";
    private const string ReleasesFileName = "releases.win.json";
    private const string StateFileName = "selfheal-state.json";
    private const string LogFileName = "selfheal.log";
    private const int MaxAttemptsPerTarget = 2;

    private sealed class SelfHealState
    {
        public string? TargetVersion { get; set; }
        public int AttemptCount { get; set; }
        public DateTime LastAttemptUtc { get; set; }
    }

    /// <summary>
    /// Returns true only when a recovery was started (the caller should then
    /// exit without showing its own error UI).
    /// </summary>
    public static bool TryRepairCorruptStartup(Exception ex)
    {
        // Only load-type failures are handled here. Any other exception returns false and the
        // caller shows its own error UI.
        if (!LooksLikeCorruptAssemblyLoad(ex))
            return false;

        try
        {
            var root = GetInstallRoot();
            var updateExe = Path.Combine(root, "Update.exe");
            if (!File.Exists(updateExe))
            {
                Log($"Aborted: Update.exe not found at '{updateExe}'.");
                return false;
            }

            var installedVersion = ReadInstalledVersion(root);

            // Ask the feed what the newest full release is, and install exactly
            // that. No delta math — full packages are the recovery medium.
            var latest = GetLatestFullRelease();
            if (latest == null)
            {
                Log("Aborted: could not read or parse the release feed.");
                return false;
            }

            // A missing or unreadable installed version does not block repair. A feed version that
            // is not newer aborts, so the same or an older package is never reapplied.
            if (installedVersion != null && CompareVersions(latest.Value.Version, installedVersion) <= 0)
            {
                Log($"Aborted: latest feed version {latest.Value.Version} is not newer than installed {installedVersion}.");
                return false;
            }

            var state = ReadState(root);
            var sameTarget = string.Equals(state.TargetVersion, latest.Value.Version, StringComparison.OrdinalIgnoreCase);
            // With MaxAttemptsPerTarget at 2, the first try stores count 1 and the second stores
            // 2, so the third start aborts. A newer target in the feed starts again at 1.
            if (sameTarget && state.AttemptCount >= MaxAttemptsPerTarget)
            {
                Log($"Aborted: already attempted to repair to {latest.Value.Version} {state.AttemptCount} time(s); not looping.");
                return false;
            }

            // The attempt is recorded before the download and launch, so a crash or failure later
            // in this attempt still counts toward the limit.
            WriteState(root, new SelfHealState
            {
                TargetVersion = latest.Value.Version,
                AttemptCount = sameTarget ? state.AttemptCount + 1 : 1,
                LastAttemptUtc = DateTime.UtcNow,
            });

            Log($"Repairing: installed={installedVersion ?? "?"} -> latest full {latest.Value.Version} ({latest.Value.FileName}).");

            // FileName already passed IsPlainFileName, so this path stays directly under the temp
            // folder. An existing file with the same name is overwritten.
            var nupkgPath = Path.Combine(Path.GetTempPath(), latest.Value.FileName);

            // This PID is passed as --waitPid, so Update.exe applies only after this process has
            // exited.
            var selfPid = System.Diagnostics.Process.GetCurrentProcess().Id;

            // Show the progress window while the recovery work runs.
            ShowProgressAndRun(
                "AlveTro detected a damaged update and is repairing itself.\n\n" +
                "Downloading and reinstalling the latest version…",
                () =>
                {
                    // The package is fully downloaded before Update.exe starts, so it never
                    // applies a partial file. A non-success status throws here, and Update.exe is
                    // then never launched.
                    DownloadFile($"{FeedBaseUrl}/{latest.Value.FileName}", nupkgPath);

                    // Detached on purpose: the app is about to exit, and Update.exe
                    // waits until our PID is gone.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = updateExe,
                        UseShellExecute = false,
                        WorkingDirectory = root,
                        ArgumentList = { "apply", "--package", nupkgPath, "--waitPid", selfPid.ToString() },
                    });
                    Log($"Launched: Update.exe apply --package \"{nupkgPath}\" --waitPid {selfPid}.");
                });

            // This is reached only when the work did not throw. ShowProgressAndRun rethrows worker
            // errors, and the catch below turns them into false.
            return true;
        }
        catch (Exception recoveryException)
        {
            Log($"Self-heal failed: {recoveryException}");
            return false;
        }
    }

    /// <summary>
    /// Clears the attempt tracking once the app has booted healthy on the
    /// target version, so a legitimately bad release later still self-heals.
    /// </summary>
    public static void ClearState()
    {
        try
        {
            var statePath = Path.Combine(GetInstallRoot(), StateFileName);
            // Deleting the file resets the per-target attempt count to zero.
            if (File.Exists(statePath))
                File.Delete(statePath);
        }
        catch
        {
            // Best effort only.
        }
    }

    private static bool LooksLikeCorruptAssemblyLoad(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // The whole InnerException chain is walked, so a load failure wrapped in another
            // exception type still matches.
            if (current is FileNotFoundException or FileLoadException or BadImageFormatException or TypeLoadException)
                return true;

            // This catches load failures raised as other exception types, by their message text
            // alone.
            if (current.Message.Contains("Could not load file or assembly", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves the Velopack install root. Velopack's stub sets AppContext.BaseDirectory
    /// to "&lt;root&gt;/current/", so the root is its parent — but only trust that
    /// when an actual Update.exe sits there. The fallback covers dev/debug runs.
    /// </summary>
    private static string GetInstallRoot()
    {
        try
        {
            // The trailing separator is trimmed first, or GetParent of "root/current/" would
            // return "root/current" instead of "root".
            var parent = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (parent != null && File.Exists(Path.Combine(parent.FullName, "Update.exe")))
                return parent.FullName;
        }
        catch
        {
            // Fall through to the known install location.
        }

        // Fallback when no Update.exe sits beside the base directory: the
        // LocalApplicationData\AlveTro folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveTro");
    }

    /// <summary>
    /// Reads the installed version from "current"/sq.version (a small nuspec
    /// stub Velopack writes at install time).
    /// </summary>
    private static string? ReadInstalledVersion(string root)
    {
        try
        {
            var versionFile = Path.Combine(root, "current", "sq.version");
            if (!File.Exists(versionFile))
                return null;

            var text = File.ReadAllText(versionFile);
            var open = text.IndexOf("<version>", StringComparison.OrdinalIgnoreCase);
            var close = text.IndexOf("</version>", StringComparison.OrdinalIgnoreCase);
            // Requires both tags, with the closing tag after the opening one; otherwise the
            // version counts as unknown.
            if (open < 0 || close < 0 || close <= open)
                return null;

            open += "<version>".Length;
            return text[open..close].Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The highest-version Full entry in the release feed, or null on any
    /// failure.
    /// </summary>
    private static (string Version, string FileName)? GetLatestFullRelease()
    {
        try
        {
            using var httpClient = CreateHttpClient(TimeSpan.FromSeconds(30));
            // The random cb query value makes every request URL unique, so a cache keyed on the
            // URL cannot return an older feed.
            var json = httpClient.GetStringAsync($"{FeedBaseUrl}/{ReleasesFileName}?cb={Guid.NewGuid():N}").GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(json);

            if (!document.RootElement.TryGetProperty("Assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
                return null;

            string? best = null;
            string? bestFile = null;
            foreach (var asset in assets.EnumerateArray())
            {
                if (!asset.TryGetProperty("Type", out var type) ||
                    !string.Equals(type.GetString(), "Full", StringComparison.OrdinalIgnoreCase))
                    continue;

                var version = asset.TryGetProperty("Version", out var v) ? v.GetString() : null;
                var fileName = asset.TryGetProperty("FileName", out var f) ? f.GetString() : null;
                // Entries without a version, without a file name, or with a name that has a
                // directory part are skipped rather than failing the whole feed.
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(fileName) || !IsPlainFileName(fileName))
                    continue;

                if (best == null || CompareVersions(version, best) > 0)
                {
                    best = version;
                    bestFile = fileName;
                }
            }

            // An empty Assets array or no usable Full entry yields null, which aborts the repair.
            return best == null || bestFile == null ? null : (best, bestFile);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the name is a single file name with no directory part, so it
    /// stays inside the folder it is combined with.
    /// </summary>
    private static bool IsPlainFileName(string fileName)
    {
        // "." and ".." are excluded explicitly because Path.GetFileName returns them unchanged.
        // "a/b" fails because GetFileName returns "b".
        return fileName is not ("." or "..")
            && string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
            && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private static void DownloadFile(string url, string destPath)
    {
        using var httpClient = CreateHttpClient(TimeSpan.FromMinutes(15));
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // package in memory.
        using var response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();

        using var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        // FileMode.Create truncates any earlier copy, and FileShare.None keeps other processes out
        // while it is written.
        using var destination = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(destination, 1024 * 256);
    }

    /// <summary>
    /// Cache-busting client, so the feed and packages are never served stale.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var httpClient = new HttpClient { Timeout = timeout };
        httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero,
        };
        httpClient.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
        return httpClient;
    }

    /// <summary>
    /// Uses numeric comparison when both sides parse as System.Version, so "1.10.0" beats "1.9.0".
    /// Otherwise it uses ordinal text order, where "1.10.0-a" sorts before "1.9.0-a".
    /// </summary>
    private static int CompareVersions(string a, string b)
    {
        if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb))
            return va.CompareTo(vb);

        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static SelfHealState ReadState(string root)
    {
        try
        {
            var statePath = Path.Combine(root, StateFileName);
            if (!File.Exists(statePath))
                return new SelfHealState();

            // A missing, empty or corrupt state file gives a fresh state, which resets the attempt
            // count to zero.
            return JsonSerializer.Deserialize<SelfHealState>(File.ReadAllText(statePath)) ?? new SelfHealState();
        }
        catch
        {
            return new SelfHealState();
        }
    }

    private static void WriteState(string root, SelfHealState state)
    {
        try
        {
            // If this write fails, the stored count does not advance for this attempt.
            File.WriteAllText(Path.Combine(root, StateFileName), JsonSerializer.Serialize(state));
        }
        catch
        {
            // Best effort only — tracking is a loop guard, not a requirement.
        }
    }

    /// <summary>
    /// Shows a small standalone progress window, runs the recovery work off the
    /// UI thread, and pumps a nested WPF dispatcher frame until it completes.
    /// Throws if the work threw. If the window cannot be created the work still
    /// runs with no UI and errors flow to the caller.
    /// </summary>
    private static void ShowProgressAndRun(string message, Action work)
    {
        Window? window = null;
        try
        {
            window = new Window
            {
                Width = 440,
                Height = 150,
                Title = "AlveTro",
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
                ShowInTaskbar = false,
                Background = System.Windows.Media.Brushes.White,
            };

            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
            });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16 });

            window.Content = panel;
            window.Show();
        }
        catch
        {
            window = null;
        }

        // Without a window the work runs on the calling thread, and its exceptions propagate
        // directly.
        if (window == null)
        {
            work();
            return;
        }

        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        var frame = new System.Windows.Threading.DispatcherFrame();
        Exception? workError = null;

        // The (blocking) download runs on its own thread so the frame pumps UI.
        var workerThread = new System.Threading.Thread(() =>
        {
            try { work(); }
            catch (Exception ex) { workError = ex; }
            finally
            {
                // Continue must be false before the wake-up below, so the pump sees it when that
                // no-op item runs.
                frame.Continue = false;
                // Wake the dispatcher one final time so the frame unwinds even if
                // the pump happens to be idle.
                dispatcher.BeginInvoke(new Action(() => { }),
                    System.Windows.Threading.DispatcherPriority.Send);
            }
        })
        { IsBackground = true };
        // IsBackground keeps this thread from holding the process open once the app exits.
        workerThread.Start();

        try
        {
            // Blocks here, pumping UI messages, until the worker clears frame.Continue.
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        catch
        {
            // If pumping fails, wait for the worker so workError is final before it is read.
            workerThread.Join();
        }

        try { window.Close(); } catch { /* already closed */ }

        if (workError != null)
            throw workError;
    }

    private static void Log(string message)
    {
        try
        {
            var logPath = Path.Combine(GetInstallRoot(), LogFileName);
            // Timestamps use local time, not UTC.
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never block app startup.
        }
    }
}
