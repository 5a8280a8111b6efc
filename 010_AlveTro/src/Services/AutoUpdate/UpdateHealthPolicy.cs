namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Decides when update trouble is bad enough to warn the user. Pure: no I/O, so the policy
/// tests run without the UI.
///
/// A single failed attempt never shows anything. The prompt fires on the first of two triggers:
/// (A) {<see cref="FailureThreshold"/>} consecutive failed attempts, OR
/// (B) a downloaded update left unapplied past <see cref="BehindThreshold"/> while the user is
///     not deferring it.
/// Either way the warning repeats at most once per <see cref="PromptInterval"/>.
/// </summary>
public static class UpdateHealthPolicy
{
    /// <summary>Trigger A: consecutive failed apply attempts before the prompt fires.</summary>
    public static readonly int FailureThreshold = 2;

    /// <summary>Trigger B: how long a downloaded update may sit un-applied before the prompt fires.</summary>
    public static readonly TimeSpan BehindThreshold = TimeSpan.FromDays(3);

    /// <summary>Minimum gap between repeats of the same bar, so a still-broken machine is told once a day.</summary>
    public static readonly TimeSpan PromptInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Whether update trouble is bad enough to warrant attention right now.
    /// </summary>
    /// <param name="consecutiveFailures">Trigger A count.</param>
    /// <param name="deferredSinceIso">Round-trip ISO timestamp an update was first downloaded but left
    /// unapplied, or empty/unparseable — trigger B.</param>
    /// <param name="lastPromptedIso">When the machine last surfaced this bar, or empty for "never".</param>
    /// <param name="userIsDeferring">True while the user is deliberately deferring the update; trigger B
    /// then stays off.</param>
    /// <param name="now">The instant being judged, so the daily gate is testable.</param>
    public static bool ShouldPromptUser(
        int consecutiveFailures,
        string? deferredSinceIso,
        string? lastPromptedIso,
        bool userIsDeferring,
        DateTime now)
    {
        // With threshold 2, one failure does nothing and the second consecutive failure fires
        // trigger A.
        var triggerA = consecutiveFailures >= FailureThreshold;
        // Example: a download deferred 4 days ago while the user is not deferring fires trigger B
        // (3-day limit). An empty or unparseable stamp never fires it.
        var triggerB = !userIsDeferring && UpdateDeferralPolicy.IsExpired(deferredSinceIso, now, BehindThreshold);
        if (!triggerA && !triggerB)
        {
            return false;
        }

        // Both triggers share one gate: the bar shows at most once per PromptInterval.
        return IsPromptDue(lastPromptedIso, now);
    }

    /// <summary>
    /// Whether the failure state already recorded shows the automatic update path has given up on
    /// <paramref name="candidateTarget"/>: enough consecutive failures, recorded for that same version.
    /// </summary>
    public static bool IsAutoApplyBlocked(int consecutiveFailures, string? lastFailureTarget, string? candidateTarget)
    {
        // Below the threshold nothing is blocked, whatever the target.
        if (consecutiveFailures < FailureThreshold)
        {
            return false;
        }

        // Exact ordinal match only. A newer candidate than the failed one is not blocked and gets
        // a fresh automatic attempt. An empty value on either side never blocks.
        return !string.IsNullOrEmpty(lastFailureTarget)
            && !string.IsNullOrEmpty(candidateTarget)
            && string.Equals(lastFailureTarget, candidateTarget, StringComparison.Ordinal);
    }

    /// <summary>
    /// Classifies what the current launch says about an update that was downloaded for
    /// <paramref name="pendingVersion"/> on a previous one. Pure: takes the sentinel fields and the
    /// launch-time version, so it is unit-testable against every outcome without a real launch.
    /// </summary>
    /// <param name="pendingVersion">What the marker records — the version that was downloaded.</param>
    /// <param name="fromVersion">Pre-download version the sentinel was written from, or empty for a sentinel
    /// written before that evidence existed.</param>
    /// <param name="currentVersion">This process's own version (normalized upstream; empty when unknown).</param>
    public static PendingUpdateOutcome ClassifyPendingUpdate(string pendingVersion, string? fromVersion, string? currentVersion)
    {
        // Ordinal comparison, so both sides must be normalized the same way upstream.
        if (string.Equals(currentVersion, pendingVersion, StringComparison.Ordinal))
        {
            return PendingUpdateOutcome.Succeeded;
        }

        // Without pre-download evidence (an older sentinel) there is no way to tell "restart was
        // cancelled" from "something else" — assume the first.
        if (string.IsNullOrEmpty(fromVersion))
        {
            return PendingUpdateOutcome.SwapNoOp;
        }

        // The install is on a third version: the background update behind this marker was
        // superseded rather than stalled.
        if (!string.Equals(currentVersion, fromVersion, StringComparison.Ordinal))
        {
            // Example: pending 1.3, from 1.2, current 1.4 gives Stale. An empty (unknown) current
            // version against a non-empty from-version also lands here.
            return PendingUpdateOutcome.Stale;
        }

        // Still on the pre-download version, so the swap did nothing. Example: pending 1.3, from
        // 1.2, current 1.2.
        return PendingUpdateOutcome.SwapNoOp;
    }

    /// <summary>
    /// Whether the recorded failure target is <paramref name="pendingVersion"/>, i.e. the staged
    /// update has already failed to apply on this machine.
    /// </summary>
    public static bool ShouldReportSwapNoOp(string? lastFailureTarget, string? pendingVersion)
    {
        // Exact ordinal match. An empty value on either side never reports.
        return !string.IsNullOrEmpty(lastFailureTarget)
            && !string.IsNullOrEmpty(pendingVersion)
            && string.Equals(lastFailureTarget, pendingVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether recorded update-failure state is for the version this process already runs, so the
    /// failed update has since landed and the record must not be counted against it.
    ///
    /// Conservative: with no failure recorded, or no failure target on file, the state is kept.
    /// </summary>
    /// <param name="consecutiveFailures">The persisted <c>UpdateConsecutiveFailures</c> count.</param>
    /// <param name="lastFailureTarget">The persisted <c>UpdateFailureTarget</c> — the normalized
    /// version the recorded failure was for, or empty when none was recorded.</param>
    /// <param name="currentVersion">This process's own version (normalized upstream; empty when unknown).</param>
    public static bool IsFailureStateObsolete(int consecutiveFailures, string? lastFailureTarget, string? currentVersion)
    {
        // Zero or negative counts mean nothing is recorded, so nothing is obsolete.
        if (consecutiveFailures <= 0)
        {
            return false;
        }

        if (string.IsNullOrEmpty(lastFailureTarget) || string.IsNullOrEmpty(currentVersion))
        {
            return false;
        }

        // Example: a failure recorded for 1.3 while this process runs 1.3 is obsolete, since that
        // update has landed.
        return string.Equals(lastFailureTarget, currentVersion, StringComparison.Ordinal);
    }

    private static bool IsPromptDue(string? lastPromptedIso, DateTime now)
    {
        // Never prompted means the bar is due at once.
        if (string.IsNullOrEmpty(lastPromptedIso))
        {
            return true;
        }

        // An unreadable stamp counts as due, so a damaged value cannot silence the bar for good.
        if (!DateTime.TryParse(lastPromptedIso, out var lastPrompted))
        {
            return true;
        }

        // Inclusive: last shown 23 h ago is not due, 24 h ago is due.
        return now - lastPrompted >= PromptInterval;
    }
}

/// <summary>
/// The pending-update sentinel; forwards to <see cref="UpdateHealthState"/>.
/// </summary>
public static class UpdatePendingSentinel
{
    /// <summary>
    /// Through MarkPending this also records the running version as the from-version.
    /// </summary>
    public static void Mark(AlveTro.Common.Services.IApplicationSettingsService settings, string targetVersion)
    {
        UpdateHealthState.MarkPending(settings, targetVersion);
    }

    public static void Clear(AlveTro.Common.Services.IApplicationSettingsService settings)
    {
        UpdateHealthState.ClearPending(settings);
    }
}

/// <summary>
/// Per-machine update-health state — the single seam in front of the DynamicSetting store.
/// Every value is stored per machine, keyed by <see cref="Environment.MachineName"/>.
/// </summary>
public static class UpdateHealthState
{
    /// <summary>
    /// Machines sharing one store keep separate state. A renamed machine reads empty values under
    /// its new name.
    /// </summary>
    private static string Machine => Environment.MachineName;

    /// <summary>
    /// The version recorded as downloaded and waiting to be applied.
    /// </summary>
    public static string GetPendingVersion(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingVersion, string.Empty, Machine);

    public static string GetPendingFromVersion(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingFromVersion, string.Empty, Machine);

    public static void MarkPending(AlveTro.Common.Services.IApplicationSettingsService settings, string targetVersion)
    {
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingVersion, targetVersion, Machine);
        // The running version at mark time; ClassifyPendingUpdate compares against it on a later
        // launch.
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingFromVersion,
            AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer, Machine);
    }

    public static void ClearPending(AlveTro.Common.Services.IApplicationSettingsService settings)
    {
        // Both fields are cleared together, so no from-version outlives its pending version.
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingVersion, string.Empty, Machine);
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdatePendingFromVersion, string.Empty, Machine);
    }

    /// <summary>
    /// Persists the last download report as JSON, so a later check can see it.
    /// </summary>
    public static void SaveLastDownload(AlveTro.Common.Services.IApplicationSettingsService settings,
        AlveTro.Common.Models.DTO.UpdateDownloadReport report)
        => settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateLastDownload,
            System.Text.Json.JsonSerializer.Serialize(report), Machine);

    public static AlveTro.Common.Models.DTO.UpdateDownloadReport? GetLastDownload(AlveTro.Common.Services.IApplicationSettingsService settings)
    {
        var json = settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdateLastDownload, string.Empty, Machine);
        // Empty or whitespace means no report.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<AlveTro.Common.Models.DTO.UpdateDownloadReport>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            // A malformed stored report reads as none instead of throwing.
            return null;
        }
    }

    public static void ClearLastDownload(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateLastDownload, string.Empty, Machine);

    public static int GetConsecutiveFailures(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<int>(AlveTro.Common.Enums.DynamicSettingKey.UpdateConsecutiveFailures, 0, Machine);

    public static string GetLastFailureTarget(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureTarget, string.Empty, Machine);

    public static string GetLastFailureReason(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureReason, string.Empty, Machine);

    /// <summary>UpdateProblemPromptLastUtc — when the update-problem bar was last shown.</summary>
    public static string GetProblemPromptLastUtc(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.GetDynamicValue<string>(AlveTro.Common.Enums.DynamicSettingKey.UpdateProblemPromptLastUtc, string.Empty, Machine);

    /// <summary>Stamps the bar as shown now (the daily repeat gate).</summary>
    public static void StampProblemPrompt(AlveTro.Common.Services.IApplicationSettingsService settings)
        => settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateProblemPromptLastUtc,
            DateTime.Now.ToString("o"), Machine);

    /// <summary>
    /// Records one more failed apply attempt — <see cref="UpdateHealthPolicy"/> trigger (A).
    /// </summary>
    public static int RecordFailure(AlveTro.Common.Services.IApplicationSettingsService settings,
        string? targetVersion, string? reason)
    {
        // The first failure stores 1. The new count is returned so callers can compare it with
        // FailureThreshold.
        var count = GetConsecutiveFailures(settings) + 1;
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateConsecutiveFailures, count, Machine);
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateLastFailureUtc,
            DateTime.Now.ToString("o"), Machine);
        // Null target or reason is stored as empty, which IsAutoApplyBlocked and
        // ShouldReportSwapNoOp never match.
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureTarget, targetVersion ?? string.Empty, Machine);
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureReason, reason ?? string.Empty, Machine);
        return count;
    }

    /// <summary>Success or repair resets the trigger-(A) record; the bar prompt stamp goes with it.</summary>
    public static void ClearFailureState(AlveTro.Common.Services.IApplicationSettingsService settings)
    {
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateConsecutiveFailures, 0, Machine);
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureTarget, string.Empty, Machine);
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureReason, string.Empty, Machine);
        // Clearing the prompt stamp lets the next trouble show the bar immediately.
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateProblemPromptLastUtc, string.Empty, Machine);
    }

    /// <remarks>
    /// One-time cutover: clears this machine's pending marker and copies any failure state
    /// recorded in the installation-wide application settings into this machine's dynamic
    /// settings. A flag makes it run only once per machine.
    /// </remarks>
    public static void MigrateLegacyStoreWideState(AlveTro.Common.Services.IApplicationSettingsService settings)
    {
        // The flag is checked first and written last, so an interrupted run repeats in full next
        // time.
        if (settings.GetDynamicValue<bool>(AlveTro.Common.Enums.DynamicSettingKey.UpdateStateMigratedV26103, false, Machine))
        {
            return;
        }

        // Any pending marker is dropped, so the next launch has nothing to classify.
        ClearPending(settings);

        var legacyFailures = settings.GetValue<int>(
            AlveTro.Common.Enums.ApplicationSettingKey.UpdateConsecutiveFailures, 0);
        // Copies only when legacy failures exist; otherwise this machine's dynamic values stay as
        // they are. The legacy values are read but not cleared.
        if (legacyFailures > 0)
        {
            settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateConsecutiveFailures, legacyFailures, Machine);
            settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureTarget,
                settings.GetValue<string>(AlveTro.Common.Enums.ApplicationSettingKey.UpdateFailureTarget, string.Empty), Machine);
            settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateFailureReason,
                settings.GetValue<string>(AlveTro.Common.Enums.ApplicationSettingKey.UpdateFailureReason, string.Empty), Machine);
        }

        // Written last; see the check at the top.
        settings.SetDynamicValue(AlveTro.Common.Enums.DynamicSettingKey.UpdateStateMigratedV26103, true, Machine);
    }
}
