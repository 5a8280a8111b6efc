/*
 * Migrates rounding settings stored as key/value rows in the GlobalFileConfig table into
 * RoundingScheme entities with typed rule collections, and reads schemes back by name. Raw
 * GlobalFileConfig reads use Dapper over the provider's active connection string, while schemes
 * and rules go through Entity Framework contexts from the factory. MigrateOldRoundingSchemesAsync
 * loads every legacy row once, walks the distinct scheme names, gets or creates each scheme in one
 * shared context, then runs the per-type converters in a fixed order. Most converters open their
 * own short-lived contexts, save rules against the scheme's ID, and delete rules of their type
 * whose range this pass did not produce. Some converters instead set flags on the shared scheme
 * entity, and the loop's save after all converters persists those.
 */
using Dapper;
using AlveTro.Common.Rounding.Models;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.Data.Entities.Models;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data;

namespace AlveTro.Common.Rounding.Services;

public class RoundingSchemeDataService
{
    /// <summary>
    /// Source of every EF context used here; the migration loop keeps one context for the scheme
    /// entity, while each converter and upsert helper creates its own.
    /// </summary>
    private readonly AlveTroDbContextFactory alveTroDbContextFactory;
    private readonly ILogger<RoundingSchemeDataService> logger;
    /// <summary>
    /// Supplies ActiveConnectionString for the Dapper queries and raises ConnectionStringChanged,
    /// which the constructor subscribes to.
    /// </summary>
    private readonly IConnectionStringProvider connectionStringProvider;


    /// <summary>
    /// The handler attached here reads the active scheme name in the background each time the
    /// provider reports a new connection string.
    /// </summary>
    public RoundingSchemeDataService(AlveTroDbContextFactory alveTroDbContextFactory, ILogger<RoundingSchemeDataService> logger, IConnectionStringProvider connectionStringProvider)
    {
        this.connectionStringProvider = connectionStringProvider;
        // Subscribe to changes
        this.connectionStringProvider.ConnectionStringChanged += ConnectionStringProvider_ConnectionStringChanged;
        
        this.logger = logger;
        this.alveTroDbContextFactory = alveTroDbContextFactory;
    }




    /// <summary>
    /// Fire-and-forget: the query runs on a thread-pool task, its result is discarded, and the
    /// raiser of the event is not kept waiting. Any exception from the lookup is caught inside the
    /// task and logged. This includes the argument exception thrown for an empty connection string.
    /// The event argument e is not used; the lookup reads the provider's ActiveConnectionString
    /// again.
    /// </summary>
    private void ConnectionStringProvider_ConnectionStringChanged(object? sender, string e)
    {

        _ = Task.Run(async () =>
        {
            try
            {
                _ = await GetActiveRoundingSchemeNameAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error in GetActiveRoundingSchemeNameAsync: {ex}");
            }
        });
    }






    /// <summary>
    /// Returns a Result instead of throwing for the missing-name and not-found cases. A null or
    /// empty name falls back to the active scheme name in GlobalFileConfig. If that is also null or
    /// empty, the result is a Failure wrapping ArgumentNullException. Exceptions from the fallback
    /// lookup itself, such as a missing connection string or a SQL error, are not caught here and
    /// reach the caller.
    /// </summary>
    public async Task<Common.Models.Result<RoundingScheme>> GetRoundingSchemeAsync(string? schemeName = null)
    {
        if (string.IsNullOrEmpty(schemeName))
        {
            schemeName = await GetActiveRoundingSchemeNameAsync();
        }

        if (string.IsNullOrEmpty(schemeName))
        {
            return Common.Models.Result<RoundingScheme>.Failure(new ArgumentNullException(nameof(schemeName)));
        }

        // The context is disposed when the method returns, so the scheme comes back with only the
        // collections included below already loaded.
        using var context = alveTroDbContextFactory.Create();


        // The name match ignores case by lowering both sides, so "standard" finds a row stored as
        // "STANDARD", and rows with a null name never match. The six rule collections are
        // included, but not their nested allowed values or endings, which
        // GetOrCreateFullTrackedSchemeAsync also loads.
        var scheme = await context.RoundingSchemes
            .Include(s => s.RightRules)
            .Include(s => s.LeftRules)
            .Include(s => s.RollbackRules)
            .Include(s => s.IncrementRules)
            .Include(s => s.RangeRules)
            .Include(s => s.IgnoreWholeDollarRules)

            .FirstOrDefaultAsync(s => s.SchemeName != null && s.SchemeName.ToLower() == schemeName.ToLower());

        if (scheme == null)
        {
            return Common.Models.Result<RoundingScheme>.Failure(new Exception($"Rounding scheme '{schemeName}' not found."));
        }


        return Common.Models.Result<RoundingScheme>.Success(scheme);
    }



    //loaded from connection
    public async Task<string> GetActiveRoundingSchemeNameAsync()
    {
        // The guard sits outside the try, so a null or empty connection string throws
        // ArgumentNullException or ArgumentException without the error log below.
        ArgumentException.ThrowIfNullOrEmpty(connectionStringProvider.ActiveConnectionString);
        try
        {
            using var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await conn.OpenAsync();

            // ExecuteScalarAsync returns the first column of the first row, or null when no
            // ROUNDING/ActiveScheme row exists. The null-forgiving operator only affects compiler
            // warnings, so callers can still receive null; GetRoundingSchemeAsync covers that with
            // its IsNullOrEmpty check.
            return (await conn.ExecuteScalarAsync<string>(
                """
                SELECT TOP 1 [Value] 
                FROM GlobalFileConfig 
                WHERE Section = 'ROUNDING' AND [Key] = 'ActiveScheme'
                """))!;
        }
        catch (Exception ex)
        {
            // Logs, then rethrows the same exception with its stack intact.
            logger.LogError(ex, $"❌ Failed to load default rounding scheme name");
            throw;
        }
    }

    /// <summary>
    /// Reads every ROUNDING row except the ActiveScheme pointer and maps each one to a
    /// LegacyRoundingRecord. Name becomes SchemeName, Key becomes KeySettings, and Value stays
    /// Value. Dapper fills the value tuple by column position, so the SELECT order must match the
    /// tuple order. The ID column is read but not carried into the record. RoundingType, which
    /// every converter filters on, is not assigned in this projection.
    /// </summary>
    private async Task<List<LegacyRoundingRecord>> GetGlobalFileConfigRecordsAsync()
    {
        // The connection is opened before the try, so a failure to open propagates without this
        // method's log entry; query failures are logged and rethrown.
        using var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        await conn.OpenAsync();

        try
        {
            return (await conn.QueryAsync<(int id, string name, string key, string value)>(
                """
            SELECT ID, [Name], [Key], [Value]
            FROM GlobalFileConfig 
            WHERE Section = 'ROUNDING' AND [Key] != 'ActiveScheme'
            """
            )).Select(x => new LegacyRoundingRecord
            {
                SchemeName = x.name,
                KeySettings = x.key,
                Value = x.value
            }).ToList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"❌ Failed to load old rounding records");
            throw;
        }
    }



    /// <summary>
    /// Runs the whole migration and reports to a splash screen through two callbacks: a status text
    /// and a (position, total) progress pair. A failure inside one scheme is logged and that scheme
    /// is skipped. Only a failure outside the per-scheme loop, such as reading GlobalFileConfig,
    /// makes the whole result a Failure.
    /// </summary>
    public async Task<Common.Models.Result<RoundingSchemeMigrationResult>> MigrateOldRoundingSchemesAsync(Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress)
    {
        try
        {
            setSplashScreenState("Migrating old rounding schemes...");

            var result = new RoundingSchemeMigrationResult();

            // 1. Load old schemes
            var oldRules = await GetGlobalFileConfigRecordsAsync();
            // The count is recorded before the empty check, so an empty table still reports
            // OldRuleCount 0.
            result.OldRuleCount = oldRules.Count;
            if (oldRules.Count == 0)
            {
                // With no legacy rows the method returns success at once, without opening an EF
                // context or showing progress.
                result.MigrationStatus = MigrationStatus.NothingToMigrate;
                return Common.Models.Result<RoundingSchemeMigrationResult>.Success(result);
            }
            // Shared by every scheme in the loop: it tracks the scheme entity the converters
            // modify and is saved once per scheme.
            using var context = alveTroDbContextFactory.Create();

            // Distinct compares names exactly, so names that differ only in case are processed as
            // separate entries even though the scheme lookup ignores case.
            var oldSchemeNames = oldRules.Select(x => x.SchemeName).Distinct().ToList();

            foreach (var schemeName in oldSchemeNames)
            {

                try
                {
                    // Initialize scheme migration result
                    var pos = oldSchemeNames.IndexOf(schemeName) + 1;
                    // IndexOf on the distinct list yields the loop's own position plus one, so the
                    // third of five names shows "[3 or 5]" and reports progress (3, 5).
                    setSplashScreenState($"Migrating old rounding scheme {schemeName}   [{pos} or {oldSchemeNames.Count}]");
                    setSplashScreenProgress(pos, oldSchemeNames.Count);
                    // Adds 100 ms per scheme, for example 4 seconds across 40 schemes.
                    await Task.Delay(100);
                    var schemeResult = new SchemeMigrationResult(schemeName);
                    // The per-scheme result is added before any conversion, so a scheme whose
                    // migration throws still appears in the list with whatever counts were set
                    // before the exception.
                    result.SchemeMigrationResults.Add(schemeResult);

                    // 2. Get or create scheme record
                    var scheme = await GetOrCreateFullTrackedSchemeAsync(schemeName, context);

                    // 3. Convert each rule type
                    schemeResult.Right = (await ConvertRightTypeAsync(scheme, oldRules)).Value;
                    // Each converter catches its own exceptions and returns a Result, so one
                    // failing rule type does not stop the rest; only Value is stored. Order
                    // matters for RollbackDigitEnabled. ConvertEnabledTypeAsync runs first and
                    // sets it from the E row. ConvertRollbackTypeAsync then sets it only for a
                    // scheme without an E row, so the E row's setting stands.
                    schemeResult.Left = (await ConvertLeftTypeAsync(scheme, oldRules)).Value;
                    schemeResult.Enabled = (await ConvertEnabledTypeAsync(scheme, oldRules)).Value;
                    schemeResult.Range = (await ConvertRangeTypeAsync(scheme, oldRules)).Value;
                    schemeResult.Rollback = (await ConvertRollbackTypeAsync(scheme, oldRules)).Value;
                    schemeResult.IgnoreWholeDollar = (await ConvertIgnoreWholeDollarAsync(scheme, oldRules)).Value;
                    schemeResult.MaximumRetail = (await ConvertMaximumRetailAsync(scheme, oldRules)).Value;
                    schemeResult.Increment = (await ConvertIncrementTypeAsync(scheme, oldRules)).Value;



                    // Persists edits to the tracked scheme entity, which are the E-row flags and
                    // the rollback flag. Rule rows were already saved by the converters' own
                    // contexts. EF Core writes only properties it sees as modified, so
                    // MaximumRetail saved by ConvertMaximumRetailAsync in another context is not
                    // overwritten here.
                    await context.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "❌ Failed to migrate rounding scheme {SchemeName}", schemeName);
                    // Clearing detaches everything this context tracks, so unsaved edits to the
                    // failed scheme are not written by the next scheme's SaveChangesAsync. The
                    // next iteration reloads its scheme from the database.
                    context.ChangeTracker.Clear();
                }
            }
            

            setSplashScreenState("Rounding scheme migration completed.");
            // Keeps the completion message on screen for 2.5 seconds before returning.
            await Task.Delay(2500);
            return Common.Models.Result<RoundingSchemeMigrationResult>.Success(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to migrate rounding schemes");
            return Common.Models.Result<RoundingSchemeMigrationResult>.Failure(ex);
        }
    }
    /// <summary>
    /// Loads a scheme by case-insensitive name, tracked by the caller's context, with every rule
    /// collection and the nested allowed values and endings. Creates the scheme when it is missing.
    /// </summary>
    private async Task<RoundingScheme> GetOrCreateFullTrackedSchemeAsync(string schemeName, AlveTroDbContext context)
    {
        // Always load fully for migration to avoid missing existing rules
        var scheme = await context.RoundingSchemes
            .Include(s => s.RightRules)
                .ThenInclude(r => r.AllowedValues)
            .Include(s => s.LeftRules)
                .ThenInclude(r => r.AllowedEndings)
            .Include(s => s.RollbackRules)
            .Include(s => s.RangeRules)
            .Include(s => s.IncrementRules)
            .Include(s => s.IgnoreWholeDollarRules)
            .FirstOrDefaultAsync(s => s.SchemeName != null && s.SchemeName.ToLower() == schemeName.ToLower());

        if (scheme != null)
            return scheme;

        scheme = new RoundingScheme { SchemeName = schemeName };
        context.RoundingSchemes.Add(scheme);
        // Converters write rules through other contexts that set only RoundingSchemeId. A new
        // scheme must therefore be saved here first, so the database assigns the ID those rules
        // refer to.
        await context.SaveChangesAsync(); // Save so we have ID for new rules
        return scheme;
    }


    /// <summary>
    /// Turns bucket-style right keys into contiguous price ranges. Each key not starting with "R|"
    /// is parsed as a decimal after dropping its first character, using the current culture, and
    /// keys that fail are ignored. Sorted by that number, each range runs from its own number to
    /// 0.01 below the next one, and the last ends at 99999.99. Example: keys X1, X5 and X10 give
    /// (1, 4.99), (5, 9.99) and (10, 99999.99).
    /// </summary>
    private List<(decimal From, decimal To, string Key)> ExpandRightLegacyKeys(List<LegacyRoundingRecord> records)
    {
        // First get all non-"R|x|y" records with valid numbers
        var numericRows = records
            .Where(r => !r.KeySettings.StartsWith("R|"))
            .Select(r => new
            {
                Key = r.KeySettings,
                Record = r,
                Number = decimal.TryParse(r.KeySettings[1..], out var val) ? val : (decimal?)null
            })
            .Where(x => x.Number.HasValue)
            .OrderBy(x => x.Number!.Value)
            .ToList();

        var expanded = new List<(decimal From, decimal To, string Key)>();

        // Each tuple keeps the original key so the caller can find the record again. Two keys with
        // the same number, such as X5 and Y5, give the first one the range (5, 4.99).
        for (int i = 0; i < numericRows.Count; i++)
        {
            var from = numericRows[i].Number!.Value;
            var to = (i + 1 < numericRows.Count)
                ? numericRows[i + 1].Number!.Value - 0.01m
                : 99999.99m; // final fallback

            expanded.Add((from, to, numericRows[i].Key));
        }

        return expanded;
    }
    /// <summary>
    /// Combines two key styles for left rules. "L|from|to" keys give explicit ranges, kept only
    /// when they have exactly three parts and both bounds parse. Every other key is bucketed as in
    /// ExpandRightLegacyKeys, and the two lists are merged and sorted by From without clipping one
    /// against the other. Example: L|0|10, B3999 and B4299 give (0, 10), (3999, 4298.99) and (4299,
    /// 99999.99).
    /// </summary>
    private List<(decimal From, decimal To, string Key)> ExpandLeftLegacyKeys(List<LegacyRoundingRecord> records)
    {
        var expanded = new List<(decimal From, decimal To, string Key)>();

        // 1. Handle L|from|to keys
        var leftPatternMatches = records
            .Where(r => r.KeySettings.StartsWith("L|"))
            .Select(r => new { Key = r.KeySettings, Parts = r.KeySettings.Split('|') })
            .Where(x => x.Parts.Length == 3 &&
                        decimal.TryParse(x.Parts[1], out _) &&
                        decimal.TryParse(x.Parts[2], out _))
            .Select(x => (
                From: decimal.Parse(x.Parts[1]),
                To: decimal.Parse(x.Parts[2]),
                Key: x.Key
            ))
            .ToList();

        expanded.AddRange(leftPatternMatches);

        // 2. Handle bucket pattern keys like B3999, B4299, B4599, B4799, etc.
        var numericRows = records
            .Where(r => !r.KeySettings.StartsWith("L|")) // avoid re-processing the L-pattern
            .Select(r => new
            {
                Key = r.KeySettings,
                Number = decimal.TryParse(r.KeySettings[1..], out var val) ? val : (decimal?)null
            })
            .Where(x => x.Number.HasValue)
            .OrderBy(x => x.Number!.Value)
            .ToList();

        // Same bucket rule as for right keys: up to 0.01 below the next number, and the last
        // bucket up to 99999.99.
        for (int i = 0; i < numericRows.Count; i++)
        {
            var from = numericRows[i].Number!.Value;
            var to = (i + 1 < numericRows.Count)
                ? numericRows[i + 1].Number!.Value - 0.01m
                : 99999.99m; // fallback max if it's the last

            expanded.Add((from, to, numericRows[i].Key));
        }

        // Item1 is the From value, so explicit and bucket ranges are interleaved by their start.
        return expanded.OrderBy(x => x.Item1).ToList();
    }
    /// <summary>
    /// Converts this scheme's right-type records in two passes, then removes stale rules. Bucket
    /// keys go through ExpandRightLegacyKeys, and "R|a|b" keys are read as explicit ranges. Each
    /// range with at least one parsable allowed value is upserted and remembered. Afterwards, every
    /// right rule of the scheme whose (FromValue, ToValue) pair was not produced is deleted. The
    /// returned count is the number of legacy records, not the number of rules saved.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertRightTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            // The scheme name is compared exactly, not case-insensitively as in the scheme lookup.
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.RightType)
                .ToList();

            // With no records the method returns before cleanup, so existing right rules of the
            // scheme stay as they are.
            if (oldRules.Count == 0)
            {
                logger.LogInformation("No RightType records found to convert for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            logger.LogInformation("Converting {Count} RightType records for scheme {Scheme}", oldRules.Count, scheme.SchemeName);

            var usedRanges = new HashSet<(decimal from, decimal to)>();
            //need to expand the keys
            var expandedRange = ExpandRightLegacyKeys(oldRules);

            foreach (var (from, to, key) in expandedRange)
            {

                // If two records share a key, both expanded entries read the value of the first
                // one.
                var record = oldRules.FirstOrDefault(x => x.KeySettings == key);
                if (record != null)
                {
                    var allowedValues = ParseRightValues(record.Value);
                    // A record whose values all fail to parse is skipped and its range is not
                    // marked used. Cleanup then deletes any existing rule with that range.
                    if (allowedValues.Count == 0) continue;

                    await SaveOrUpdateRightRuleAsync(scheme, from, to, allowedValues);
                    usedRanges.Add((from, to));
                }

            }


            var placeholderKeys = oldRules.Where(r => r.KeySettings.StartsWith("R|")).ToList();
            foreach (var record in placeholderKeys)
            {
                var parts = record.KeySettings.Split('|');
                // The variable named to receives parts[1] and from receives parts[2], and they are
                // passed in that order. So parts[1] becomes FromValue and parts[2] becomes
                // ToValue: "R|1|4.99" saves the range 1 to 4.99.
                if (parts.Length != 3 ||
                    !decimal.TryParse(parts[1], out var to) ||
                    !decimal.TryParse(parts[2], out var from))
                    continue;

                var allowedValues = ParseRightValues(record.Value);
                if (allowedValues.Count == 0) continue;

                await SaveOrUpdateRightRuleAsync(scheme, to, from, allowedValues);
                usedRanges.Add((to, from));
            }





            // The upserts above were saved by their own contexts, so this fresh query sees them.
            // All right rules of the scheme are loaded and filtered in memory against usedRanges.
            // Allowed values are included so they are tracked along with the rules removed.
            using var context = alveTroDbContextFactory.Create();

            // clean up existing rules not present in current pass
            var unusedRules = (await context.RoundingRightRules
                .Include(r => r.AllowedValues)
                .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId)
                .ToListAsync())
                .Where(r => !usedRanges.Contains((r.FromValue, r.ToValue)))
                .ToList();

            if (unusedRules.Count != 0)
            {
                context.RoundingRightRules.RemoveRange(unusedRules);
                await context.SaveChangesAsync();
            }

            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert RightType records for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }

    /// <summary>
    /// Upserts one right rule, matched by scheme ID and exact From and To, in its own context that
    /// is saved at once. An existing rule keeps its ID while its allowed values are cleared and
    /// replaced by the new list, so old and new values are never merged. The From, To and scheme
    /// assignments repeat the values the rule was matched on.
    /// </summary>
    private async Task SaveOrUpdateRightRuleAsync(
        RoundingScheme scheme,
        decimal from,
        decimal to,
        List<RoundingRightValue> allowedValues)
    {
        using var context = alveTroDbContextFactory.Create();

        var existing = await context.RoundingRightRules
            .Include(r => r.AllowedValues)
            .FirstOrDefaultAsync(r => r.RoundingSchemeId == scheme.RoundingSchemeId &&
                                      r.FromValue == from &&
                                      r.ToValue == to);

        if (existing is not null)
        {
            existing.FromValue = from;
            existing.ToValue = to;
            existing.RoundingSchemeId = scheme.RoundingSchemeId;
            existing.AllowedValues.Clear();
            foreach (var value in allowedValues)
                existing.AllowedValues.Add(value);
        }
        else
        {
            var newRule = new RoundingRightRule
            {
                RoundingSchemeId = scheme.RoundingSchemeId,
                FromValue = from,
                ToValue = to,
                AllowedValues = allowedValues
            };
            context.RoundingRightRules.Add(newRule);
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Splits on '|', drops empty pieces and anything that does not parse as a decimal in the
    /// current culture. "0.99|x||0.49" gives [0.99, 0.49]. An empty string gives an empty list,
    /// which callers skip.
    /// </summary>
    private List<RoundingRightValue> ParseRightValues(string value)
    {
        return value
            .Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(v =>
            {
                if (!decimal.TryParse(v, out var parsed))
                    return null;

                return new RoundingRightValue
                {
                    AllowedValue = parsed
                };
            })
            .Where(x => x is not null)
            .ToList()!;
    }
    /// <summary>
    /// Left counterpart of ConvertRightTypeAsync. Both "L|from|to" and bucket keys go through
    /// ExpandLeftLegacyKeys, there is no separate explicit-key pass, and allowed endings are
    /// integers. With no records the method logs a warning and leaves existing left rules in place.
    /// Otherwise each range with parsable endings is upserted, and left rules whose range was not
    /// produced are deleted afterwards.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertLeftTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.LeftType)
                .ToList();

            if (oldRules.Count == 0)
            {
                logger.LogWarning("No LeftType records found to convert for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }
            if (scheme.SchemeName == "Sybefen 2012")
            {
                Console.WriteLine();
            }
            logger.LogInformation("Converting {Count} LeftType records for scheme {Scheme}", oldRules.Count, scheme.SchemeName);

            var usedRanges = new HashSet<(decimal from, decimal to)>();

            //need to expand the keys
            var expandedRange = ExpandLeftLegacyKeys(oldRules);

            foreach (var (from, to, key) in expandedRange)
            {

                var record = oldRules.FirstOrDefault(x => x.KeySettings == key);
                if (record != null)
                {
                    // Ranges whose endings all fail to parse are skipped, not marked used, and so
                    // removed by the cleanup below if they already exist.
                    var allowedValues = ParseLeftValues(record.Value);
                    if (allowedValues.Count == 0) continue;

                    await SaveOrUpdateLeftRuleAsync(scheme, from, to, allowedValues);
                    usedRanges.Add((from, to));
                }

            }


            // Fresh context after the per-rule upserts; endings are included so they are tracked
            // with the left rules being removed.
            using var context = alveTroDbContextFactory.Create();
            // Clean up rules that are not in the oldRules list
            var unusedRules = (await context.RoundingLeftRules
                .Include(r => r.AllowedEndings)
                .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId)
                .ToListAsync())
                .Where(r => !usedRanges.Contains((r.FromValue, r.ToValue)))
                .ToList();

            if (unusedRules.Count != 0)
            {
                context.RoundingLeftRules.RemoveRange(unusedRules);
                await context.SaveChangesAsync();
            }

            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert LeftType records for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }
    /// <summary>
    /// Same splitting as ParseRightValues but with int.TryParse, so "9|5|0.95" gives [9, 5]; "0.95"
    /// does not parse as an integer and is dropped.
    /// </summary>
    private List<RoundingLeftValue> ParseLeftValues(string value)
    {
        return value
            .Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(v =>
            {
                if (!int.TryParse(v, out var parsed))
                    return null;

                return new RoundingLeftValue
                {
                    AllowedEnding = parsed
                };
            })
            .Where(x => x is not null)
            .ToList()!;
    }
    /// <summary>
    /// Upserts one left rule by scheme ID and exact From and To in its own context, replacing all
    /// allowed endings of an existing rule with the new list.
    /// </summary>
    private async Task SaveOrUpdateLeftRuleAsync(
    RoundingScheme scheme,
    decimal from,
    decimal to,
    List<RoundingLeftValue> allowedValues)
    {
        using var context = alveTroDbContextFactory.Create();

        var existing = await context.RoundingLeftRules
            .Include(r => r.AllowedEndings)
            .FirstOrDefaultAsync(r => r.RoundingSchemeId == scheme.RoundingSchemeId &&
                                      r.FromValue == from &&
                                      r.ToValue == to);

        if (existing is not null)
        {
            existing.FromValue = from;
            existing.ToValue = to;
            existing.RoundingSchemeId = scheme.RoundingSchemeId;
            existing.AllowedEndings.Clear();
            foreach (var value in allowedValues)
                existing.AllowedEndings.Add(value);
        }
        else
        {
            var newRule = new RoundingLeftRule
            {
                RoundingSchemeId = scheme.RoundingSchemeId,
                FromValue = from,
                ToValue = to,
                AllowedEndings = allowedValues
            };
            context.RoundingLeftRules.Add(newRule);
        }

        await context.SaveChangesAsync();
    }
    /// <summary>
    /// Reduces the scheme's rollback records to one digit and one rule covering 0.00 to 99999.99.
    /// Keys "B|a|b" take the digit from the third part, and other keys starting with 'B' take it
    /// from the record's Value. Records are read in order and the last valid one wins: "B|0|9"
    /// followed by a B key with Value "5" yields 5. A "B|" key whose third part does not parse is
    /// skipped rather than falling back to its Value.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertRollbackTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.RollBackType)
                .ToList();

            if (oldRules.Count == 0)
            {
                logger.LogWarning("No RollbackType records found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            using var context = alveTroDbContextFactory.Create();

            decimal? rollbackDigit = null;

            foreach (var record in oldRules)
            {
                if (record.KeySettings.StartsWith("B|"))
                {
                    var parts = record.KeySettings.Split('|');
                    if (parts.Length == 3 && decimal.TryParse(parts[2], out var parsedDigit))
                    {
                        rollbackDigit = parsedDigit;
                    }
                }
                else if (record.KeySettings.StartsWith('B') && decimal.TryParse(record.Value, out var fallback))
                {
                    rollbackDigit = fallback;
                }
            }

            // No usable digit: a warning, success with 0, and existing rollback rules are left
            // untouched.
            if (rollbackDigit == null)
            {
                logger.LogWarning("⚠️ No valid rollback digit found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            var existing = await context.RoundingRollbackRules
                                    .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId).ToListAsync();

            // All existing rollback rules of the scheme are deleted and saved before the new one
            // is added, so the scheme ends with one rollback rule however many legacy records
            // there were.
            if (existing.Count > 0)
            {
                context.RoundingRollbackRules.RemoveRange(existing);
                await context.SaveChangesAsync();
            }
            var newRule = new RoundingRollbackRule
            {
                RoundingSchemeId = scheme.RoundingSchemeId,
                FromValue = 0.00m,
                ToValue = 99999.99m,
                RollbackValue = rollbackDigit.Value
            };

            context.RoundingRollbackRules.Add(newRule);
            // This is set on the scheme tracked by the caller's context. It is persisted by the
            // caller's save, not by this context. A scheme with an E row keeps the rollback flag
            // that row gave it, so the rules only turn rollback on for a scheme without one.
            if (!allRecords.Any(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.EnabledType))
            {
                scheme.RollbackDigitEnabled = true;
            }
            // Saves the new rule in this context; the flag set above waits for the caller's save.
            await context.SaveChangesAsync();

            logger.LogInformation("✅ Added new rollback rule for scheme {Scheme} with rollback digit {Digit}", scheme.SchemeName, rollbackDigit.Value);

            // Returns the number of legacy records read, although only one rule is written.
            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert RollbackType rules for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }

    /// <summary>
    /// Range ("D") records map a cost range to a target retail. The key "X|from|to" gives the
    /// bounds and Value the retail, so key "D|1|1.99" with Value "2.49" becomes FromCost 1, ToCost
    /// 1.99, TargetRetail 2.49. A record with a bad key or value is logged and skipped, leaves its
    /// range unmarked, and any existing rule with that range is deleted in cleanup. Zero records
    /// return early and keep existing range rules.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertRangeTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.RoundingRangeType)
                .ToList();

            if (oldRules.Count == 0)
            {
                logger.LogWarning("No RangeType (D) records found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            logger.LogInformation("Converting {Count} RangeType records for scheme {Scheme}", oldRules.Count, scheme.SchemeName);

            var usedRanges = new HashSet<(decimal from, decimal to)>();

            foreach (var record in oldRules)
            {
                var parts = record.KeySettings.Split('|');
                if (parts.Length != 3 ||
                    !decimal.TryParse(parts[1], out var from) ||
                    !decimal.TryParse(parts[2], out var to))
                {
                    logger.LogWarning("Invalid D key format: {Key}", record.KeySettings);
                    continue;
                }

                if (!decimal.TryParse(record.Value, out var retail))
                {
                    logger.LogWarning("Invalid retail value for key {Key}: {Value}", record.KeySettings, record.Value);
                    continue;
                }

                await SaveOrUpdateRangeRuleAsync(scheme, from, to, retail);
                usedRanges.Add((from, to));
                logger.LogInformation("✅ Saved Range rule: {From}-{To} → {Retail}", from, to, retail);
            }

            // Cleanup any range rules not in this conversion batch

            using var context = alveTroDbContextFactory.Create();

            // Filtered in memory by comparing FromCost and ToCost with each used pair.
            var unusedRules = (await context.RoundingRangeRules
                .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId)
                .ToListAsync())
                .Where(r => !usedRanges.Any(u => u.from == r.FromCost && u.to == r.ToCost))
                .ToList();


            if (unusedRules.Count != 0)
            {
                context.RoundingRangeRules.RemoveRange(unusedRules);
                await context.SaveChangesAsync();
            }

            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert RangeType records for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }
    /// <summary>
    /// Upserts by scheme ID and exact FromCost and ToCost in its own context; for an existing rule
    /// only TargetRetail changes.
    /// </summary>
    private async Task SaveOrUpdateRangeRuleAsync(
        RoundingScheme scheme,
        decimal from,
        decimal to,
        decimal retail)
    {
        using var context = alveTroDbContextFactory.Create();

        var existing = await context.RoundingRangeRules
            .FirstOrDefaultAsync(r => r.RoundingSchemeId == scheme.RoundingSchemeId &&
                                      r.FromCost == from &&
                                      r.ToCost == to);

        if (existing is not null)
        {
            existing.TargetRetail = retail;
        }
        else
        {
            var newRule = new RoundingRangeRule
            {
                RoundingSchemeId = scheme.RoundingSchemeId,
                FromCost = from,
                ToCost = to,
                TargetRetail = retail
            };
            context.RoundingRangeRules.Add(newRule);
        }

        await context.SaveChangesAsync();
    }
    /// <summary>
    /// Reads the first E record, whose Value has the shape "rollback|range|index[|roundEvery]", for
    /// example "True|False|2|True". bool.TryParse accepts True or False in any case but not 1 or 0.
    /// Fewer than three parts or any failed parse gives a warning and success 0, and the scheme is
    /// left unchanged. The optional fourth part sets RoundEveryEnabled only when it parses;
    /// otherwise the current value is kept.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertEnabledTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var record = allRecords.FirstOrDefault(x =>
                x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.EnabledType);

            if (record == null)
            {
                logger.LogWarning("No EnabledType (E) record found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            var parts = record.Value.Split('|');
            if (parts.Length < 3 ||
                !bool.TryParse(parts[0], out var rollbackEnabled) ||
                !bool.TryParse(parts[1], out var rangeEnabled) ||
                !int.TryParse(parts[2], out var integerIndex))
            {
                logger.LogWarning("Invalid EnabledType value for scheme {Scheme}: {Value}", scheme.SchemeName, record.Value);
                return Common.Models.Result<int>.Success(0);
            }

            // These writes go to the scheme tracked by the caller's context, and the caller's
            // SaveChangesAsync after all converters persists them.
            scheme.RollbackDigitEnabled = rollbackEnabled;
            scheme.RangeRoundingEnabled = rangeEnabled;
            scheme.IntegerRoundingSelectedIndex = integerIndex;

            if (parts.Length > 3 && bool.TryParse(parts[3], out var roundEvery))
            {
                scheme.RoundEveryEnabled = roundEvery;
            }

            using var context = alveTroDbContextFactory.Create();
            // This context is separate from the one tracking the scheme, so the flag values above
            // do not depend on this save.
            await context.SaveChangesAsync();
            logger.LogInformation("✅ Updated Enabled settings on scheme {Scheme}", scheme.SchemeName);

            // Returns 1, meaning one E record was applied.
            return Common.Models.Result<int>.Success(1);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert EnabledType values for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }
    /// <summary>
    /// Converts ignore-whole-dollar ("W") records, each key "X|from|to" giving a range with no
    /// other data. Unlike the other rule converters, one context handles lookups, adds and cleanup,
    /// with a single save at the end. An existing rule with the same range is left as is and only
    /// marked used. A key that fails to parse is logged and skipped, so a matching existing rule is
    /// deleted.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertIgnoreWholeDollarAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.IgnoreWholeDollars)
                .ToList();

            if (oldRules.Count == 0)
            {
                logger.LogWarning("No IgnoreWholeDollar (W) records found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            logger.LogInformation("Converting {Count} IgnoreWholeDollar records for scheme {Scheme}", oldRules.Count, scheme.SchemeName);

            var used = new HashSet<(decimal from, decimal to)>();

            using var context = alveTroDbContextFactory.Create();

            foreach (var record in oldRules)
            {
                var parts = record.KeySettings.Split('|');

                if (parts.Length != 3 ||
                    !decimal.TryParse(parts[1], out var from) ||
                    !decimal.TryParse(parts[2], out var to))
                {
                    logger.LogWarning("Invalid IgnoreWholeDollar key format: {Key}", record.KeySettings);
                    continue;
                }

                var existing = await context.RoundingIgnoreWholeDollarRules
                    .FirstOrDefaultAsync(r => r.RoundingSchemeId == scheme.RoundingSchemeId &&
                                              r.FromValue == from &&
                                              r.ToValue == to);

                if (existing == null)
                {
                    var newRule = new RoundingIgnoreWholeDollarRule
                    {
                        RoundingSchemeId = scheme.RoundingSchemeId,
                        FromValue = from,
                        ToValue = to,
                    };

                    context.RoundingIgnoreWholeDollarRules.Add(newRule);
                }

                used.Add((from, to));
                logger.LogInformation("✅ Saved IgnoreWholeDollar rule: {From}-{To}", from, to);
            }

            // cleanup
            var toRemove = (await context.RoundingIgnoreWholeDollarRules
                .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId)
                .ToListAsync())
                .Where(r => !used.Contains((r.FromValue, r.ToValue) ))
                .ToList();

            if (toRemove.Count != 0)
            {
                context.RoundingIgnoreWholeDollarRules.RemoveRange(toRemove);
            }

            await context.SaveChangesAsync();

            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert IgnoreWholeDollar rules for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }

    /// <summary>
    /// Applies the first M record's Value as the scheme's MaximumRetail. A missing record, an
    /// unparsable value, or a scheme missing from the database each give a warning and success 0.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertMaximumRetailAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var record = allRecords.FirstOrDefault(x =>
                x.SchemeName == scheme.SchemeName &&
                x.RoundingType == RoundingType.MaximumRetail);

            if (record == null)
            {
                logger.LogWarning("No MaximumRetail (M) record found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            if (!decimal.TryParse(record.Value, out var maxRetail))
            {
                logger.LogWarning("Invalid MaximumRetail value for scheme {Scheme}: {Value}", scheme.SchemeName, record.Value);
                return Common.Models.Result<int>.Success(0);
            }

            using var context = alveTroDbContextFactory.Create();
            // Loaded by ID into this context instead of using the tracked scheme, so this save
            // writes MaximumRetail directly. The caller's tracked copy keeps its earlier value in
            // memory.
            var schemeEntity = await context.RoundingSchemes
                .FirstOrDefaultAsync(s => s.RoundingSchemeId == scheme.RoundingSchemeId);

            if (schemeEntity == null)
            {
                logger.LogWarning("Rounding scheme not found in DB during MaximumRetail update: {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            schemeEntity.MaximumRetail = maxRetail;

            await context.SaveChangesAsync();
            logger.LogInformation("✅ Set MaximumRetail on scheme {Scheme}: {MaxRetail}", scheme.SchemeName, maxRetail);

            return Common.Models.Result<int>.Success(1);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert MaximumRetail value for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }
    /// <summary>
    /// Converts increment records into rules with a range and a step. "I|from|to" keys give
    /// explicit ranges. Any other key is parsed after its first character as a single point with
    /// From equal to To, so "X2.50" gives (2.50, 2.50). Value is the increment. Bad keys or values
    /// are logged and skipped, and increment rules whose range was not produced are deleted
    /// afterwards.
    /// </summary>
    private async Task<Common.Models.Result<int>> ConvertIncrementTypeAsync(RoundingScheme scheme, List<LegacyRoundingRecord> allRecords)
    {
        try
        {
            var oldRules = allRecords
                .Where(x => x.SchemeName == scheme.SchemeName && x.RoundingType == RoundingType.Increment)
                .ToList();

            if (oldRules.Count == 0)
            {
                logger.LogWarning("No IncrementType records found for scheme {Scheme}", scheme.SchemeName);
                return Common.Models.Result<int>.Success(0);
            }

            logger.LogInformation("Converting {Count} IncrementType records for scheme {Scheme}", oldRules.Count, scheme.SchemeName);

            var usedRanges = new HashSet<(decimal from, decimal to)>();

            foreach (var record in oldRules)
            {


                decimal from, to;

                if (record.KeySettings.StartsWith("I|"))
                {
                    var parts = record.KeySettings.Split('|');
                    if (parts.Length != 3 ||
                        !decimal.TryParse(parts[1], out from) ||
                        !decimal.TryParse(parts[2], out to))
                    {
                        logger.LogWarning("Invalid IncrementType key format: {Key}", record.KeySettings);
                        continue;
                    }
                }
                else
                {
                    // A one-character key leaves an empty string, which does not parse and is
                    // skipped.
                    if (!decimal.TryParse(record.KeySettings[1..], out from))
                    {
                        logger.LogWarning("Invalid IncrementType legacy key: {Key}", record.KeySettings);
                        continue;
                    }
                    to = from;
                }

                if (!decimal.TryParse(record.Value, out var increment))
                {
                    logger.LogWarning("Invalid Increment value: {Value}", record.Value);
                    continue;
                }

                await SaveOrUpdateIncrementRuleAsync(scheme, from, to, increment);
                usedRanges.Add((from, to));
            }

            // Clean up unused rules
            using var context = alveTroDbContextFactory.Create();
            // Loads all increment rules of the scheme and keeps in memory those whose From and To
            // match no used pair, then deletes them.
            var unusedRules = (await context.RoundingIncrementRules
                .Where(r => r.RoundingSchemeId == scheme.RoundingSchemeId)
                .ToListAsync())
                .Where(r => !usedRanges.Any(u => u.from == r.FromValue && u.to == r.ToValue))
                .ToList();

            if (unusedRules.Count != 0)
            {
                context.RoundingIncrementRules.RemoveRange(unusedRules);
                await context.SaveChangesAsync();
            }

            return Common.Models.Result<int>.Success(oldRules.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to convert IncrementType records for scheme {Scheme}", scheme.SchemeName);
            return Common.Models.Result<int>.Failure(ex);
        }
    }
    /// <summary>
    /// Upserts one increment rule by scheme ID and exact From and To in its own context; for an
    /// existing rule only Increment changes.
    /// </summary>
    private async Task SaveOrUpdateIncrementRuleAsync(
        RoundingScheme scheme,
        decimal from,
        decimal to,
        decimal increment)
    {
        using var context = alveTroDbContextFactory.Create();

        var existing = await context.RoundingIncrementRules
            .FirstOrDefaultAsync(r =>
                r.RoundingSchemeId == scheme.RoundingSchemeId &&
                r.FromValue == from &&
                r.ToValue == to);

        if (existing is not null)
        {
            existing.Increment = increment;
        }
        else
        {
            var newRule = new RoundingIncrementRule
            {
                RoundingSchemeId = scheme.RoundingSchemeId,
                FromValue = from,
                ToValue = to,
                Increment = increment
            };
            context.RoundingIncrementRules.Add(newRule);
        }

        await context.SaveChangesAsync();
    }




}
