namespace AlveTro.Startup.Services;

/// <summary>
/// One thing the setup needs to do, with its arguments already computed.
/// </summary>
/// <remarks>
/// Steps run in the order they appear in <see cref="SqlSetupPlan.Steps" />.
/// </remarks>
public class SqlSetupStep
{
    /// <summary>
    /// What this step does.
    /// </summary>
    public required SqlSetupStepKind Kind { get; init; }

    /// <summary>
    /// Short heading shown above the step in the wizard's script view.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// One-line description of exactly what this step will change, in the wizard's own words.
    /// </summary>
    public required string Detail { get; init; }

    /// <summary>
    /// The script's file name. Also its path in blob storage relative to <c>scripts/</c>.
    /// </summary>
    public required string ScriptFileName { get; init; }

    /// <summary>
    /// Blob path of the script, e.g. <c>scripts/Upgrade-SQLExpress.ps1</c>.
    /// </summary>
    public string BlobPath => $"scripts/{ScriptFileName}";

    /// <summary>
    /// Arguments for the script (e.g. <c>-ReuseExistingBackups</c>, <c>-InstanceName</c>).
    /// </summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];

    /// <summary>
    /// <c>True</c> for the steps that offer the wizard's sector-workaround control: the SQL Server
    /// install and upgrade steps.
    /// </summary>
    public bool SupportsSectorWorkaround { get; init; }
}

/// <summary>
/// Answers to the questions <see cref="SqlSetupPlanner" /> asks, gathered from the user before it
/// runs.
/// </summary>
public class SqlSetupAnswers
{
    /// <summary>
    /// Passed to <c>Upgrade-SQLExpress.ps1</c> when the user declines to take fresh backups.
    /// </summary>
    public bool ReuseExistingBackups { get; init; }
}

/// <summary>
/// What the wizard has decided to do, before it shows or runs anything.
/// </summary>
/// <remarks>
/// Deterministic: the same <see cref="SqlEnvironmentInfo" /> and answers always produce the same
/// plan, so this is the part worth testing. <see cref="SqlSetupScriptRunner" /> and
/// <c>SqlSetupRunner</c> only carry out whatever a plan says.
/// </remarks>
public class SqlSetupPlan
{
    /// <summary>
    /// Plain-English description of what was found, one sentence per component. Shown to the user
    /// before anything is downloaded, so they can see what this computer actually has.
    /// </summary>
    public string DetectionSummary => string.Join(" ",
        new[] { SqlSummary, SsmsSummary }.Where(s => s.Length > 0));

    /// <summary>
    /// Plain-English description of what SQL Server setup will do, with no mention of SSMS.
    /// </summary>
    public string SqlSummary { get; init; } = string.Empty;

    /// <summary>
    /// Plain-English description of what SSMS setup will do (or leave alone), with no mention of
    /// SQL Server.
    /// </summary>
    public string SsmsSummary { get; init; } = string.Empty;

    /// <summary>
    /// What the confirmation prompt should say <i>in addition</i> to the fixed "nothing runs until
    /// you confirm this" wording. Empty when neither branch does anything, in which case there is
    /// no prompt and nothing to confirm.
    /// </summary>
    public string ConfirmationText { get; init; } = string.Empty;

    /// <summary>
    /// The instance name the SQL branch will install into, or <c>null</c> when the SQL branch
    /// isn't installing (the computer's SQL Server is already current, or is about to be upgraded
    /// in place). Chosen to not collide with anything already installed - see
    /// <see cref="SqlSetupPlanner.GetFreeInstanceName" />. Only meaningful when
    /// <see cref="Steps" /> contains a <see cref="SqlSetupStepKind.InstallSql" /> step.
    /// </summary>
    public string? NewInstanceName { get; init; }

    /// <summary>
    /// The scripts to run, in order. Empty when both components are already as current as the
    /// wizard knows how to make them.
    /// </summary>
    public List<SqlSetupStep> Steps { get; init; } = [];

    /// <summary>
    /// <c>True</c> when there is something to do, so the page should go on to ask the user's
    /// permission before anything runs.
    /// </summary>
    public bool HasWork => Steps.Count > 0;
}

/// <summary>
/// Decides what the SQL Server setup page should offer to do, given what is already installed.
/// </summary>
/// <remarks>
/// Pure function of its inputs - no file system, registry, or process access - so every branch can
/// be unit tested without a machine that happens to have the right SQL Server installed.
///
/// Branch for the SQL side:
/// 1. A AlveTro instance at <c>2025</c> or later is already installed: nothing to do.
/// 2. The AlveTro instance is the machine's only instance, and it's an Express edition:
///    upgrade it in place via <c>Upgrade-SQLExpress.ps1</c>.
/// 3. No SQL Server is installed at all: install a new instance via
///    <c>Install-SQLExpress.ps1</c>.
/// 4. Anything else: install a second, dedicated instance (on top of whatever is already there),
///    leaving everything alongside it untouched.
///
/// Branch for the SSMS side (independent of the above):
/// 1. Not installed: <c>Install-SSMS.ps1</c>.
/// 2. Installed but out of date: <c>Upgrade-SSMS.ps1</c>, which backs up and restores SSMS's
///    own settings.
/// 3. Already current: nothing to do, same as the SQL side.
/// </remarks>
public static class SqlSetupPlanner
{
    /// <summary>
    /// The major version number of the SQL Server this wizard installs and upgrades to
    /// (SQL Server 2025). An instance at this version or later counts as already new enough.
    /// </summary>
    public const int CurrentMajorVersion = 17;

    /// <summary>
    /// The preferred name for the dedicated instance installed when the in-place upgrade is not
    /// possible. <see cref="GetFreeInstanceName" /> adds a number when it is already taken.
    /// </summary>
    public const string PreferredInstanceName = "ALVETRO";

    public static SqlSetupPlan BuildPlan(SqlEnvironmentInfo env, SqlSetupAnswers answers)
    {
        var steps = new List<SqlSetupStep>();
        var summaryParts = new List<string>();
        var ssmsSummaryParts = new List<string>();
        var confirmParts = new List<string>();
        string? newInstanceName = null;

        // The SQL branch runs first so that its steps come before any SSMS step. The upgrade step
        // closes SSMS, so running it later would interrupt an SSMS install or upgrade.
        BuildSqlBranch(env, answers, steps, summaryParts, confirmParts, ref newInstanceName);
        BuildSsmsBranch(env, steps, ssmsSummaryParts, confirmParts);

        return new SqlSetupPlan
        {
            Steps = steps,
            SqlSummary = string.Join(" ", summaryParts),
            SsmsSummary = string.Join(" ", ssmsSummaryParts),
            ConfirmationText = string.Join(" ", confirmParts),
            NewInstanceName = newInstanceName
        };
    }

    // SQL's three mutually-exclusive branches, kept together because they all write to the same
    // steps list and their "which instance name" decisions only make sense in order.
    private static void BuildSqlBranch(
        SqlEnvironmentInfo env,
        SqlSetupAnswers answers,
        List<SqlSetupStep> steps,
        List<string> summaryParts,
        List<string> confirmParts,
        ref string? newInstanceName)
    {
        var all = env.Instances;
        // Any instance owned by AlveTro at version 17 or later ends the SQL branch with no
        // step, whatever other instances exist.
        var existing = all.FirstOrDefault(i => i.Ownership == InstanceOwnership.AlveTro && i.VersionMajor >= CurrentMajorVersion);
        if (existing != null)
        {
            summaryParts.Add($"SQL Server 2025 is already installed and ready ({existing.ServerName}).");
            return;
        }

        var alveTroInstances = all.Where(i => i.Ownership == InstanceOwnership.AlveTro).ToList();
        // An in-place upgrade needs all three conditions together: exactly one AlveTro
        // instance, no other instance on the computer, and Express edition. Any other mix falls
        // through to installing a dedicated instance.
        if (alveTroInstances.Count == 1 && all.Count == 1 && alveTroInstances[0].IsExpress)
        {
            var instance = alveTroInstances[0];
            summaryParts.Add($"Your AlveTro SQL Server instance ({instance.ServerName}) is running an older version " +
                $"({VersionYearName(instance.VersionMajor)}) and will be upgraded in place.");
            confirmParts.Add("Your existing SQL Server instance will be upgraded to SQL Server 2025 Express. " +
                "All databases are backed up first, and SQL Server Management Studio will be closed if it is running.");

            var upgradeArgs = new List<string>();
            // Without this flag the upgrade script takes fresh backups. Only the upgrade step
            // receives it.
            if (answers.ReuseExistingBackups)
                upgradeArgs.Add("-ReuseExistingBackups");

            steps.Add(new SqlSetupStep
            {
                Kind = SqlSetupStepKind.UpgradeSql,
                Title = "Upgrade SQL Server",
                Detail = $"Upgrade {instance.ServerName} to SQL Server 2025 Express (databases backed up first)",
                ScriptFileName = "Upgrade-SQLExpress.ps1",
                Arguments = upgradeArgs,
                SupportsSectorWorkaround = true
            });
            return;
        }

        // Names are taken from every instance, including those owned by other applications, so the
        // new instance never reuses a name already present.
        newInstanceName = GetFreeInstanceName(all.Select(i => i.InstanceName));

        if (all.Count == 0)
        {
            summaryParts.Add("No SQL Server is installed on this computer.");
            confirmParts.Add($"SQL Server 2025 Express will be installed as a new instance named {newInstanceName}.");
        }
        else
        {
            // Instances that are not AlveTro's, including those whose ownership could not be
            // confirmed, are listed for the user but never touched.
            var other = all.Where(i => i.Ownership != InstanceOwnership.AlveTro).ToList();
            if (other.Count > 0)
            {
                var names = string.Join(", ", other.Select(i => i.InstanceName));
                summaryParts.Add($"This computer has SQL Server instance(s) that belong to another application or could not be verified ({names}). They will NOT be modified.");
            }

            if (alveTroInstances.Count > 0)
            {
                // When there are several AlveTro instances, only the first is described.
                var instance = alveTroInstances[0];
                var why = instance.IsExpress
                    ? $"this computer has other SQL Server instances, and in-place upgrade is only supported when the AlveTro instance is the machine's only one"
                    : $"it is not an Express edition";
                summaryParts.Add($"Your existing AlveTro instance ({instance.ServerName}) is running {VersionYearName(instance.VersionMajor)} " +
                    $"and cannot be upgraded in place because {why}. A new instance will be installed alongside it; " +
                    $"your existing databases stay where they are.");
            }

            confirmParts.Add($"A separate, dedicated SQL Server 2025 Express instance named {newInstanceName} will be installed. " +
                "Existing SQL Server instances are left completely untouched.");
        }

        steps.Add(new SqlSetupStep
        {
            Kind = SqlSetupStepKind.InstallSql,
            Title = "Install SQL Server",
            Detail = $"Install SQL Server 2025 Express as instance .\\{newInstanceName}",
            ScriptFileName = "Install-SQLExpress.ps1",
            Arguments = ["-InstanceName", newInstanceName!],
            SupportsSectorWorkaround = true
        });
    }

    private static void BuildSsmsBranch(
        SqlEnvironmentInfo env,
        List<SqlSetupStep> steps,
        List<string> summaryParts,
        List<string> confirmParts)
    {
        switch (env.Ssms.Status)
        {
            case SsmsDetectionStatus.NotInstalled:
                summaryParts.Add("Not installed. It will be installed as one of the steps below.");
                confirmParts.Add("SQL Server Management Studio will be installed.");
                steps.Add(new SqlSetupStep
                {
                    Kind = SqlSetupStepKind.InstallSsms,
                    Title = "Install SSMS",
                    Detail = "Install SQL Server Management Studio",
                    ScriptFileName = "Install-SSMS.ps1"
                });
                break;

            case SsmsDetectionStatus.NeedsUpgrade:
                summaryParts.Add($"Version {env.Ssms.Version} is installed but out of date. It will be upgraded as one of the steps below.");
                confirmParts.Add("SQL Server Management Studio will be upgraded to the latest version " +
                    "(your SSMS settings are backed up and restored).");
                steps.Add(new SqlSetupStep
                {
                    Kind = SqlSetupStepKind.UpgradeSsms,
                    Title = "Upgrade SSMS",
                    Detail = $"Upgrade SQL Server Management Studio (currently {env.Ssms.Version})",
                    ScriptFileName = "Upgrade-SSMS.ps1"
                });
                break;

            case SsmsDetectionStatus.UpToDate:
                summaryParts.Add($"Version {env.Ssms.Version} is installed and up to date. Nothing to do.");
                break;

            // Leaving SSMS alone here means a plan can still have work from the SQL side even when
            // SSMS detection fails.
            default:
                // Any other detection result: leave SSMS alone rather than guessing.
                summaryParts.Add("Install state could not be determined. No SSMS step will run.");
                break;
        }
    }

    /// <summary>
    /// Picks a SQL Server instance name that doesn't already exist on this computer, so the
    /// dedicated install can't clash with (or accidentally adopt) anything already installed.
    /// </summary>
    public static string GetFreeInstanceName(IEnumerable<string> existingInstanceNames)
    {
        // Windows instance names are case-insensitive, so "alvetro" counts as a clash with
        // ALVETRO.
        var taken = new HashSet<string>(existingInstanceNames, StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(PreferredInstanceName))
            return PreferredInstanceName;

        // Numbering starts at 2, so the second instance is ALVETRO2, and the search gives up
        // after ALVETRO99.
        for (var i = 2; i < 100; i++)
        {
            var candidate = $"{PreferredInstanceName}{i}";
            if (!taken.Contains(candidate))
                return candidate;
        }

        // Every plausible name is taken; fall back to the preferred one.
        return PreferredInstanceName;
    }

    /// <summary>
    /// Maps a major version to its release year. For example, 15 gives "SQL Server 2019", and
    /// anything outside 11 to 17 gets generic wording.
    /// </summary>
    internal static string VersionYearName(int major) => major switch
    {
        11 => "SQL Server 2012",
        12 => "SQL Server 2014",
        13 => "SQL Server 2016",
        14 => "SQL Server 2017",
        15 => "SQL Server 2019",
        16 => "SQL Server 2022",
        17 => "SQL Server 2025",
        _ => "an unknown SQL Server version"
    };
}
