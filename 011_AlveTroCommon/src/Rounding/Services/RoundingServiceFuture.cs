/*
 * Loads rounding schemes from the database, holds one active scheme, and applies it to retail
 * values through a chain of rounding steps. InitializeRoundingServiceAsync loads the scheme list
 * and runs the legacy migration when none exist. It then picks the active scheme from the global
 * config, a known scheme, or the first scheme in the list. LoadSchemeAsync fetches the chosen
 * scheme with all its rules into the shared _activeScheme. Until that happens, TryApplyRounding
 * returns false and GenerateRoundingDetails throws.
 */
using System;
using AlveTro.Data.Entities.Models;
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using AlveTro.Common.Services;
using AlveTro.Common.Rounding;
using Dapper;
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Rounding.Services
{
    public class RoundingServiceFuture : IRoundingServiceFuture
    {
        private readonly List<IRoundingStep> _steps;
        private readonly IServiceProvider serviceProvider;
        private List<RoundingScheme> _schemeList = [];
        private RoundingScheme? _activeScheme = null;
        private readonly ILogger<RoundingServiceFuture> _logger;
        private readonly RoundingSchemeDataService _roundingSchemeDataService;


        /// <summary>
        /// Null until LoadSchemeAsync succeeds.
        /// </summary>
        public string? ActiveSchemeName => _activeScheme?.SchemeName;
        public event EventHandler<string>? ActiveSchemeChanged;

        // ActiveSchemeListChanged passes the list of scheme names
        public event EventHandler<List<string>>? ActiveSchemeListChanged;

        private async Task<string> GetActiveRoundingSchemeNameAsync(string _connectionString)
        {
            using var conn = new SqlConnection(_connectionString);
            {
                await conn.OpenAsync();
                try
                {
                    // Dapper returns null here when no config row matches, which later falls
                    // through to the fallback choices.
                    var scheme = await conn.ExecuteScalarAsync<string>(
                        "SELECT TOP 1 [Value] FROM GlobalFileConfig WHERE Section = 'ROUNDING' AND [Key] = 'ActiveScheme'"
                    );
                    return scheme;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Failed to load default rounding scheme name");
                    // The error is logged and rethrown, so a failed config read aborts
                    // initialisation. Failures in OpenAsync above happen outside this try and are
                    // not logged here.
                    throw;
                }
            };
        }

        /// <summary>
        /// Loads schemes and initializes active scheme from the global config (GlobalFileConfig)
        /// falling back to a known scheme or the first available scheme.
        /// </summary>
        /// <param name="setSplashScreenState">Callback to update UI splash state.</param>
        /// <param name="setSplashScreenProgress">Callback to update UI splash progress.</param>
        public async Task InitializeRoundingServiceAsync(Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress, string activeConnectionString)
        {

            // False means the table has no schemes, which triggers the legacy migration and one
            // reload. If the migration fails, the list stays empty and the method returns below
            // without choosing a scheme.
            var loaded = await LoadSchemeListAsync();
            if (!loaded)
            {
                var migrationDone = (await _roundingSchemeDataService.MigrateOldRoundingSchemesAsync(setSplashScreenState, setSplashScreenProgress)).IsSuccess;
                if (migrationDone)
                {
                    await LoadSchemeListAsync();
                }
            }

            // An already active scheme is kept, so calling this again does not replace a scheme
            // chosen earlier.
            if (_activeScheme == null)
            {
                if (_schemeList == null || _schemeList.Count == 0) return;

                string activeSchemeName = await GetActiveRoundingSchemeNameAsync(activeConnectionString);

                // The name match ignores case through ToUpper. A null config name matches nothing
                // and falls through to the known scheme, then to the first scheme.
                var scheme = _schemeList.FirstOrDefault(x =>
                    x.SchemeName != null &&
                    x.SchemeName.ToUpper() == activeSchemeName?.ToUpper());

                if (scheme is null)
                {
                    scheme = _schemeList.FirstOrDefault(x => x.KnownRoundingScheme);
                    if (scheme is null)
                    {
                        scheme = _schemeList.FirstOrDefault();
                    }
                }

                if (scheme is not null)
                {
                    setSplashScreenState.Invoke($"Loading rounding scheme: {scheme.SchemeName}");
                    setSplashScreenProgress.Invoke(0, 100);

                    // The scheme is reloaded by name because list entries come without their rule
                    // collections.
                    await LoadSchemeAsync(scheme.SchemeName);

                    setSplashScreenProgress.Invoke(100, 100);
                    _logger.LogInformation("Loaded rounding scheme: {SchemeName}", scheme.SchemeName);
                }
                else
                {
                    _logger.LogWarning("No active rounding scheme loaded.");
                }
            }
        }
        public RoundingServiceFuture(ILogger<RoundingServiceFuture> logger, IServiceProvider serviceProvider, IEnumerable<IRoundingStep> steps, RoundingSchemeDataService roundingSchemeDataService)
        {
            _roundingSchemeDataService = roundingSchemeDataService;
            _logger = logger;
            this.serviceProvider = serviceProvider;
            // Steps are sorted once by the integer value of their Type. This is the order
            // TryApplyRounding applies them.
            _steps = steps.OrderBy(s => (int)s.Type).ToList();
        }

        private AlveTroDbContext CreateDbContext()
        {
            // The factory is resolved from the provider on each call, and callers dispose the
            // context they receive.
            var mfactory = serviceProvider.GetRequiredService<AlveTroDbContextFactory>();
            return mfactory.Create();
        }
        public async Task<bool> LoadSchemeListAsync()
        {

            try
            {
                using (var context = CreateDbContext())
                {
                    // Only scheme rows are read, without rules. The field is replaced even when
                    // the result is empty.
                    _schemeList = await context.RoundingSchemes.ToListAsync();
                    if (_schemeList == null || _schemeList.Count == 0)
                        return false;
                    // Subscribers get scheme names only, and only when at least one scheme exists.
                    ActiveSchemeListChanged?.Invoke(this, _schemeList?.Select(x => x.SchemeName).ToList() ?? new List<string>());

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Failed to load rounding scheme list: {Message}", ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Loads the scheme by name and updates ActiveScheme, then raises ActiveSchemeChanged.
        /// Returns true if the scheme was found & loaded; otherwise false.
        /// </summary>
        public async Task<bool> LoadSchemeAsync(string? schemeName)
        {
            // A null or empty name returns false without touching the database.
            if (string.IsNullOrEmpty(schemeName))
                return false;


            using var context = CreateDbContext();

            var scheme = await context.RoundingSchemes
                .Include(s => s.RightRules)
                    .ThenInclude(r => r.AllowedValues)
                .Include(s => s.LeftRules)
                    .ThenInclude(r => r.AllowedEndings)
                .Include(s => s.RollbackRules)
                .Include(s => s.RangeRules)
                .Include(s => s.IncrementRules)
                .Include(s => s.IgnoreWholeDollarRules)
                .FirstOrDefaultAsync(s => s.SchemeName != null &&
                                          s.SchemeName.ToLower() == schemeName.ToLower());

            if (scheme is null)
                return false;

            // Fixing an old issue: the lowest right rule must start at .01
            var minRightRule = scheme.RightRules?.OrderBy(r => r.FromValue).FirstOrDefault();
            // With rules ordered by FromValue, a lowest rule starting at 0.05 is moved to 0.01 and
            // saved through the tracked entity. A start at or below 0.01 is left unchanged.
            if (minRightRule is not null && minRightRule.FromValue > .01M)
            {
                minRightRule.FromValue = .01M;
                await context.SaveChangesAsync();
            }

            // The field is set before the event so handlers see the new ActiveSchemeName. The
            // event carries the requested name in the caller's casing.
            _activeScheme = scheme;
            // Notify subscribers that the active scheme changed
            ActiveSchemeChanged?.Invoke(this, schemeName);
            return true;
        }


        /// <summary>
        /// Feeds each step the previous step's output. Returns the final value, the farthest next
        /// value any step reports, and a trace of only the steps that changed the value.
        /// </summary>
        public bool TryApplyRounding(decimal initialRetailValue, out decimal roundedValue, out decimal nextValue, out List<RoundingTraceStep> trace)
        {
            trace = new();
            roundedValue = initialRetailValue;
            // Default to next possible file value
            nextValue = initialRetailValue + 0.01M;

            if (_activeScheme == null)
                return false;

            foreach (var step in _steps)
            {
                _logger.LogDebug("{steptype}",step.Type);

                var before = roundedValue;
                var after = step.Apply(roundedValue, _activeScheme, out var nextCandidate);
                if (after != before)
                {
                    trace.Add(new RoundingTraceStep(step.Type, before, after));
                }

                // Track farthest nextValue
                if (nextCandidate > nextValue)
                    nextValue = nextCandidate;


                // An output of 0 or below is treated as no result, and the value carries on
                // unchanged. Such an output is still traced when it differs from the input.
                if (after > 0)
                    roundedValue = after;
            }

            return true;
        }

        /// <summary>
        /// Generates the rounding table for the active scheme up to maxValue.
        /// </summary>
        public List<RoundingPoint> GenerateRoundingDetails(decimal maxValue)
        {
            if (_activeScheme == null)
                throw new InvalidOperationException("No active rounding scheme loaded.");
            try
            {
                var table = new List<RoundingPoint>();

                for (decimal cost = .01M; cost <= maxValue;)
                {
                    if (TryApplyRounding(cost, out var rounded, out var nextFileValue, out List<RoundingTraceStep> trace))
                    {
                        // When rounding drops below the cost, no row is added. Instead the earlier
                        // row whose ToValue equals the rounded value is stretched to the trace's
                        // highest output. If no such row exists, the range is simply skipped.
                        if (rounded < cost) // if I messed something up
                        {
                            var maxToValue = trace.Max(x => x.Output);
                            var tooSmall = table.FirstOrDefault(x => x.ToValue == rounded);
                            if (tooSmall != null)
                            {
                                tooSmall.ToValue = maxToValue;
                                tooSmall.SetToValue = rounded;
                            }
                        }
                        else
                        {
                            table.Add(new RoundingPoint
                            {
                                FromValue = cost,
                                ToValue = nextFileValue - 0.01M,
                                SetToValue = rounded,
                                RoundingSchemeId = _activeScheme.RoundingSchemeId
                            });
                        }
                        // nextFileValue is at least cost + 0.01, because TryApplyRounding only
                        // raises it from that default, so the loop always advances.
                        cost = nextFileValue;
                    }
                    else
                    {
                       _logger.LogWarning("❌ No active rounding scheme loaded.");
                        cost += 0.01M;
                    }
                }
                return table;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting rounding details: {Message}", ex.Message);
            }

            List<RoundingPoint> tableD = [];
            return tableD;
        }
    }
}
