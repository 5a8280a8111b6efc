/*
 * Turns a stored pricing strategy into a shareable definition and sends one to the server.
 * BuildDefinitionAsync reads the strategy's rows and drops the metadata rows. It parses each
 * remaining step through the injected instruction-set factory, keeps only rule text that survives
 * a parse round trip, and gathers the rounding schemes the steps use plus warnings about content
 * that will not carry over. PublishAsync wraps a definition with a hashed machine name and hands
 * it to the API client. Both methods report problems as a failed Result rather than throwing.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using AlveTro.Common.Models.SharedStrategy;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;

namespace AlveTro.Services.SharedStrategies;

/// <summary>
/// Builds and publishes a pricing strategy as a portable
/// <see cref="SharedStrategyDefinition"/>: its steps, the custom rounding schemes
/// those steps reference, and warnings for the content that cannot travel
/// (cost-break tables, min/max strategies, store-specific view columns).
/// </summary>
public class SharedStrategyPublishService : ISharedStrategyPublishService
{
    private readonly ILogger<SharedStrategyPublishService> _logger;
    private readonly IGlobalFileConfigService _globalFileConfigService;
    /// <summary>
    /// Builds an IInstructionSet from a rule string; each step is parsed twice, once from its
    /// stored value and once from its own re-serialized text.
    /// </summary>
    private readonly InstructionSetFactoryDelegate _instructionSetFactory;
    private readonly IRoundingSchemeService _roundingSchemeService;
    private readonly IApiClientService _apiClientService;

    /// <summary>
    /// Column-view operands that only resolve on stores whose view includes them;
    /// a step referencing one ships fine but may not work everywhere.
    /// </summary>
    private static readonly string[] ViewDependentOperands = ["Comp1", "Comp2", "Comp3", "Comp4", "Comp5", "Sybefen_MSURetail"];

    public SharedStrategyPublishService(
        ILogger<SharedStrategyPublishService> logger,
        IGlobalFileConfigService globalFileConfigService,
        InstructionSetFactoryDelegate instructionSetFactory,
        IRoundingSchemeService roundingSchemeService,
        IApiClientService apiClientService)
    {
        _logger = logger;
        _globalFileConfigService = globalFileConfigService;
        _instructionSetFactory = instructionSetFactory;
        _roundingSchemeService = roundingSchemeService;
        _apiClientService = apiClientService;
    }

    /// <summary>
    /// Stops at the first blocking problem and returns a Failure with its reason. Warnings are only
    /// collected, so a build that has warnings still succeeds.
    /// </summary>
    public async Task<Result<SharedStrategyBuildResult>> BuildDefinitionAsync(string strategyName)
    {
        try
        {
            var rows = await _globalFileConfigService.GetGlobalFileConfigListAsync(
                "STRATEGIES", strategyName, "");

            // Standard steps only — the metadata rows hold no rule of their own.
            var steps = rows
                .Where(r => r.Key is not (
                    "PLACEHOLDER" or
                    "Custom Groups" or
                    "Sku Level Exceptions"))
                .OrderBy(r => r.ID)
                .ToList();

            // A strategy whose rows are all metadata, for example only a PLACEHOLDER row, ends up
            // here.
            if (steps.Count == 0)
                return Result<SharedStrategyBuildResult>.Failure(
                    $"Strategy '{strategyName}' has no standard steps to share.");

            // The template key is derived from the name, so "Spring Sale" becomes "spring-sale".
            var result = new SharedStrategyBuildResult
            {
                Definition = new SharedStrategyDefinition
                {
                    Name = strategyName,
                    TemplateKey = MakeTemplateKey(strategyName)
                }
            };

            // Case-insensitive, so two steps naming "Nickel" and "nickel" cause only one scheme
            // lookup.
            var referencedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The published order is numbered 1, 2, 3… in ID order, so gaps in the stored IDs do
            // not appear in it.
            var order = 0;

            foreach (var row in steps)
            {
                IInstructionSet parsed;
                string ruleText;
                try
                {
                    parsed = _instructionSetFactory(row.Value);
                    ruleText = parsed.GetRuleText();

                    // Publish the round-tripped text (parse → re-serialize) and
                    // reject a step that does not survive the round trip instead
                    // of shipping text that parses differently downstream.
                    var recanonicalized = _instructionSetFactory(ruleText).GetRuleText();
                    // The comparison is ordinal, so even a whitespace or letter-case change
                    // between the two texts blocks the build.
                    if (!string.Equals(ruleText, recanonicalized, StringComparison.Ordinal))
                        return Result<SharedStrategyBuildResult>.Failure(
                            $"Step '{row.Key}' does not survive a rule round trip — fix the step before sharing.");
                }
                catch (Exception ex)
                {
                    // One unparseable step aborts the whole build; the step is not skipped.
                    _logger.LogError(ex, "Publish blocked: step {Step} failed to parse", row.Key);
                    return Result<SharedStrategyBuildResult>.Failure(
                        $"Step '{row.Key}' could not be parsed: {ex.Message}");
                }

                // The pre-increment makes the first step's Order 1.
                result.Definition.Steps.Add(new SharedStrategyStep
                {
                    Order = ++order,
                    Name = row.Key,
                    RuleText = ruleText,
                    IsActive = parsed.IsActive
                });

                // Remember every rounding scheme a step uses.
                if (parsed.UseRounding && !string.IsNullOrWhiteSpace(parsed.RoundingName))
                    referencedSchemes.Add(parsed.RoundingName);

                // The warnings for this step are based on the canonical text that is actually
                // published.
                CollectPortabilityWarnings(row.Key, ruleText, parsed, result.Warnings);
            }

            // Sorting gives a stable lookup order and a stable order for the schemes added to the
            // definition.
            foreach (var schemeName in referencedSchemes.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // A referenced scheme that no longer exists is a blocker; only
                // schemes that are not known schemes ship with the definition.
                var scheme = await _roundingSchemeService.GetRoundingSchemeModelAsync(schemeName);
                // This fails the build even though every step has already been built successfully.
                if (scheme is null)
                    return Result<SharedStrategyBuildResult>.Failure(
                        $"Rounding scheme '{schemeName}' is referenced by a step but does not exist locally.");

                // Schemes flagged as known are left out; only the other schemes are embedded in
                // the definition.
                if (!scheme.KnownRoundingScheme)
                    result.Definition.RoundingSchemes.Add(scheme);
            }

            // Counted over the unfiltered rows, because the steps list has already excluded these
            // keys.
            var customGroupRows = rows.Count(r => r.Key == "Custom Groups");
            var exceptionRows = rows.Count(r => r.Key == "Sku Level Exceptions");
            if (customGroupRows > 0 || exceptionRows > 0)
                result.Warnings.Add(
                    "Custom groups and SKU-level exceptions do not travel with a shared strategy — they are store-specific.");

            return Result<SharedStrategyBuildResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed building shared-strategy definition for {Strategy}", strategyName);
            return Result<SharedStrategyBuildResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Checks that the definition has steps before any network call is made. A null reply from the
    /// API client is reported as a Failure, and so is any exception.
    /// </summary>
    public async Task<Result<PublishSharedStrategyResponse>> PublishAsync(SharedStrategyDefinition definition)
    {
        try
        {
            if (definition.Steps.Count == 0)
                return Result<PublishSharedStrategyResponse>.Failure("Nothing to publish — the definition has no steps.");

            // The request carries the value returned by SupportMachineAuth.Hash for the machine
            // name, not the raw name itself.
            var request = new PublishSharedStrategyRequest
            {
                Definition = definition,
                MachineHash = SupportMachineAuth.Hash(Environment.MachineName)
            };

            // A null response means the server did not accept the request.
            var response = await _apiClientService.PublishSharedStrategyAsync(request);
            return response is null
                ? Result<PublishSharedStrategyResponse>.Failure(
                    "The server did not accept the shared strategy. Check the log for details.")
                : Result<PublishSharedStrategyResponse>.Success(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed publishing shared strategy {Key}", definition.TemplateKey);
            return Result<PublishSharedStrategyResponse>.Failure(ex);
        }
    }

    /// <summary>
    /// Adds at most three warnings per step: one for the first view-dependent operand found, one
    /// for a cost-break table, and one for a min/max strategy.
    /// </summary>
    private static void CollectPortabilityWarnings(
        string stepName,
        string ruleText,
        IInstructionSet parsed,
        List<string> warnings)
    {
        foreach (var operand in ViewDependentOperands)
        {
            // '~' + operand builds the string "~Comp1" and similar. The match is case-insensitive,
            // and the break keeps a step that uses Comp1 and Comp2 to a single warning.
            if (ruleText.Contains('~' + operand, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"Step '{stepName}' references '{operand}', which only resolves on stores whose column view includes it.");
                break;
            }
        }

        if (ruleText.Contains("ACTIONLEVEL~COSTBREAK", StringComparison.OrdinalIgnoreCase))
            warnings.Add($"Step '{stepName}' uses a cost-break table, which does not travel — the target store must have one with the same name.");

        // A warning is added only when min/max is enabled and a strategy name is set.
        if (parsed.MinMaxEnabled && !string.IsNullOrWhiteSpace(parsed.MinMaxStrategyName))
            warnings.Add($"Step '{stepName}' references min/max strategy '{parsed.MinMaxStrategyName}', which does not travel.");
    }

    /// <summary>Lower-cased, dash-joined key.</summary>
    public static string MakeTemplateKey(string name)
    {
        // The capacity is the name's length, because the key is never longer than the name.
        var sb = new StringBuilder(name.Length);
        var lowered = name.Trim().ToLowerInvariant();
        foreach (var c in lowered)
        {
            // Only ASCII letters and digits are kept. Other characters, such as "é" or ".", are
            // dropped without a separator, so "a.b" becomes "ab".
            if (char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (c is ' ' or '-' or '_')
            {
                // Collapse runs of separators to a single dash.
                if (sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
            }
        }
        // A leading dash cannot occur because of the Length check, but a trailing one can. For
        // example, "Spring  Sale_v2 -" gives "spring-sale-v2-", which becomes "spring-sale-v2". A
        // name made only of symbols produces an empty key.
        return sb.ToString().TrimEnd('-');
    }
}
