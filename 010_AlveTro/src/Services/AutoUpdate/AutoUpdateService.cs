using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services.Background;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace AlveTro.Services.AutoUpdate
{
	public class AutoUpdateService : IAutoUpdateService
	{
		private readonly ILogger<AutoUpdateService> logger;
		private readonly IApplicationSettingsService _applicationSettingsService;
		private readonly VelopackLogger velopackLogger;
		private readonly IApiClientService _apiClientService;
		private readonly InstallDirectoryUnlocker _installDirectoryUnlocker;
		private UpdateManager? _updateManager;

		private readonly string _baseUrl;
		private string _updateChannel;
		private readonly UpdateDownloadStats _downloadStats;
		private UpdateManager? _activeUpdateManager;
		private readonly bool _allowDebugMode;
		private bool _initialized;
		private UpdateInfo? _updateInfo;
		private string _debugTargetVersion;

		/// <summary>
		/// When the cached <see cref="_updateInfo"/> was resolved (UTC). DownloadUpdatesAsync re-checks
		/// the feed when this is older than <see cref="UpdateInfoMaxAge"/>.
		/// </summary>
		private System.DateTime _updateInfoRefreshedUtc;

		/// <summary>
		/// How long a resolved <see cref="UpdateInfo"/> stays valid before the download path re-checks
		/// the feed.
		/// </summary>
		internal static System.TimeSpan UpdateInfoMaxAge { get; set; } = System.TimeSpan.FromMinutes(10);

		/// <summary>How many times the feed is re-checked when it lags behind the Manager.</summary>
		private const int UpdateManifestPollAttempts = 2;

		/// <summary>True when the feed's resolved version is older than the Manager's latest version
		/// (or the feed resolved nothing while the Manager named a version).</summary>
		private bool IsFeedBehindManager(string managerLatest)
		{
			// A null feed version takes the second branch, so an empty feed still counts as behind
			// whenever the Manager named a version.
			var feedVersion = _updateInfo?.TargetFullRelease?.Version;
			if (feedVersion != null)
				return CompareVersionStrings(feedVersion.ToString(), managerLatest) < 0;

			// With no feed version and a blank Manager version nothing is known to be missing, so
			// the feed is not treated as behind.
			return !string.IsNullOrWhiteSpace(managerLatest);
		}

		/// <summary>Compares two version strings by their numeric parts; returns 0 when either cannot be parsed.</summary>
		internal static int CompareVersionStrings(string a, string b)
		{
			// Compare the numeric core only and ignore any pre-release/build metadata.
			static string CoreOf(string version)
			{
				// Only the part before the first '-', '+' or space is compared, so "1.2.3-beta"
				// and "1.2.3+build" both compare as "1.2.3".
				int cut = version.IndexOfAny(new[] { '-', '+', ' ' });
				return cut < 0 ? version : version.Substring(0, cut);
			}

			// Example: "1.2.3" against "1.2.10" compares 1=1, 2=2, then 3<10, so the result is
			// negative.
			var partsA = CoreOf(a).Split('.');
			var partsB = CoreOf(b).Split('.');
			// When the part counts differ, the missing part fails to parse and the whole result is
			// 0, so "1.2" and "1.2.0" count as equal, and so do "1.2" and "1.2.5".
			int count = System.Math.Max(partsA.Length, partsB.Length);

			for (int i = 0; i < count; i++)
			{
				// Any non-numeric part, such as "DEBUG" in a debug version string, makes the two
				// versions compare as equal rather than throwing.
				if (!TryParseVersionPart(partsA, i, out int left) || !TryParseVersionPart(partsB, i, out int right))
					return 0;

				// Negative values in the third group are treated as unsigned 16-bit values.
				if (i == 2)
				{
					// Example: a third group of -1 becomes 65535, so it sorts above 2 instead of
					// below it.
					if (left < 0) left += 65536;
					if (right < 0) right += 65536;
				}

				if (left != right)
					return left.CompareTo(right);
			}

			return 0;
		}

		/// <summary>
		/// Returns false both for an index past the end and for a part that is not an int; value is
		/// 0 in either case.
		/// </summary>
		internal static bool TryParseVersionPart(string[] parts, int index, out int value)
		{
			value = 0;
			return index < parts.Length && int.TryParse(parts[index], out value);
		}
		/// <inheritdoc />
		public bool IsUpdateDownloaded { get; private set; }
		/// <inheritdoc />
		public string DownloadedVersion { get; private set; } = string.Empty;

		/// <summary>
		/// Debug mode needs both an attached debugger and _allowDebugMode.
		/// </summary>
		private bool IsDebugMode => System.Diagnostics.Debugger.IsAttached && _allowDebugMode;

		/// <summary>
		/// True when Velopack reports the application as installed; always true in debug mode
		/// so simulated update runs work without an installation.
		/// </summary>
		private bool IsInstalled => IsDebugMode || (_updateManager?.IsInstalled ?? false);

		public AutoUpdateService(ILogger<AutoUpdateService> logger,
			IApplicationSettingsService applicationSettingsService, VelopackLogger velopackLogger,
			IApiClientService apiClientService, InstallDirectoryUnlocker installDirectoryUnlocker)
		{
			this.logger = logger;
			this._applicationSettingsService = applicationSettingsService;
			this.velopackLogger = velopackLogger;
			_apiClientService = apiClientService;
			_installDirectoryUnlocker = installDirectoryUnlocker;
			// The UpdateManager itself is constructed lazily in EnsureInitialized() (called by every
			// public entry point), once the database settings are available.
			_baseUrl = "https://updates.example/alvetroautoupdate";
			_updateChannel = "win"; // Default, will be replaced by database value in EnsureInitialized
			_downloadStats = new UpdateDownloadStats();
			_allowDebugMode = true;
			_debugTargetVersion = string.Empty;
			DownloadedVersion = string.Empty;
			LastUnlockResult = InstallDirectoryUnlockResult.Unlocked();
		}

		/// <summary>
		/// Reads settings from database and initializes the UpdateManager.
		/// Called lazily on first use to ensure database connection is available.
		/// </summary>
		private void EnsureInitialized()
		{
			// The flag is set before the settings read, so a failed read falls back to "win" and
			// is never retried during this instance's lifetime.
			if (_initialized) return;
			_initialized = true;

			// Read update channel from database (falls back to "win" if not available)
			try
			{
				_updateChannel = _applicationSettingsService.GetValue<string>(
					ApplicationSettingKey.AutoUpdateReleaseChannel, "win");
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Could not read UpdateChannel from database — defaulting to 'win'");
				_updateChannel = "win";
			}

			// Debugger attached: no UpdateManager is created; update operations are simulated.
			if (System.Diagnostics.Debugger.IsAttached) return;

			// Initialize Velopack now that we have settings
			var updateOptions = new UpdateOptions
			{
				ExplicitChannel = _updateChannel,
				AllowVersionDowngrade = false
			};

			// Feed source using the no-cache downloader and a timeout of 30.
			var source = new SimpleWebSource(_baseUrl,
				new NoCacheFileDownloader(logger, _downloadStats), 30);
			// Downgrades are off for the main manager; only DownloadSpecificVersionAsync enables
			// them.
			_updateManager = new UpdateManager(source, updateOptions,
				VelopackLocator.CreateDefaultForPlatform(null, velopackLogger));
			// The main manager is the active one until a specific-version download replaces it.
			_activeUpdateManager = _updateManager;
		}

		public string TargetFullRelease
		{
			// Returns "NA" when no update info has been resolved.
			get => (IsDebugMode && _debugTargetVersion.Length > 0) ? _debugTargetVersion : _updateInfo?.TargetFullRelease?.Version.ToString() ?? "NA";
		}

		/// <summary>
		/// Checks for product updates via the Manager API and resolves the release from the
		/// Velopack feed; falls back to a direct Velopack check when the Manager is unreachable
		/// or the feed offers nothing.
		/// </summary>
		public async Task<Result<CheckForUpdatesResult>> CheckForUpdatesAsync()
		{
			EnsureInitialized();
			if (!IsInstalled)
			{
				var message = Debugger.IsAttached
					? "Check for Updates is not available in debug mode. Please run the installed application to check for updates."
					: "Application is not installed. Updates are not available.";
				logger.LogWarning("CheckForUpdatesAsync called but application is not installed. Updates are not available.");
				return Result<CheckForUpdatesResult>.Failure(message);
			}

			if (IsDebugMode)
			{
				_debugTargetVersion = "2026.DEBUG.TEST";
				logger.LogInformation("DEBUG MODE: Simulating update available — version {Version}", _debugTargetVersion);
				return Result<CheckForUpdatesResult>.Success(new CheckForUpdatesResult(
					true,
					"DEBUG: Simulated update to " + _debugTargetVersion + " available.",
					_debugTargetVersion));
			}

			try
			{
			// ── Source of truth: Manager API ───────────────────────────────────────────
			var managerResult = await CheckForUpdateViaManagerAsync();

			// A null result means the Manager could not be reached; a non-null "no update" answer
			// ends the check without asking the feed.
			if (managerResult != null)
			{
				// Manager responded. If it says "no update", respect that; if it says
				// "update X", resolve the UpdateInfo from Velopack's own feed.
				if (!managerResult.IsUpdateAvailable)
				{
					var upToDateMsg = !string.IsNullOrWhiteSpace(managerResult.StatusMessage)
						? managerResult.StatusMessage
						: $"No updates are available. Version {AlveTroVersionSettings.ProgramVersionSemVer} is up-to-date!";
					logger.LogInformation(upToDateMsg);
					return Result<CheckForUpdatesResult>.Success(new CheckForUpdatesResult(false, upToDateMsg));
				}

				// Manager says update available — fetch Velopack's own manifest so the
				// UpdateInfo is self-consistent. If the feed lags behind the Manager,
				// re-check a few times with an increasing delay.
				logger.LogInformation("Manager confirmed update to {Version} — fetching UpdateInfo from Velopack",
					managerResult.LatestVersion);
				// The stored info and the refresh time are set together, because the stale-info
				// guard in DownloadUpdatesAsync compares against this timestamp.
				_updateInfo = await _updateManager!.CheckForUpdatesAsync();
				// Resetting the active manager to the main one discards any manager left over from
				// DownloadSpecificVersionAsync, so apply uses the manager that resolved this info.
				_activeUpdateManager = _updateManager;
				_updateInfoRefreshedUtc = System.DateTime.UtcNow;

				// The loop stops as soon as the feed catches up. With 2 attempts the waits are 2 s
				// and then 4 s, so the check-in waits at most 6 s on top of the feed calls.
				for (var attempt = 1; attempt <= UpdateManifestPollAttempts && IsFeedBehindManager(managerResult.LatestVersion); attempt++)
				{
					logger.LogWarning("Feed resolved {FeedVersion} but Manager reports {ManagerVersion} — manifest may be stale; retrying ({Attempt}/{Max})",
						_updateInfo?.TargetFullRelease?.Version.ToString() ?? "(none)",
						managerResult.LatestVersion, attempt, UpdateManifestPollAttempts);
					await Task.Delay(System.TimeSpan.FromSeconds(2 * attempt));
					_updateInfo = await _updateManager!.CheckForUpdatesAsync();
					_updateInfoRefreshedUtc = System.DateTime.UtcNow;
				}

				// A lagging feed is only logged here; the version the feed offers is what gets
				// returned and later downloaded.
				if (IsFeedBehindManager(managerResult.LatestVersion))
				{
					logger.LogWarning(
						"Feed still behind Manager after {Max} retries (feed {FeedVersion}, manager {ManagerVersion}) — proceeding with feed version",
						UpdateManifestPollAttempts,
						_updateInfo?.TargetFullRelease?.Version.ToString() ?? "(none)",
						managerResult.LatestVersion);
				}

				// When the feed offers nothing, control falls through to the direct check below,
				// which asks the feed once more.
				if (_updateInfo != null)
				{
					var availableMsg = $"A program update is available.\n\tCurrent Version:\t{AlveTroVersionSettings.ProgramVersionSemVer}\n\tNew Version:\t{_updateInfo.TargetFullRelease.Version}";
					return Result<CheckForUpdatesResult>.Success(new CheckForUpdatesResult(
						true,
						availableMsg,
						_updateInfo.TargetFullRelease.Version.ToString()));
				}
			}
			// Manager API unreachable, or the feed offered nothing — fall back to Velopack direct check
			logger.LogInformation("Falling back to Velopack direct check");
			// The direct check also sets the refresh time and the active manager, so the stale
			// guard and the apply path see a consistent state.
			_updateInfo = await _updateManager!.CheckForUpdatesAsync();
			_activeUpdateManager = _updateManager;
			_updateInfoRefreshedUtc = System.DateTime.UtcNow;

			if (_updateInfo == null)
			{
				var upToDateMsg = $"No updates are available. Version {AlveTroVersionSettings.ProgramVersionSemVer} is up-to-date!";
				logger.LogInformation(upToDateMsg);
				return Result<CheckForUpdatesResult>.Success(new CheckForUpdatesResult(false, upToDateMsg));
			}

			var velopackMsg = $"A program update is available.\n\tCurrent Version:\t{AlveTroVersionSettings.ProgramVersionSemVer}\n\tNew Version:\t{_updateInfo.TargetFullRelease.Version}";
			return Result<CheckForUpdatesResult>.Success(new CheckForUpdatesResult(
				true,
				velopackMsg,
				_updateInfo.TargetFullRelease.Version.ToString()));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to check for updates");
				return Result<CheckForUpdatesResult>.Failure(ex);
			}
		}

		/// <summary>
		/// Calls the Manager API to check for updates.
		/// Returns null if the API is unavailable (connection error, timeout, etc.)
		/// so the caller can fall back to direct Velopack checking.
		/// </summary>
		private async Task<ManagerUpdateCheckinResponse?> CheckForUpdateViaManagerAsync()
		{
			try
			{
				// Include the last download's telemetry; it is cleared once the Manager responded.
				var lastDownload = ReadPendingDownloadReport();

				var request = new ManagerUpdateCheckinRequest(
					_applicationSettingsService.PrimaryVendorName,
					AlveTroVersionSettings.ProgramVersionSemVer,
					_updateChannel,
					lastDownload,
					LaunchContext.Source == AppLaunchSource.Service
				);

				logger.LogInformation("Checking for updates via Manager API (store {StoreNumber}, version {Version})",
					_applicationSettingsService.StoreNumber, request.CurrentVersion);
				var response = await _apiClientService.PostAndGetAsync<ManagerUpdateCheckinRequest, ManagerUpdateCheckinResponse>(
					"api/updates/check-in",
					request,
					10);

				// Stored telemetry is cleared only after the Manager answered with a report
				// attached; a failed or null response keeps it for the next check-in.
				if (response != null && lastDownload != null)
				{
					logger.LogInformation("Reported download telemetry for {Version} ({KB:N0} KB in {Ms:N0} ms, delta={Delta}, fallback={Fallback})",
						lastDownload.TargetVersion,
						lastDownload.DownloadedBytes / 1024.0,
						lastDownload.DownloadDurationMs,
						lastDownload.WasDelta,
						lastDownload.FellBackToFull);
					// A failure here is caught below, so a response that already arrived is then
					// treated as unreachable and the direct feed check runs.
					UpdateHealthState.ClearLastDownload(_applicationSettingsService);
				}

				return response;
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Manager update check-in failed — will fall back to Velopack direct check");
				return null;
			}
		}

		public async Task<Result<bool>> DownloadSpecificVersionAsync(string targetVersion)
		{
			EnsureInitialized();
			try
			{
				logger.LogInformation("DownloadSpecificVersionAsync called with targetVersion: '" + targetVersion + "'");
				if (!IsDebugMode)
				{
					if (!(_updateManager?.IsInstalled ?? false))
					{
						logger.LogWarning("DownloadSpecificVersionAsync called but application is not installed. Updates are not available.");
						return Result<bool>.Failure("Application is not installed. Updates are not available.");
					}
				}
				logger.LogInformation("Attempting to download specific version: " + targetVersion);

				logger.LogInformation("Using base URL: " + _baseUrl);
				logger.LogInformation("Using channel: " + _updateChannel);

				// Use our custom source that filters by exact version
				var baseSource = new SimpleWebSource(_baseUrl, new NoCacheFileDownloader(logger, _downloadStats), 30);
				// Downgrade is allowed here so that a version older than the installed one can
				// still be fetched.
				var specificVersionSource = new SpecificVersionSource(baseSource, targetVersion, logger);

				var updateOptions = new UpdateOptions
				{
					ExplicitChannel = _updateChannel,
					AllowVersionDowngrade = true
				};

				try
				{
					var tempUpdateManager = new UpdateManager(specificVersionSource, updateOptions, VelopackLocator.CreateDefaultForPlatform(null, velopackLogger));

					logger.LogInformation("Calling CheckForUpdatesAsync on temp UpdateManager");
					var updateInfo = await tempUpdateManager.CheckForUpdatesAsync();

					if (updateInfo == null)
					{
						logger.LogWarning("Version " + targetVersion + " not found in release feed.");
						return Result<bool>.Failure("Version " + targetVersion + " not found in release feed.");
					}

					logger.LogInformation($"Found update info. TargetFullRelease.Version: {updateInfo.TargetFullRelease.Version}");

					// The versions are compared as exact strings, so a feed answer that differs
					// only in formatting is still rejected.
					if (updateInfo.TargetFullRelease.Version.ToString() != targetVersion)
					{
						logger.LogWarning("Expected version " + targetVersion + " but found " + updateInfo.TargetFullRelease.Version);
						return Result<bool>.Failure("Expected version " + targetVersion + " but found " + updateInfo.TargetFullRelease.Version);
					}

					logger.LogInformation("Downloading updates...");
					// Before the first attempt only partial files are removed; the full and delta
					// packages are purged only after a verification failure.
					PurgeCachedPackages(TransientPackagePatterns);
					try
					{
						await tempUpdateManager.DownloadUpdatesAsync(updateInfo, null, System.Threading.CancellationToken.None);
					}
					catch (Exception verifyEx) when (IsCorruptPackageError(verifyEx))
					{
						// A stale or corrupt cached package failed verification: purge the
						// cached packages and retry once.
						logger.LogWarning(verifyEx, "Cached package for " + targetVersion + " failed verification — purging and retrying once");
						// The retry is not guarded, so a second verification failure propagates to
						// the outer handler below.
						PurgeCachedPackages(CachedPackagePatterns);
						await tempUpdateManager.DownloadUpdatesAsync(updateInfo, null, System.Threading.CancellationToken.None);
					}

					logger.LogInformation("Successfully downloaded version " + targetVersion);
					_updateInfo = updateInfo;
					// Keep the temp manager: it already owns the exact resolved release.
					_activeUpdateManager = tempUpdateManager;
					_updateInfoRefreshedUtc = System.DateTime.UtcNow;
					return Result<bool>.Success(true);
				}
				catch (Velopack.Exceptions.NotInstalledException)
				{
					// Debug mode without installation: downloads cannot be tested
					if (Debugger.IsAttached && _allowDebugMode)
					{
						logger.LogWarning("DEBUG MODE: Can't download in debug mode - app not installed via Velopack");
						return Result<bool>.Failure("Cannot test download in debug mode. Please install the app first.");
					}
					// Outside debug mode the exception is rethrown to the outer handler, which
					// reports that the application is not installed.
					throw;
				}
			}
			catch (Velopack.Exceptions.NotInstalledException ex)
			{
				logger.LogWarning(ex, "Application is not installed via Velopack");
				return Result<bool>.Failure("Application is not installed. Updates are only available for installed applications.");
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to download specific version " + targetVersion);
				return Result<bool>.Failure("Exception: " + ex.GetType().Name + " - " + ex.Message);
			}
		}

		/// <summary>
		/// Stores telemetry about the staged download (bytes, duration, delta or full package)
		/// so the next Manager check-in can report it.
		/// </summary>
		private void PersistDownloadReport(bool fellBackToFull)
		{
			try
			{
				// Nothing is stored when the downloader recorded no package, so a download served
				// entirely from cache leaves no report.
				if (!_downloadStats.AnyPackageDownloaded || _updateInfo == null) return;

				long expected;
				var deltas = _updateInfo.DeltasToTarget;
				// Expected size is the sum of the delta sizes only when deltas were offered and no
				// fallback occurred. For example, deltas of 2 MB and 3 MB give 5 MB; after a
				// fallback the full package size is used instead.
				if (deltas is { Length: > 0 } && !fellBackToFull)
				{
					long sum = 0;
					foreach (var asset in deltas) sum += asset.Size;
					expected = sum;
				}
				else
				{
					expected = _updateInfo.TargetFullRelease.Size;
				}

				UpdateHealthState.SaveLastDownload(_applicationSettingsService, new UpdateDownloadReport
				{
					TargetVersion = _updateInfo.TargetFullRelease.Version.ToString(),
					FromVersion = AlveTroVersionSettings.ProgramVersionSemVer,
					DownloadedBytes = _downloadStats.TotalBytes,
					DownloadDurationMs = (int)System.Math.Min(_downloadStats.ElapsedMs, int.MaxValue),
					WasDelta = _downloadStats.WasDelta,
					FellBackToFull = fellBackToFull,
					ExpectedBytes = expected,
					DownloadedUtc = System.DateTime.UtcNow
				});
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Could not persist download telemetry");
			}
		}

		/// <summary>
		/// The telemetry stored by the last successful download, if any.
		/// </summary>
		private UpdateDownloadReport? ReadPendingDownloadReport()
		{
			try
			{
				return UpdateHealthState.GetLastDownload(_applicationSettingsService);
			}
			catch (Exception ex)
			{
				logger.LogDebug(ex, "Could not read pending download telemetry");
				return null;
			}
		}

		public async Task<Result<bool>> DownloadUpdatesAsync(Action<int>? progress = null)
		{
			EnsureInitialized();
			// After a corrupt-package failure we take the full-package fallback at most once.
			_deltaFallbackAttempted = false;
			try
			{
				// DEBUG MODE: Simulate download with progress
				if (Debugger.IsAttached && _allowDebugMode)
				{
					logger.LogWarning("DEBUG MODE: Simulating download with progress");
					if (progress != null)
					{
						for (int i = 0; i <= 100; i += 5)
						{
							progress(i);
							await Task.Delay(100);
						}
					}
					return Result<bool>.Success(true);
				}

				if (!IsInstalled)
				{
					logger.LogWarning("DownloadUpdatesAsync called but application is not installed. Updates are not available.");
					return Result<bool>.Failure("Application is not installed. Updates are not available.");
				}

				if (_updateInfo == null)
				{
					return Result<bool>.Failure("No update information available. Please check for updates first.");
				}

				// Stale-info guard: when the cached info came from the main UpdateManager and is
				// older than UpdateInfoMaxAge, re-check the feed before downloading.
				if (ReferenceEquals(_activeUpdateManager, _updateManager)
					&& System.DateTime.UtcNow - _updateInfoRefreshedUtc > UpdateInfoMaxAge)
				{
					logger.LogInformation("Update info from {CheckedUtc:u} is stale — re-checking feed before download", _updateInfoRefreshedUtc);
					try
					{
						var freshInfo = await _updateManager!.CheckForUpdatesAsync();
						_updateInfoRefreshedUtc = System.DateTime.UtcNow;
						if (freshInfo == null)
						{
							logger.LogWarning("Previously offered update {Version} is no longer offered by the feed — aborting install", TargetFullRelease);
							return Result<bool>.Failure("The pending update is no longer available. It will be re-checked on the next cycle.");
						}

						// A newer release offered by the feed replaces the pending one, so the
						// version that gets downloaded can differ from the one the caller was
						// shown.
						if (freshInfo.TargetFullRelease.Version != _updateInfo.TargetFullRelease.Version)
						{
							logger.LogInformation("Newer version {New} superseded pending {Old} — downloading the newer one",
								freshInfo.TargetFullRelease.Version, _updateInfo.TargetFullRelease.Version);
						}

						_updateInfo = freshInfo;
					}
					catch (Exception recheckEx)
					{
						logger.LogWarning(recheckEx, "Pre-download re-check failed — proceeding with previously resolved {Version}", TargetFullRelease);
					}
				}

				await LogLocalPackageHashesAsync();

				// Partial files left by an interrupted download are discarded before a fresh download.
				PurgeCachedPackages(new[] { "*.partial" });

				// Stats are reset before the download because the downloader writes into this same
				// object, and PersistDownloadReport reads it afterwards.
				_downloadStats.Reset();
				await _activeUpdateManager!.DownloadUpdatesAsync(_updateInfo, progress, System.Threading.CancellationToken.None);
				logger.LogInformation("Update downloaded successfully. Target Full Release: " + TargetFullRelease);
				PersistDownloadReport(false);
				return Result<bool>.Success(true);
			}
			catch (Exception ex)
			{
				// A package that fails verification (checksum, delta error, size mismatch)
				// is recovered once with a clean full-package download.
				if (IsCorruptPackageError(ex))
				{
					logger.LogWarning(ex, "Update package failed verification — retrying with a clean full package");
					// The fallback runs inside this catch; its own guard flag stops a second
					// fallback.
					return await AttemptFullPackageFallbackAsync(progress);
				}

				logger.LogError(ex, "Failed to download updates");
				return Result<bool>.Failure(ex);
			}
		}

		/// <summary>True when the exception indicates a corrupt/stale staged package
		/// (delta patch checksum failure, size mismatch) that a clean
		/// full-package download can recover from.</summary>
		internal static bool IsCorruptPackageError(Exception ex)
		{
			// The whole InnerException chain is searched, so a checksum failure wrapped in another
			// exception still counts.
			for (var current = ex; current != null; current = current.InnerException)
			{
				if (current is Velopack.Exceptions.ChecksumFailedException)
					return true;

				var message = current.Message;
				// Message matching is case-insensitive text search, so any exception whose message
				// contains "checksum" is treated as a corrupt package.
				if (message.Contains("delta error", StringComparison.OrdinalIgnoreCase)
					|| message.Contains("checksum", StringComparison.OrdinalIgnoreCase)
					|| message.Contains("size doesn't match", StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		public async Task<Result<bool>> DownloadUpdatesInBackgroundAsync(Action<int>? progress = null)
		{
			EnsureInitialized();
			try
			{
				// Skip re-downloading when the target version has already been downloaded by this service.
				var targetVersion = TargetFullRelease;
				// Only downloads made through this method set the flag; a plain
				// DownloadUpdatesAsync call does not, so a later background call downloads again.
				if (IsUpdateDownloaded && DownloadedVersion == targetVersion)
				{
					logger.LogInformation("Update {Version} already downloaded, skipping re-download.", targetVersion);
					return Result<bool>.Success(true);
				}

				logger.LogInformation("Downloading update {Version} in background...", targetVersion);
				var result = await DownloadUpdatesAsync(progress);
				if (result.IsSuccess)
				{
					IsUpdateDownloaded = true;
					// The version captured before the download is recorded, even if the stale
					// guard switched to a newer release during the download.
					DownloadedVersion = targetVersion;
					logger.LogInformation("Background download of {Version} completed successfully.", targetVersion);
				}
				return result;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to download update in background");
				return Result<bool>.Failure(ex);
			}
		}

		/// <summary>
		/// Asks the <see cref="InstallDirectoryUnlocker"/> to release the install directory so
		/// Velopack can swap it. Non-throwing — <see cref="LastUnlockResult"/> holds the outcome.
		/// </summary>
		private bool TryUnlockInstallDirectory()
		{
			// The result is stored before it is read, so LogAndDescribeUnlockFailure always
			// describes this attempt.
			LastUnlockResult = _installDirectoryUnlocker.TryUnlock();
			return LastUnlockResult.IsUnlocked;
		}

		/// <inheritdoc />
		public InstallDirectoryUnlockResult LastUnlockResult { get; private set; }

		/// <summary>
		/// Logs a failure notice — at warning level for a deferral, error level otherwise —
		/// and returns the detail as the failure string.
		/// </summary>
		private string LogAndDescribeUnlockFailure()
		{
			if (LastUnlockResult.IsDeferral)
				logger.LogWarning("Update not applied: {Detail}", LastUnlockResult.Detail);
			else
				logger.LogError("Update not applied: {Detail}", LastUnlockResult.Detail);

			return LastUnlockResult.Detail;
		}

		public Result<bool> ApplyUpdatesAndRestart()
		{
			EnsureInitialized();
			try
			{
				if (!IsInstalled)
				{
					logger.LogWarning("ApplyUpdatesAndRestart called but application is not installed. Updates are not available.");
					return Result<bool>.Failure("Application is not installed. Updates are not available.");
				}

				if (_updateInfo == null)
				{
					return Result<bool>.Failure("No update information available. Please check for updates first.");
				}

				// Debug mode: the apply is only simulated.
				if ((System.Diagnostics.Debugger.IsAttached && _allowDebugMode) || IsDebugMode)
				{
					logger.LogWarning("DEBUG MODE: Would apply updates and restart here");
					return Result<bool>.Success(true);
				}

				// Release the install directory so Velopack's swap can succeed.
				if (!TryUnlockInstallDirectory())
				{
					return Result<bool>.Failure(LogAndDescribeUnlockFailure());
				}
				// Uses the active manager so that a pinned specific version is applied with the
				// manager that resolved it.
				_activeUpdateManager!.ApplyUpdatesAndRestart(_updateInfo);
				logger.LogInformation("Updates Applied - Now Restarting");
				return Result<bool>.Success(true);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to apply updates and restart");
				return Result<bool>.Failure(ex);
			}
		}

		public Result<bool> ApplyUpdatesAndRestart(params string[]? restartArgs)
		{
			EnsureInitialized();
			try
			{
				if (!IsInstalled)
				{
					logger.LogWarning("ApplyUpdatesAndRestart(args) called but application is not installed. Updates are not available.");
					return Result<bool>.Failure("Application is not installed. Updates are not available.");
				}

				if (_updateInfo == null)
				{
					return Result<bool>.Failure("No update information available. Please check for updates first.");
				}

				// Debug mode: the apply is only simulated.
				if ((System.Diagnostics.Debugger.IsAttached && _allowDebugMode) || IsDebugMode)
				{
					logger.LogWarning("DEBUG MODE: Would apply updates and restart with args [{Args}] here", string.Join(' ', restartArgs ?? Array.Empty<string>()));
					return Result<bool>.Success(true);
				}

				// Release the install directory so Velopack can swap it before relaunching.
				if (!TryUnlockInstallDirectory())
				{
					return Result<bool>.Failure(LogAndDescribeUnlockFailure());
				}
				// Same order as the overload without arguments; null restartArgs are logged as an
				// empty list.
				_activeUpdateManager!.ApplyUpdatesAndRestart(_updateInfo, restartArgs);
				logger.LogInformation("Updates Applied - relaunching with args [{Args}]", string.Join(' ', restartArgs ?? Array.Empty<string>()));
				return Result<bool>.Success(true);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to apply updates and restart with args");
				return Result<bool>.Failure(ex);
			}
		}

		private async Task LogLocalPackageHashesAsync()
		{
			try
			{
				var packagesDir = GetPackagesDir();
				if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir))
				{
					logger.LogDebug("Velopack packages directory not found at {Path}", packagesDir);
					return;
				}

				// Only full packages are hashed; any error is logged at debug level and never
				// blocks the download.
				var nupkgs = Directory.GetFiles(packagesDir, "*-full.nupkg");
				foreach (var nupkg in nupkgs)
				{
					var info = new FileInfo(nupkg);
					var hash = await Helper.FileHasher.CalculateFileHashAsync(nupkg);
					logger.LogInformation("Local package: {FileName} ({SizeKB:N0} KB) SHA256={Hash}",
						info.Name, info.Length / 1024, hash);
				}
			}
			catch (Exception ex)
			{
				logger.LogDebug(ex, "Failed to log local package hashes (non-blocking)");
			}
		}

		private static string? GetPackagesDir()
		{
			// Null when the process path is unavailable; callers then skip their file work.
			var exePath = Environment.ProcessPath;
			if (string.IsNullOrEmpty(exePath)) return null;

			// Exe is at: <installRoot>/current/<exe>
			// Packages are at: <installRoot>/packages
			var currentDir = Path.GetDirectoryName(exePath)!;
			// Example: a process path of C:\App\current\app.exe gives C:\App\packages.
			var installRoot = Path.GetDirectoryName(currentDir)!;
			return Path.Combine(installRoot, "packages");
		}

		// File patterns in the Velopack packages directory that are purged before downloads.
		private static readonly string[] TransientPackagePatterns = { "*.partial" };
		private static readonly string[] CachedPackagePatterns = { "*-full.nupkg", "*-delta.nupkg", "*.partial" };

		/// <summary>
		/// Missing directories are ignored, and a file that cannot be deleted is logged and
		/// skipped, so purging never throws because of a single file.
		/// </summary>
		private void PurgeCachedPackages(params string[] patterns)
		{
			var packagesDir = GetPackagesDir();
			if (string.IsNullOrEmpty(packagesDir) || !Directory.Exists(packagesDir)) return;

			foreach (var pattern in patterns)
			{
				foreach (var file in Directory.GetFiles(packagesDir, pattern))
				{
					try
					{
						File.Delete(file);
						logger.LogInformation("Removed cached package before full re-download: {File}", Path.GetFileName(file));
					}
					catch (Exception ex)
					{
						logger.LogWarning(ex, "Could not delete cached package {File}", Path.GetFileName(file));
					}
				}
			}
		}

		// Guarantees at most one full-package fallback attempt per download, so a second
		// verification failure does not loop.
		private bool _deltaFallbackAttempted;

		private async Task<Result<bool>> AttemptFullPackageFallbackAsync(Action<int>? progress)
		{
			// A second verification failure within the same DownloadUpdatesAsync call ends here
			// instead of purging and downloading again.
			if (_deltaFallbackAttempted)
			{
				logger.LogError("Full-package fallback already attempted for this download; not retrying.");
				return Result<bool>.Failure("The update package failed verification and the full-package retry was already attempted.");
			}
			_deltaFallbackAttempted = true;

			try
			{
				// Force every package stage Velopack would otherwise reuse:
				// delta + full nupkgs and interrupted partials.
				PurgeCachedPackages(new[] { "*-full.nupkg", "*-delta.nupkg", "*.partial" });

				// The feed is asked again after the purge, so the retry may target a newer release
				// than the one that failed.
				_updateInfo = await _activeUpdateManager!.CheckForUpdatesAsync();
				_updateInfoRefreshedUtc = System.DateTime.UtcNow;
				if (_updateInfo == null)
				{
					logger.LogWarning("Full-package fallback: no update available after purging cached packages.");
					return Result<bool>.Failure("No update information available for the full-package retry.");
				}

				await _activeUpdateManager.DownloadUpdatesAsync(_updateInfo, progress, System.Threading.CancellationToken.None);
				logger.LogInformation("Full-package fallback succeeded. Target Full Release: {Version}", _updateInfo.TargetFullRelease.Version);
				// The report is marked as a fallback, so its expected size is the full package
				// size rather than the delta total.
				PersistDownloadReport(true);
				return Result<bool>.Success(true);
			}
			catch (Exception fallbackEx)
			{
				logger.LogError(fallbackEx, "Full-package fallback download failed");
				return Result<bool>.Failure(fallbackEx);
			}
		}

		/// <summary>
		/// Payload for the Manager's update check-in.
		/// </summary>
		/// <param name="FromBackgroundService">
		/// True when the check-in comes from the background service.
		/// </param>
		private sealed record ManagerUpdateCheckinRequest(string VendorType, string CurrentVersion, string Channel,
			UpdateDownloadReport? LastDownload = null, bool FromBackgroundService = false);
		/// <summary>
		/// A null or blank StatusMessage makes the check use its default up-to-date text.
		/// </summary>
		private sealed record ManagerUpdateCheckinResponse(bool IsUpdateAvailable, string LatestVersion, string? StatusMessage = null);
	}
}
