using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Runs the local tools Claude requests during an analysis (the tool list in MainViewModel's system
/// prompt) and returns each result as text for the next turn. A failing tool answers "Error: ..."
/// instead of throwing, so every request gets a result; only cancellation is passed on.
/// </summary>
public class LocalDataToolHandler : ILocalDataToolHandler
{
    private const int DefaultLogLines = 200;
    private const int MaxLogLines = 2000;
    private const int MaxSqlRows = 500;
    private const int MaxOutputChars = 20_000;

    /// <summary>Words that make a statement more than a read; run_diagnostic_sql refuses them.</summary>
    private static readonly Regex WriteKeywords = new(
        @"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE|DENY|BACKUP|RESTORE|DBCC|SHUTDOWN|KILL|INTO|USE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>SQL Server's own instance-name rule: a letter, then up to 15 letters, digits or underscores.</summary>
    private static readonly Regex InstanceNamePattern = new(@"^[A-Za-z][A-Za-z0-9_]{0,15}$", RegexOptions.Compiled);

    private readonly SqlInstanceProber _prober;
    private readonly PowerShellEngine _ps;
    private readonly ILogger<LocalDataToolHandler> _logger;

    public LocalDataToolHandler(
        SqlInstanceProber prober,
        PowerShellEngine ps,
        ILogger<LocalDataToolHandler> logger)
    {
        _prober = prober;
        _ps = ps;
        _logger = logger;
    }

    private static string AlveTroDataPath =>
        PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro);

    /// <summary>Where the desktop app caches the installation scripts it downloads.</summary>
    private static string ScriptCacheDirectory => Path.Combine(AlveTroDataPath, "Scripts");

    /// <summary>Where the scripts run from here leave their transcripts.</summary>
    private static string ScriptLogDirectory => Path.Combine(AlveTroDataPath, "DiagnosticTool", "Logs", "Scripts");

    /// <summary>Where the desktop app's Installation Scripts dialog leaves its transcripts.</summary>
    private static string DesktopScriptLogDirectory => Path.Combine(Path.GetTempPath(), "AlveTro", "InstallationScripts", "Logs");

    public async Task<string> ExecuteToolAsync(string toolName, object toolInput, CancellationToken ct = default)
    {
        _logger.LogInformation("Executing local tool {Tool}", toolName);
        try
        {
            // Parsing is inside the try. Malformed JSON text in the input therefore answers
            // "Error: ..." like any other failing tool.
            var input = ToJObject(toolInput);
            return toolName switch
            {
                "get_installed_software" => GetInstalledSoftware(),
                "get_sql_instances_detail" => await GetSqlInstancesDetailAsync(ct),
                "get_application_log" => await GetApplicationLogAsync(GetLines(input), ct),
                "get_strategy_execution_log" => await GetStrategyExecutionLogAsync(GetLines(input), ct),
                "get_database_connection_info" => GetDatabaseConnectionInfo(),
                "run_diagnostic_sql" => await RunDiagnosticSqlAsync(GetString(input, "query"), ct),
                "get_application_settings" => await GetApplicationSettingsAsync(GetStringArray(input, "keys"), ct),
                "get_table_schema" => await GetTableSchemaAsync(GetString(input, "table"), ct),
                "get_sql_setup_logs" => await GetSqlSetupLogsAsync(GetLines(input), ct),
                "run_winget" => await RunWingetAsync(GetString(input, "args"), ct),
                "run_sql_express_upgrade" => await RunInstallationScriptAsync("Upgrade-SQLExpress.ps1", string.Empty, ct),
                "run_sql_express_install" => await RunSqlExpressInstallAsync(GetString(input, "instance_name"), ct),
                "run_ssms_install_or_upgrade" => await RunInstallationScriptAsync("Install-SSMS.ps1", string.Empty, ct),
                "run_alvetro_update" => await RunAlveTroUpdateAsync(ct),
                _ => $"Error: unknown tool '{toolName}'."
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation must be caught before the general handler. Otherwise it would come back
            // as an "Error:" text and the analysis would carry on instead of stopping.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Local tool {Tool} failed", toolName);
            return $"Error: {toolName} failed: {ex.Message}";
        }
    }

    // ── Installed software ─────────────────────────────────────────────────────────────

    private static string GetInstalledSoftware()
    {
        var entries = ReadUninstallEntries();

        var result = new
        {
            OperatingSystem = Environment.OSVersion.VersionString,
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            SqlServerInstances = ReadSqlInstancesFromRegistry(),
            Ssms = entries.Where(e => e.DisplayName.Contains("SQL Server Management Studio", StringComparison.OrdinalIgnoreCase)).ToList(),
            SqlServer = entries.Where(e => e.DisplayName.StartsWith("Microsoft SQL Server", StringComparison.OrdinalIgnoreCase)
                                           && !e.DisplayName.Contains("Management Studio", StringComparison.OrdinalIgnoreCase)).ToList(),
            DotNet = entries.Where(e => e.DisplayName.Contains(".NET", StringComparison.OrdinalIgnoreCase)
                                        || e.DisplayName.Contains("Desktop Runtime", StringComparison.OrdinalIgnoreCase)).ToList(),
            AlveTro = entries.Where(e => e.DisplayName.Contains("AlveTro", StringComparison.OrdinalIgnoreCase)).ToList(),
        };

        return JsonConvert.SerializeObject(result, Formatting.Indented);
    }

    /// <summary>
    /// Instance name, id, version and edition of every SQL Server instance registered on the machine,
    /// running or not.
    /// </summary>
    private static List<object> ReadSqlInstancesFromRegistry()
    {
        var instances = new List<object>();
        // The 64-bit view is opened explicitly so that a 32-bit process still reads the 64-bit
        // instance list.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var names = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        if (names == null) return instances;

        foreach (var instanceName in names.GetValueNames())
        {
            // Without an id the Setup key is usually absent. Version, PatchLevel and Edition are
            // then null.
            var instanceId = names.GetValue(instanceName) as string ?? string.Empty;
            using var setup = hklm.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceId}\Setup");
            instances.Add(new
            {
                InstanceName = instanceName,
                InstanceId = instanceId,
                Version = setup?.GetValue("Version") as string,
                PatchLevel = setup?.GetValue("PatchLevel") as string,
                Edition = setup?.GetValue("Edition") as string,
            });
        }

        return instances;
    }

    private record UninstallEntry(string DisplayName, string? DisplayVersion, string? Publisher, string? InstallLocation);

    /// <summary>
    /// Programs from the machine-wide (64- and 32-bit) and per-user uninstall lists, one entry per
    /// name and version.
    /// </summary>
    private static List<UninstallEntry> ReadUninstallEntries()
    {
        const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        var entries = new List<UninstallEntry>();

        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(uninstallPath);
                if (key == null) continue;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var appKey = key.OpenSubKey(subKeyName);
                    // Uninstall keys without a DisplayName are skipped.
                    if (appKey?.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName))
                        continue;

                    entries.Add(new UninstallEntry(
                        displayName,
                        appKey.GetValue("DisplayVersion") as string,
                        appKey.GetValue("Publisher") as string,
                        appKey.GetValue("InstallLocation") as string));
                }
            }
            catch (Exception)
            {
                // An unreadable hive leaves its programs out of the list.
            }
        }

        // Duplicates need the same name and version, compared case-sensitively. The first one seen
        // wins, and the hive order means 64-bit, then 32-bit, then per-user. Sorting ignores case.
        return entries
            .GroupBy(e => (e.DisplayName, e.DisplayVersion))
            .Select(g => g.First())
            .OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ── SQL instances ──────────────────────────────────────────────────────────────────

    private async Task<string> GetSqlInstancesDetailAsync(CancellationToken ct)
    {
        var instances = await _prober.ScanLocalInstancesAsync(ct);

        var details = instances.Select(instance =>
        {
            var major = ParseMajorVersion(instance.Version);
            var hasNonAlveTro = _prober.HasNonAlveTroDatabases(instance);
            // SQL 2025 (major 17) is current. Otherwise an instance holding only AlveTro databases
            // is upgraded in place, and one shared with other databases gets a new instance instead.
            var action = major >= 17
                ? "none"
                : hasNonAlveTro ? "run_sql_express_install" : "run_sql_express_upgrade";

            return new
            {
                instance.InstanceName,
                instance.Version,
                MajorVersion = major,
                Product = ProductName(major),
                instance.IsRunning,
                instance.Databases,
                AlveTroDatabases = instance.Databases.Where(IsAlveTroDatabaseName).ToList(),
                HasNonAlveTroDatabases = hasNonAlveTro,
                UpgradeEligible = !hasNonAlveTro && major is > 0 and < 17,
                RecommendedAction = action,
            };
        }).ToList();

        // The instance that holds the AlveTro databases decides; with none, the first reachable one.
        string recommendedAction;
        // With no instance found at all, a new install is the only option.
        if (details.Count == 0)
            recommendedAction = "run_sql_express_install";
        else
            recommendedAction = (details.FirstOrDefault(d => d.AlveTroDatabases.Count > 0) ?? details[0]).RecommendedAction;

        return JsonConvert.SerializeObject(new
        {
            InstanceCount = details.Count,
            RecommendedAction = recommendedAction,
            Instances = details,
        }, Formatting.Indented);
    }

    /// <summary>
    /// AlveTro databases are those starting "AlveTro" or "MM3", plus one named exactly "MM", all
    /// ignoring case.
    /// </summary>
    private static bool IsAlveTroDatabaseName(string db) =>
        db.StartsWith("AlveTro", StringComparison.OrdinalIgnoreCase) ||
        db.StartsWith("MM3", StringComparison.OrdinalIgnoreCase) ||
        db.Equals("MM", StringComparison.OrdinalIgnoreCase);

    private static int ParseMajorVersion(string version)
    {
        // For example, "16.0.1000.6" gives 16. Empty or non-numeric text gives 0, which
        // ProductName reports as "Unknown".
        var parts = version.Split('.');
        return parts.Length >= 1 && int.TryParse(parts[0], out var major) ? major : 0;
    }

    private static string ProductName(int major) => major switch
    {
        17 => "SQL Server 2025",
        16 => "SQL Server 2022",
        15 => "SQL Server 2019",
        14 => "SQL Server 2017",
        13 => "SQL Server 2016",
        12 => "SQL Server 2014",
        11 => "SQL Server 2012",
        _ => "Unknown"
    };

    // ── Logs ───────────────────────────────────────────────────────────────────────────

    private static async Task<string> GetApplicationLogAsync(int lines, CancellationToken ct)
    {
        var logDir = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);
        var latest = NewestFiles(logDir, "AlveTro-*.log", 1).FirstOrDefault();
        if (latest == null)
            return $"No AlveTro application log files found in {logDir}.";

        return await FormatLogTailAsync(latest.FullName, lines, ct);
    }

    private static async Task<string> GetStrategyExecutionLogAsync(int lines, CancellationToken ct)
    {
        var logDir = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);

        // The newest file of the StrategyExecution folder, else the single StrategyExecution.log.
        var latest = NewestFiles(Path.Combine(logDir, "StrategyExecution"), "*.log", 1).FirstOrDefault();
        if (latest != null)
            return await FormatLogTailAsync(latest.FullName, lines, ct);

        var fallback = Path.Combine(logDir, "StrategyExecution.log");
        if (File.Exists(fallback))
            return await FormatLogTailAsync(fallback, lines, ct);

        return $"No strategy execution log found in {logDir}.";
    }

    private static async Task<string> GetSqlSetupLogsAsync(int lines, CancellationToken ct)
    {
        var sb = new StringBuilder();

        // Script transcripts: those of the scripts run from here and from the desktop app's
        // Installation Scripts dialog, newest first.
        var transcripts = NewestFiles(ScriptLogDirectory, "*.log", 3)
            .Concat(NewestFiles(DesktopScriptLogDirectory, "*.log", 3))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(3)
            .ToList();

        if (transcripts.Count == 0)
            sb.AppendLine($"No script transcripts found in {ScriptLogDirectory} or {DesktopScriptLogDirectory}.");
        foreach (var transcript in transcripts)
        {
            sb.AppendLine(await FormatLogTailAsync(transcript.FullName, lines, ct));
            sb.AppendLine();
        }

        // SQL Server setup's own summary, one per installed setup version (170 = 2025, 160 = 2022, ...).
        var sqlRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server");
        // Only numeric folder names are kept, such as 130, 160 and 170. They are sorted as
        // numbers, so 170 comes before 160. A text sort would put "90" before "170".
        var summaries = Directory.Exists(sqlRoot)
            ? Directory.GetDirectories(sqlRoot)
                .Where(d => int.TryParse(Path.GetFileName(d), out _))
                .OrderByDescending(d => int.Parse(Path.GetFileName(d)))
                .Select(d => Path.Combine(d, "Setup Bootstrap", "Log", "Summary.txt"))
                .Where(File.Exists)
                .ToList()
            : new List<string>();

        if (summaries.Count == 0)
            sb.AppendLine($"No SQL Server setup summary (Setup Bootstrap\\Log\\Summary.txt) found under {sqlRoot}.");
        foreach (var summary in summaries)
        {
            sb.AppendLine(await FormatLogTailAsync(summary, lines, ct));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static List<FileInfo> NewestFiles(string directory, string pattern, int count)
    {
        if (!Directory.Exists(directory)) return new List<FileInfo>();
        return Directory.GetFiles(directory, pattern)
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(count)
            .ToList();
    }

    private static async Task<string> FormatLogTailAsync(string path, int lines, CancellationToken ct)
    {
        var tail = await ReadLastLinesAsync(path, lines, ct);
        // The header reports the lines actually read, which is fewer than requested for a short
        // file.
        return $"=== {path} (last {tail.Count} lines) ===" + Environment.NewLine + string.Join(Environment.NewLine, tail);
    }

    /// <summary>
    /// The last <paramref name="maxLines"/> lines of a file, opened with ReadWrite sharing so a log
    /// still being written can be read.
    /// </summary>
    private static async Task<List<string>> ReadLastLinesAsync(string path, int maxLines, CancellationToken ct)
    {
        // ReadWrite sharing is needed because the application may hold the log open for writing.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var tail = new Queue<string>(maxLines);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            if (tail.Count == maxLines) tail.Dequeue();
            tail.Enqueue(line);
        }

        return tail.ToList();
    }

    // ── Database ───────────────────────────────────────────────────────────────────────

    private static string GetDatabaseConnectionInfo()
    {
        var path = DatabaseConnections.DatabaseConnectionsFileName;
        // The existence check comes first, so an unconfigured machine gets an explanation rather
        // than whatever LoadSettings does with a missing file.
        if (!File.Exists(path))
            return $"DatabaseConnections.json not found at {path}. AlveTro has not been configured on this machine.";

        var connections = DatabaseConnections.LoadSettings();

        // Built from the model rather than the raw file, so stored passwords are not passed on.
        return JsonConvert.SerializeObject(new
        {
            FilePath = path,
            ActiveServer = connections.ActiveMM3SqlServer?.ServerName,
            ActiveDatabase = connections.ActiveMM3SqlServerDatabase?.DatabaseName,
            Servers = connections.SqlServers.Select(s => new
            {
                s.ServerName,
                s.FriendlyName,
                Databases = s.SqlServerDatabases.Select(d => new
                {
                    d.DatabaseName,
                    d.Active,
                    d.ApplicationId,
                    AuthenticationMode = d.AuthenticationMode.ToString(),
                    d.UserName,
                    d.LastConnected,
                }),
            }),
        }, Formatting.Indented);
    }

    private static string? GetActiveConnectionString()
    {
        var connStr = DatabaseConnections.LoadSettings()?.ActiveMM3ConnectionString;
        return string.IsNullOrWhiteSpace(connStr) ? null : connStr;
    }

    private const string NoDatabaseMessage = "Error: no active AlveTro database connection in DatabaseConnections.json.";

    private static async Task<string> RunDiagnosticSqlAsync(string? query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
            return "Error: run_diagnostic_sql needs a 'query'.";

        // One read-only SELECT (or a WITH ... SELECT); anything that could write is refused.
        var sql = query.Trim().TrimEnd(';').Trim();
        var isSelect = sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
                       || sql.StartsWith("WITH", StringComparison.OrdinalIgnoreCase);
        // The keywords match as whole words, so a column like UpdatedAt passes. The same word
        // inside a string literal, or SELECT ... INTO, is refused.
        if (!isSelect || sql.Contains(';') || WriteKeywords.IsMatch(sql))
            return "Error: run_diagnostic_sql only runs a single read-only SELECT query.";

        var connStr = GetActiveConnectionString();
        if (connStr == null) return NoDatabaseMessage;

        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Thirty seconds per query, after which SqlClient cancels it and the tool answers with an
        // error.
        cmd.CommandTimeout = 30;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Rows are keyed by column name. When two columns share a name, the later value overwrites
        // the earlier one in each row.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
        var rows = new List<Dictionary<string, object?>>();
        var truncated = false;

        while (await reader.ReadAsync(ct))
        {
            // The limit is checked before adding. Exactly 500 rows therefore give Truncated =
            // false, and only a 501st row sets it. Rows after that are never read.
            if (rows.Count == MaxSqlRows)
            {
                truncated = true;
                break;
            }

            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
                row[columns[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return JsonConvert.SerializeObject(new
        {
            Columns = columns,
            RowCount = rows.Count,
            Truncated = truncated,
            Rows = rows,
        }, Formatting.Indented);
    }

    private static async Task<string> GetApplicationSettingsAsync(List<string> keys, CancellationToken ct)
    {
        var connStr = GetActiveConnectionString();
        if (connStr == null) return NoDatabaseMessage;

        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();

        // No keys means every setting; otherwise only the named ones, passed as parameters.
        var sql = "SELECT Setting, Value FROM ApplicationSettings";
        // Each key becomes its own parameter, for example @k0, @k1. Key text never enters the SQL
        // string.
        if (keys.Count > 0)
        {
            var names = new List<string>();
            for (var i = 0; i < keys.Count; i++)
            {
                names.Add($"@k{i}");
                cmd.Parameters.AddWithValue($"@k{i}", keys[i]);
            }
            sql += $" WHERE Setting IN ({string.Join(", ", names)})";
        }
        cmd.CommandText = sql + " ORDER BY Setting";

        // The dictionary ignores case. A requested key that differs from the stored setting only
        // in case counts as found when NotFound is computed.
        var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var setting = reader.GetString(0);
            var value = reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1));
            // Password settings are named but not passed on.
            settings[setting] = setting.Contains("Password", StringComparison.OrdinalIgnoreCase) && value != null
                ? "***"
                : value;
        }

        var missing = keys.Where(k => !settings.ContainsKey(k)).ToList();
        return JsonConvert.SerializeObject(new { Settings = settings, NotFound = missing }, Formatting.Indented);
    }

    private static async Task<string> GetTableSchemaAsync(string? table, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(table))
            return "Error: get_table_schema needs a 'table'.";

        // "dbo.Store", "[dbo].[Store]" and "Store" are all accepted.
        var name = table.Replace("[", string.Empty).Replace("]", string.Empty).Trim();
        string? schema = null;
        // The split is at the last dot. "[dbo].[Store]" becomes "dbo.Store": schema "dbo", name
        // "Store". A leading dot (dot == 0) leaves the whole text as the name with no schema.
        var dot = name.LastIndexOf('.');
        if (dot > 0)
        {
            schema = name[..dot];
            name = name[(dot + 1)..];
        }

        var connStr = GetActiveConnectionString();
        if (connStr == null) return NoDatabaseMessage;

        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT TABLE_SCHEMA, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE,
                   IS_NULLABLE, COLUMN_DEFAULT
            FROM   INFORMATION_SCHEMA.COLUMNS
            WHERE  TABLE_NAME = @table AND (@schema IS NULL OR TABLE_SCHEMA = @schema)
            ORDER BY TABLE_SCHEMA, ORDINAL_POSITION";
        cmd.Parameters.AddWithValue("@table", name);
        // A missing schema is sent as DBNull so that "@schema IS NULL" matches every schema. A
        // plain null would leave the parameter without a value.
        cmd.Parameters.AddWithValue("@schema", (object?)schema ?? DBNull.Value);

        var columns = new List<object>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // INFORMATION_SCHEMA.COLUMNS gives NUMERIC_PRECISION as tinyint but NUMERIC_SCALE and
            // CHARACTER_MAXIMUM_LENGTH as int. That is why the getters differ.
            columns.Add(new
            {
                Schema = reader.GetString(0),
                Column = reader.GetString(1),
                DataType = reader.GetString(2),
                MaxLength = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                Precision = reader.IsDBNull(4) ? (byte?)null : reader.GetByte(4),
                Scale = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                Nullable = reader.GetString(6) == "YES",
                Default = reader.IsDBNull(7) ? null : reader.GetString(7),
            });
        }

        // Zero columns also results when the table exists only under a schema other than the one
        // given.
        if (columns.Count == 0)
            return $"Table '{table}' was not found in the AlveTro database.";

        return JsonConvert.SerializeObject(new { Table = table, Columns = columns }, Formatting.Indented);
    }

    // ── winget ─────────────────────────────────────────────────────────────────────────

    private async Task<string> RunWingetAsync(string? args, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(args))
            return "Error: run_winget needs 'args', e.g. \"list Microsoft.SQLServer\".";

        var trimmed = args.Trim();
        // The verb is the first word after trimming, compared in lower case. Everything after it
        // is passed to winget unchanged.
        var verb = trimmed.Split(' ', 2)[0].ToLowerInvariant();
        switch (verb)
        {
            case "list":
            case "show":
            case "search":
            {
                // Queries run unelevated and their output is returned.
                var (exitCode, output) = await RunProcessAsync("winget",
                    $"{trimmed} --accept-source-agreements --disable-interactivity", elevated: false, ct);
                return $"winget {trimmed} (exit code {exitCode}):{Environment.NewLine}{output}";
            }
            case "install":
            case "upgrade":
            {
                // Changes run elevated (UAC prompt); elevated output cannot be captured.
                var (exitCode, output) = await RunProcessAsync("winget",
                    $"{trimmed} --accept-source-agreements --accept-package-agreements --disable-interactivity", elevated: true, ct);
                // For elevated runs the output is empty, or it is the declined-prompt note from
                // RunProcessAsync.
                return $"winget {trimmed} finished with exit code {exitCode} (0 = success).{output}";
            }
            default:
                return "Error: run_winget only runs list, show, search, install and upgrade.";
        }
    }

    /// <summary>
    /// Runs a program without a shell. Unelevated runs return stdout and stderr unless
    /// <paramref name="captureOutput"/> is false; elevated runs go through the UAC prompt and return
    /// only the exit code. A declined prompt gives exit code 1223.
    /// </summary>
    private async Task<(int ExitCode, string Output)> RunProcessAsync(string fileName, string arguments, bool elevated, CancellationToken ct, bool captureOutput = true)
    {
        // Shell execution, which the "runas" verb needs, cannot redirect streams. So an elevated
        // run never captures output, whatever captureOutput says.
        var capture = captureOutput && !elevated;
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = elevated,
            CreateNoWindow = !elevated,
            RedirectStandardOutput = capture,
            RedirectStandardError = capture,
        };
        // The "runas" verb is what raises the UAC prompt. It works only with UseShellExecute =
        // true.
        if (elevated) startInfo.Verb = "runas";

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The leading space matters: RunWingetAsync appends this text straight after "(0 =
            // success)." with no separator.
            return (1223, " The UAC prompt was declined; nothing was run.");
        }

        try
        {
            if (!capture)
            {
                // Nothing is redirected here, so only the exit is awaited.
                await process.WaitForExitAsync(ct);
                return (process.ExitCode, string.Empty);
            }

            // Both streams are drained at the same time, and before waiting for exit. A child that
            // fills one pipe while the other is unread, or before exit is awaited, would block
            // forever.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            var output = (await stdout) + (await stderr);
            return (process.ExitCode, Truncate(output));
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops children that winget or the updater started. The
            // cancellation is then rethrown to ExecuteToolAsync.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>
    /// The end of the text is kept, since results and errors come last. A cut text is "..." plus
    /// 20,000 characters, 20,003 in all.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= MaxOutputChars ? text : "..." + text[^MaxOutputChars..];

    // ── Installation scripts ───────────────────────────────────────────────────────────

    private async Task<string> RunSqlExpressInstallAsync(string? instanceName, CancellationToken ct)
    {
        var name = string.IsNullOrWhiteSpace(instanceName) ? "SQLEXPRESS" : instanceName.Trim();
        // The pattern admits no quote or space. The name is placed inside a single-quoted
        // PowerShell argument, and this keeps it from ending that quote.
        if (!InstanceNamePattern.IsMatch(name))
            return $"Error: '{name}' is not a valid SQL Server instance name (a letter, then up to 15 letters, digits or underscores).";

        return await RunInstallationScriptAsync("Install-SQLExpress.ps1", $" -InstanceName '{name}'", ct);
    }

    /// <summary>
    /// Runs one of the desktop app's installation scripts elevated, inside a transcript in the
    /// diagnostic tool's Scripts log folder, and returns the exit code with the transcript's tail.
    /// </summary>
    private async Task<string> RunInstallationScriptAsync(string scriptFileName, string arguments, CancellationToken ct)
    {
        var scriptPath = Path.Combine(ScriptCacheDirectory, scriptFileName);
        if (!File.Exists(scriptPath))
            return $"Error: {scriptFileName} was not found in {ScriptCacheDirectory}. Ask the user to open AlveTro > " +
                   "Installation Scripts once so the scripts are downloaded, or to run the script from that dialog.";

        // The folder must exist before Start-Transcript writes into it.
        Directory.CreateDirectory(ScriptLogDirectory);
        // The name is stamped to the second. Two runs of one script within the same second share a
        // file, and -Force overwrites it.
        var logPath = Path.Combine(ScriptLogDirectory,
            $"{Path.GetFileNameWithoutExtension(scriptFileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.log");

        // Quotes in the paths are doubled, which is how a single-quoted PowerShell string holds a
        // quote. The finally block stops the transcript even when the script throws, so the log is
        // closed before its tail is read.
        var command = $"Start-Transcript -Path '{logPath.Replace("'", "''")}' -Force; " +
                      $"try {{ & '{scriptPath.Replace("'", "''")}'{arguments} }} finally {{ Stop-Transcript }}";

        _logger.LogInformation("Running {Script} elevated, transcript {LogPath}", scriptFileName, logPath);
        var exitCode = await _ps.RunAsync(command, null, ct, elevated: true);

        var sb = new StringBuilder();
        sb.AppendLine($"{scriptFileName} finished with exit code {exitCode} (0 = success, -1 = not started, e.g. UAC declined).");
        if (File.Exists(logPath))
            sb.AppendLine(await FormatLogTailAsync(logPath, 100, ct));
        else
            sb.AppendLine($"No transcript was written to {logPath}.");
        return sb.ToString();
    }

    // ── AlveTro update ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Finds the AlveTro install and runs its headless update (AlveTro.exe --headless
    /// InstallUpdates), which checks the Velopack feed and applies any newer release.
    /// </summary>
    private async Task<string> RunAlveTroUpdateAsync(CancellationToken ct)
    {
        var exe = FindAlveTroExecutable();
        if (exe == null)
            return "Error: the AlveTro install (and with it the Velopack updater) was not found. " +
                   "Ask the user to open AlveTro and use Help > Check for Updates.";

        _logger.LogInformation("Running AlveTro update via {Exe}", exe);
        // Not captured: the updater relaunches processes that would inherit redirected handles.
        var (exitCode, _) = await RunProcessAsync(exe, "--headless InstallUpdates", elevated: false, ct, captureOutput: false);

        var meaning = exitCode switch
        {
            0 => "AlveTro is up to date, or the update was applied (while AlveTro is open it installs updates itself)",
            2 => "another update or background job holds the lock; try again later",
            3 => "the installed AlveTro did not recognise the update command",
            _ => "the update failed; call get_application_log for details"
        };
        return $"AlveTro update ({exe}) finished with exit code {exitCode}: {meaning}.";
    }

    private static string? FindAlveTroExecutable()
    {
        var candidates = new List<string>();

        // The install location from the uninstall entry (Velopack installs keep the app in "current").
        foreach (var entry in ReadUninstallEntries().Where(e =>
                     e.DisplayName.StartsWith("AlveTro", StringComparison.OrdinalIgnoreCase)
                     && !e.DisplayName.Contains("Diagnostics", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(e.InstallLocation)))
        {
            // For each entry the "current" subfolder is tried before the install folder itself.
            // All uninstall locations come before this tool's own folder.
            candidates.Add(Path.Combine(entry.InstallLocation!, "current", "AlveTro.exe"));
            candidates.Add(Path.Combine(entry.InstallLocation!, "AlveTro.exe"));
        }

        // The desktop app starts this tool from its own folder.
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "AlveTro.exe"));

        // The first candidate that exists wins. With none, the caller reports that the install was
        // not found.
        return candidates.FirstOrDefault(File.Exists);
    }

    // ── Tool input ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The tool input arrives as whatever the SSE event's JSON held: usually a JObject, sometimes
    /// JSON text, or nothing.
    /// </summary>
    private static JObject ToJObject(object? toolInput) => toolInput switch
    {
        null => new JObject(),
        JObject obj => obj,
        string text when text.TrimStart().StartsWith('{') => JObject.Parse(text),
        string or JToken => new JObject(),
        _ => JObject.FromObject(toolInput)
    };

    /// <summary>
    /// Names match ignoring case. A number or boolean is returned as its text, so "lines": 50 reads
    /// as "50". JSON null counts as missing.
    /// </summary>
    private static string? GetString(JObject input, string name) =>
        input.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var token) && token.Type != JTokenType.Null
            ? token.ToString()
            : null;

    private static int GetLines(JObject input)
    {
        var text = GetString(input, "lines");
        // Text that is missing, not a number, zero or negative gives 200. Anything above 2000 is
        // cut to 2000, so "5000" gives 2000.
        var lines = int.TryParse(text, out var parsed) && parsed > 0 ? parsed : DefaultLogLines;
        return Math.Min(lines, MaxLogLines);
    }

    private static List<string> GetStringArray(JObject input, string name)
    {
        if (!input.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var token) || token.Type == JTokenType.Null)
            return new List<string>();

        // Either a JSON array or one comma-separated string.
        var values = token is JArray array
            ? array.Select(t => t.ToString())
            : token.ToString().Split(',');

        // Blank items are dropped, and case-insensitive duplicates keep their first form. For
        // example, "a, b,,A" gives ["a", "b"].
        return values.Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
