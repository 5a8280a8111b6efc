using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <inheritdoc />
public class StrategyFreshnessService : IStrategyFreshnessService
{
  private readonly ILogger<StrategyFreshnessService> _logger;
  private readonly DatabaseService _databaseService;
  private readonly ApplicationSettingsService _applicationSettingsService;

  public StrategyFreshnessService(
    ILogger<StrategyFreshnessService> logger,
    DatabaseService databaseService,
    ApplicationSettingsService applicationSettingsService)
  {
    _logger = logger;
    _databaseService = databaseService;
    _applicationSettingsService = applicationSettingsService;
  }

  public async Task<string> GetCurrentStampAsync(string strategyName)
  {
    // The three lookups run one after another; the vendor and POS lookups turn failures into empty
    // markers, while a failing strategy hash query propagates.
    var vendorMarker = await GetVendorMarkerAsync();
    var posMarker = await GetPosMarkerAsync();
    var strategyHash = await GetStrategyHashAsync(strategyName);

    return StrategyFreshnessStamp.Compose(vendorMarker, posMarker, strategyHash);
  }

  /// <summary>
  /// Highest vendor catalog RowVersion for the current vendor's catalog table, so this
  /// always reads the table of the vendor actually running now.
  /// </summary>
  private async Task<string> GetVendorMarkerAsync()
  {
    // Only DRAVEZA and the two Sybefen vendor types have a catalog table; any other vendor gives an empty
    // vendor marker.
    var catalogTable = _applicationSettingsService.CatalogVendorType() switch
    {
      VendorTypeEnum.DRAVEZA => "DRAVEZACatalogRecords",
      VendorTypeEnum.Sybefen or VendorTypeEnum.SybefenInstockLogic => "SybefenCatalogRecords",
      _ => null
    };

    if (catalogTable == null)
    {
      return string.Empty;
    }

    try
    {
      // RowVersion is cast to bigint and then to text so the marker is a decimal string, not raw
      // bytes that could clash with the stamp separators.
      var marker = await _databaseService.QueryFirstOrDefaultAsync<string>(
        $"SELECT CONVERT(varchar(30), MAX(CONVERT(bigint, RowVersion))) FROM [{catalogTable}]",
        null,
        600);

      return marker ?? string.Empty;
    }
    catch (System.Exception ex)
    {
      _logger.LogWarning(ex, "Strategy freshness: vendor marker unavailable ({Table}).", catalogTable);
      // An empty marker still composes a valid stamp; it only changes the stamp if the read later
      // succeeds.
      return string.Empty;
    }
  }

  private async Task<string> GetPosMarkerAsync()
  {
    try
    {
      // Style 126 gives ISO 8601 text, so the marker compares ordinally in a stable way across
      // runs.
      var marker = await _databaseService.QueryFirstOrDefaultAsync<string>(
        "SELECT CONVERT(varchar(33), MAX(CreateDate), 126) FROM [ImportProcessing]",
        null,
        600);

      return marker ?? string.Empty;
    }
    catch (System.Exception ex)
    {
      _logger.LogWarning(ex, "Strategy freshness: POS marker unavailable.");
      return string.Empty;
    }
  }

  /// <summary>
  /// Hash of the strategy's own instruction/step rows: every field that affects
  /// matching. Name+Section only → add/remove/rename changes it, and unrelated global
  /// config churn does not.
  /// </summary>
  private async Task<string> GetStrategyHashAsync(string strategyName)
  {
    // Only this strategy's rows are read, so edits to other strategies do not change this hash.
    var rows = await _databaseService.QueryAsync<GlobalFileConfig>(
      "SELECT [ID], [Section], [Name], [Key], [Value] FROM [GlobalFileConfig] " +
      "WHERE [Section] = 'STRATEGIES' AND [Name] = @Name",
      new { Name = strategyName },
      600,
      false) ?? new System.Collections.Generic.List<GlobalFileConfig>();

    // An empty result still hashes, so a strategy with no rows gets a stable stamp.
    return GlobalFileConfigHasher.HashRows(rows);
  }
}
