/*
 * Installs, updates and removes shared pricing strategies by writing them as STRATEGIES rows in
 * the global file config store. Each install also gets a JSON provenance row under the
 * SHAREDSTRATEGY section, named after the local strategy. That row alone marks a strategy as
 * shared: GetOriginAsync reads it, and UpdateAsync and RemoveAsync refuse any name without one. An
 * install runs in this order: check for steps, check the name is free, round-trip each step
 * through the parser, warn about view columns, copy any missing rounding schemes, write the
 * placeholder, step and system rows, then write provenance, register the strategy and trigger a
 * backup. An update validates the new steps, removes the old install, then installs again under
 * the same name.
 */
using AlveTro.Common.Constants;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.SharedStrategy;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using AlveTro.Helper;
using Newtonsoft.Json;

namespace AlveTro.Services.SharedStrategies;

public class SharedStrategyInstallService : ISharedStrategyInstallService
{
    /// <summary>
    /// Provenance lives in the row with Section = ProvenanceSection, Name = local strategy name,
    /// Key = ProvenanceKey, and its value is a serialized SharedStrategyOrigin.
    /// </summary>
    public const string ProvenanceSection = "SHAREDSTRATEGY";
    public const string ProvenanceKey = "Origin";

    private readonly ILogger<SharedStrategyInstallService> _logger;
    private readonly DatabaseService _databaseService;
    private readonly IGlobalFileConfigService _globalFileConfigService;
    private readonly IPricingStrategyService _pricingStrategyService;
    private readonly IRoundingSchemeService _roundingSchemeService;
    /// <summary>
    /// Parses a rule text into an object whose GetRuleText regenerates the text; only ValidateSteps
    /// uses it.
    /// </summary>
    private readonly InstructionSetFactoryDelegate _instructionSetFactory;
    private readonly IAutoStrategyBackupService _autoStrategyBackupService;

    // Operands that name view columns, which must exist in the active column
    // view (SETTINGS/VIEWS/GRIDCOLUMNSVIEW) — the install service warns when
    // a referenced operand is missing.
    private static readonly string[] ViewDependentOperands =
    {
        "Comp1","Comp2","Comp3","Comp4","Comp5",
        "Sybefen_MSURetail"
    };

    public SharedStrategyInstallService(
        ILogger<SharedStrategyInstallService> logger,
        DatabaseService databaseService,
        IGlobalFileConfigService globalFileConfigService,
        IPricingStrategyService pricingStrategyService,
        IRoundingSchemeService roundingSchemeService,
        InstructionSetFactoryDelegate instructionSetFactory,
        IAutoStrategyBackupService autoStrategyBackupService)
    {
        _logger = logger;
        _databaseService = databaseService;
        _globalFileConfigService = globalFileConfigService;
        _pricingStrategyService = pricingStrategyService;
        _roundingSchemeService = roundingSchemeService;
        _instructionSetFactory = instructionSetFactory;
        _autoStrategyBackupService = autoStrategyBackupService;
    }

    public async Task<SharedStrategyOrigin?> GetOriginAsync(string strategyName)
    {
        var row = await _globalFileConfigService.GetGlobalFileConfigAsync(ProvenanceSection, strategyName, ProvenanceKey);
        // A missing row and a blank value both mean "not shared".
        if (row is null || string.IsNullOrWhiteSpace(row.Value)) return null;
        try
        {
            return JsonConvert.DeserializeObject<SharedStrategyOrigin>(row.Value);
        }
        catch (Exception ex)
        {
            // A corrupt provenance value is logged and treated as absent, so IsSharedStrategyAsync
            // returns false and UpdateAsync and RemoveAsync refuse the name.
            _logger.LogWarning(ex, "Unreadable shared-strategy provenance for {Strategy}", strategyName);
            return null;
        }
    }

    public async Task<Dictionary<string, SharedStrategyOrigin>> GetInstalledOriginsAsync()
    {
        var rows = await _globalFileConfigService.GetGlobalFileConfigListAsync(ProvenanceSection, "", "");
        // Names are matched case-insensitively, so rows "Summer" and "SUMMER" collapse into one
        // entry, and the one read later wins.
        var result = new Dictionary<string, SharedStrategyOrigin>(StringComparer.OrdinalIgnoreCase);
        // The key test uses ==, which is ordinal and case-sensitive, so only keys spelled exactly
        // "Origin" are read.
        foreach (var row in rows.Where(r => r.Key == ProvenanceKey))
        {
            try
            {
                var origin = JsonConvert.DeserializeObject<SharedStrategyOrigin>(row.Value);
                // JSON that deserializes to null, such as the literal null, is skipped without a
                // warning.
                if (origin != null) result[row.Name] = origin;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Skipping unreadable shared-strategy provenance for {Strategy}", row.Name);
            }
        }
        return result;
    }

    public async Task<bool> IsSharedStrategyAsync(string strategyName)
    {
        return await GetOriginAsync(strategyName) is not null;
    }

    public async Task<Result<SharedStrategyInstallResult>> InstallAsync(SharedStrategyDefinition definition, string? localNameOverride = null)
    {
        // Only the override is trimmed: "  Summer " becomes "Summer", while definition.Name is
        // used exactly as given.
        var localName = string.IsNullOrWhiteSpace(localNameOverride) ? definition.Name : localNameOverride.Trim();
        try
        {
            // ValidateSteps repeats this check; UpdateAsync depends on that copy because it
            // validates before calling here.
            if (definition.Steps.Count == 0)
            {
                return Result<SharedStrategyInstallResult>.Failure("The shared strategy has no steps.");
            }

            await _pricingStrategyService.EnsureInitializedAsync();
            if (await _pricingStrategyService.StrategyExistsAsync(localName))
            {
                return Result<SharedStrategyInstallResult>.Failure($"A strategy named '{localName}' already exists. Choose a different local name.");
            }

            // Warnings gathered here go back to the caller but never fail the install.
            var result = new SharedStrategyInstallResult { LocalStrategyName = localName };

            // Every step must survive a round trip through the parser before
            // anything is written.
            var invalid = ValidateSteps(definition);
            if (invalid != null)
            {
                return Result<SharedStrategyInstallResult>.Failure(invalid);
            }

            // Missing view columns only add warnings, and the helper swallows its own errors, so
            // this call never stops an install.
            await WarnOnMissingViewOperandsAsync(definition, result.Warnings);

            // Rounding schemes ride along with the strategy, but an existing
            // scheme of the same name is never overwritten.
            foreach (var scheme in definition.RoundingSchemes)
            {
                var existing = await _roundingSchemeService.GetRoundingSchemeModelAsync(scheme.SchemeName);
                if (existing != null)
                {
                    result.Warnings.Add($"Rounding scheme '{scheme.SchemeName}' already exists locally and was kept as-is.");
                    continue;
                }

                // The definition's scheme object is changed in place: its ID is zeroed and
                // KnownRoundingScheme is cleared before it is saved as a local scheme.
                scheme.RoundingScheme_ID = 0;
                scheme.KnownRoundingScheme = false;
                var saved = await _roundingSchemeService.SaveSchemeModelAsync(scheme);
                if (!saved)
                {
                    return Result<SharedStrategyInstallResult>.Failure($"Failed to install rounding scheme '{scheme.SchemeName}'.");
                }
            }

            // The PLACEHOLDER row is the first STRATEGIES row written for the new name, ahead of
            // any step.
            await _databaseService.InsertAsync(new GlobalFileConfig
            {
                Section = "STRATEGIES",
                Name = localName,
                Key = "PLACEHOLDER",
                Value = $"Added as part of new Strategy {localName}"
            });

            // Steps are written in ascending Order. OrderBy is stable, so steps with equal Order
            // keep their sequence in the definition.
            foreach (var step in definition.Steps.OrderBy(s => s.Order))
            {
                await _databaseService.InsertAsync(new GlobalFileConfig
                {
                    Section = "STRATEGIES",
                    Name = localName,
                    Key = step.Name,
                    Value = step.RuleText
                });
                // StepCount counts only the definition's steps. A 3-step definition gives
                // StepCount 3, but 6 STRATEGIES rows including the placeholder and the two system
                // steps.
                result.StepCount++;
            }

            // Every strategy carries these two steps — without them a loaded
            // shared strategy has no groups/exceptions collection behind it.
            foreach (var system in new[] { "Custom Groups", "Sku Level Exceptions" })
            {
                await _databaseService.InsertAsync(new GlobalFileConfig
                {
                    Section = "STRATEGIES",
                    Name = localName,
                    Key = system,
                    Value = $"ACTION{system}~{system}|ACTIVE~TRUE"
                });
            }

            // Provenance is written only after every strategy row. WriteOriginAsync throws if the
            // upsert fails, and the catch below turns that into a Failure.
            await WriteOriginAsync(localName, definition);
            await _pricingStrategyService.RegisterInstalledStrategyAsync(localName);
            _autoStrategyBackupService.TriggerBackup("shared-strategy-install");

            _logger.LogInformation("Installed shared strategy {Key} v{Version} as '{Local}' ({Steps} steps)",
                definition.TemplateKey, definition.Version, localName, result.StepCount);
            return Result<SharedStrategyInstallResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed installing shared strategy {Key} as '{Local}'", definition.TemplateKey, localName);
            // Any exception becomes a Failure result. Rows and schemes written before it are not
            // removed by this method.
            return Result<SharedStrategyInstallResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Check the new steps, then remove and reinstall under the same local name; if the install
    /// fails after the removal, the old version is already gone.
    /// </summary>
    public async Task<Result<SharedStrategyInstallResult>> UpdateAsync(SharedStrategyDefinition definition, string localStrategyName)
    {
        // Picking up a newer published version: purge all trace of the old
        // install — steps AND provenance — then take a fresh install, so
        // removed steps or values can't linger.
        if (await GetOriginAsync(localStrategyName) is null)
        {
            return Result<SharedStrategyInstallResult>.Failure($"'{localStrategyName}' is not an installed shared strategy.");
        }

        // The new version's steps are checked before anything is removed.
        var invalid = ValidateSteps(definition);
        if (invalid != null)
        {
            return Result<SharedStrategyInstallResult>.Failure(invalid);
        }

        // RemoveAsync refuses the active strategy, so updating the active strategy fails here with
        // nothing changed.
        var removal = await RemoveAsync(localStrategyName);
        if (!removal.IsSuccess)
        {
            return Result<SharedStrategyInstallResult>.Failure(removal.ErrorMessage);
        }

        // InstallAsync validates again and re-checks the name, which is free now that the removal
        // succeeded. The name is passed as the override, so it is trimmed.
        return await InstallAsync(definition, localStrategyName);
    }

    public async Task<Result<bool>> RemoveAsync(string localStrategyName)
    {
        try
        {
            var origin = await GetOriginAsync(localStrategyName);
            if (origin is null)
            {
                return Result<bool>.Failure($"'{localStrategyName}' is not an installed shared strategy.");
            }

            await _pricingStrategyService.EnsureInitializedAsync();
            // The comparison ignores case, so "summer" still blocks removal while "Summer" is
            // active.
            if (string.Equals(_pricingStrategyService.ActiveStrategyName, localStrategyName, StringComparison.OrdinalIgnoreCase))
            {
                return Result<bool>.Failure($"'{localStrategyName}' is the active strategy. Activate a different strategy first.");
            }

            // Strategy rows are deleted before the provenance row. Rounding schemes brought in by
            // InstallAsync are left in place.
            await _pricingStrategyService.DeleteStrategyAsync(localStrategyName);
            await _globalFileConfigService.DeleteKeyAsync(ProvenanceSection, localStrategyName, ProvenanceKey);

            _logger.LogInformation("Removed shared strategy '{Local}'", localStrategyName);
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed removing shared strategy '{Local}'", localStrategyName);
            return Result<bool>.Failure(ex);
        }
    }

    /// <summary>
    /// Null when the definition has steps and each one parses and regenerates its rule text
    /// exactly (ordinal compare: even a whitespace or case difference rejects the step); else
    /// the reason for refusing it.
    /// </summary>
    private string? ValidateSteps(SharedStrategyDefinition definition)
    {
        if (definition.Steps.Count == 0) return "The shared strategy has no steps.";
        // Steps are checked in Order, and the first failing step is the one reported.
        foreach (var step in definition.Steps.OrderBy(s => s.Order))
        {
            try
            {
                // A step whose text is "x~B" but regenerates as "X~B" is rejected, as is any step
                // whose parse throws.
                var roundTrip = _instructionSetFactory(step.RuleText).GetRuleText();
                if (!string.Equals(roundTrip, step.RuleText, StringComparison.Ordinal))
                {
                    return $"Step '{step.Name}' did not survive a rule round trip — the shared strategy may need republishing from a current build.";
                }
            }
            catch (Exception ex)
            {
                return $"Step '{step.Name}' could not be parsed: {ex.Message}";
            }
        }
        return null;
    }

    private async Task WriteOriginAsync(string localName, SharedStrategyDefinition definition)
    {
        // InstalledUtc is set on every install, so an update records the time of the reinstall.
        var origin = new SharedStrategyOrigin
        {
            TemplateKey = definition.TemplateKey,
            Version = definition.Version,
            InstalledUtc = DateTime.UtcNow
        };
        // The upsert replaces any existing provenance value for this name.
        var result = await _databaseService.UpsertGlobalFileConfigAsync(
            ProvenanceSection, localName, ProvenanceKey, JsonConvert.SerializeObject(origin));
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"Failed writing shared-strategy provenance: {result.ErrorMessage}");
        }
    }

    private async Task WarnOnMissingViewOperandsAsync(SharedStrategyDefinition definition, List<string> warnings)
    {
        try
        {
            var viewName = _globalFileConfigService.GetFirstValue("SETTINGS", "VIEWS", "GRIDCOLUMNSVIEW", false, "");
            // With no active column view configured, the check is skipped and no warnings are
            // added.
            if (string.IsNullOrWhiteSpace(viewName)) return;

            var viewRows = await _globalFileConfigService.GetGlobalFileConfigListAsync("VIEWS", viewName, "");
            // Column names are matched case-insensitively against the Key of each row in the
            // active view.
            var activeFields = new HashSet<string>(viewRows.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);

            foreach (var step in definition.Steps)
            {
                foreach (var operand in ViewDependentOperands)
                {
                    // The match is a case-insensitive substring test for a tilde followed by the
                    // operand, so rule text containing "~comp2" counts as using Comp2. Each step
                    // adds at most one warning per missing operand.
                    if (!step.RuleText.Contains("~" + operand, StringComparison.OrdinalIgnoreCase)) continue;
                    if (activeFields.Contains(operand)) continue;

                    warnings.Add($"Step '{step.Name}' compares against '{operand}', which is not in the active column view '{viewName}' — the step will report a load error until the view includes it.");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure here drops the whole check, keeping whatever warnings were already
            // added, and the install continues.
            _logger.LogWarning(ex, "View-operand check skipped");
        }
    }
}
