using System.Text.Json;
using System.Text.Json.Serialization;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Services.ObriTo;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// The captured source workbook and the immutable screen session built from it.
/// </summary>
public sealed record CyrevoSession(CyrevoGathered Gathered, CyrevoResult Result);

/// <summary>
/// The persisted shape of the latest assessment. It keeps the run metadata that
/// gives an audit trail back to the workbook it was read from.
/// </summary>
public sealed record CyrevoSnapshot(
    int SchemaVersion, int RulesVersion, string RunUtc, string Keying, string InputsFingerprint,
    CyrevoResult Result);

public class ObriToAssessmentService : IObriToAssessmentService
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// String enum names keep stored snapshots readable and stable if enum members are reordered.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }, WriteIndented = false
    };

    private ILogger<ObriToAssessmentService> logger;
    private IObriToAssessmentDataService dataService;
    private IObriToStrategyService strategyService;
    private IGlobalFileConfigService globalFileConfigService;

    public ObriToAssessmentService(
        ILogger<ObriToAssessmentService> logger,
        IObriToAssessmentDataService dataService,
        IObriToStrategyService strategyService,
        IGlobalFileConfigService globalFileConfigService)
    {
        this.logger = logger;
        this.dataService = dataService;
        this.strategyService = strategyService;
        this.globalFileConfigService = globalFileConfigService;
    }

    public async Task<Result<CyrevoSession>> RunAsync(CyrevoOptions options, CancellationToken cancellationToken = default)
    {
        var gathered = await dataService.GatherAsync(cancellationToken);
        // A success with a null value is treated as a failure too, so later steps can rely on a
        // gathered workbook being present.
        if (!gathered.IsSuccess || gathered.Value is null)
            return Result<CyrevoSession>.Failure(gathered.ErrorMessage);

        return Result<CyrevoSession>.Success(await AnalyseAndSaveAsync(gathered.Value, options));
    }

    /// <summary>
    /// Reuses the workbook captured earlier instead of gathering again, so only the options change
    /// and the new result is saved over the last one.
    /// </summary>
    public Task<CyrevoSession> ReanalyseAsync(CyrevoSession session, CyrevoOptions options) =>
        AnalyseAndSaveAsync(session.Gathered, options);

    public async Task<Result<string>> CreateStrategyAsync(CyrevoSession session, CyrevoPlan plan, bool baseOnly)
    {
        // This checks the stored result rather than the plan, so a session must be reanalysed
        // after the blocking answer changes before a strategy can be created.
        if (!session.Result.CanCreateStrategy)
            return Result<string>.Failure("Answer the blocking question first.");

        return await strategyService.CreateAssessmentStrategyAsync(
            plan, session.Result.PackSizeSuspects, Serialize(session), baseOnly, session.Gathered.Profile);
    }

    public IReadOnlyList<string> MissingSelectionFields(CyrevoPlan plan) =>
        strategyService.MissingSelectionFields(plan);

    public IReadOnlyList<AssessmentTaxonomyLevel> SelectionFieldsToAdd(CyrevoSession session, CyrevoPlan plan) =>
        strategyService.SelectionFieldsToAdd(plan, session.Gathered.Profile);

    /// <summary>
    /// Applies the chosen options over the workbook-derived defaults. A rounding
    /// scheme set to the store-default marker is replaced by the scheme the
    /// workbook's rules were priced with. Everything else arrives decided.
    /// </summary>
    internal static CyrevoResult Analyse(CyrevoGathered gathered, CyrevoOptions options)
    {
        // The marker starts with a control character, so it cannot collide with a real scheme name
        // typed by a user. Only this exact value is replaced, and the options record is copied
        // with a with-expression rather than changed in place.
        if (options.RoundingScheme == "\u0001store-default")
            options = options with { RoundingScheme = gathered.DefaultRoundingScheme };

        return ObriToAssessmentAnalyzer.Analyze(
            gathered.Cells, options, gathered.Findings, gathered.PackSizeSuspects,
            gathered.TaxonomyNames, gathered.RoundingSchemes, gathered.Profile);
    }

    /// <summary>
    /// Analyses the gathered workbook under the chosen options and saves the
    /// result back so the next session starts where this one left off. The
    /// save is best effort: a failed write must never lose the analysis.
    /// </summary>
    private async Task<CyrevoSession> AnalyseAndSaveAsync(CyrevoGathered gathered, CyrevoOptions options)
    {
        var result = Analyse(gathered, options);
        var session = new CyrevoSession(gathered, result);

        try
        {
            // Every run overwrites the single LATEST entry for the profile's section, so only the
            // most recent assessment is kept per section.
            await globalFileConfigService.AddOrUpdateAsync(new GlobalFileConfig
            {
                Section = gathered.Profile.SnapshotSection,
                Name = "STORE",
                Key = "LATEST",
                Value = Serialize(session)
            });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Saving the store assessment snapshot failed");
        }

        return session;
    }

    /// <summary>
    /// The rules version is fixed at 6 here, separate from SchemaVersion, so a stored snapshot
    /// records both the JSON shape and the rules it was assessed under. The run time uses the
    /// round-trip "o" format in UTC.
    /// </summary>
    internal static string Serialize(CyrevoSession session) =>
        JsonSerializer.Serialize(new CyrevoSnapshot(
            SchemaVersion, 6, DateTime.UtcNow.ToString("o"),
            session.Gathered.Keying.ToString(), session.Gathered.InputsFingerprint,
            session.Result), JsonOptions);
}
