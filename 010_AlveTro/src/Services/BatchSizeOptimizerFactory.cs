/*
 * Builds one BatchSizeOptimizer per sync table, sharing the application settings service and
 * giving each optimizer its own typed logger. CreateAsync awaits InitializeAsync before returning,
 * so the optimizer already holds the persisted or default batch size when the caller first reads
 * CurrentBatchSize.
 */
using AlveTro.CloudSync.Helpers;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

public class BatchSizeOptimizerFactory : IBatchSizeOptimizerFactory
{
    private readonly ApplicationSettingsService _settingsService;
    private readonly ILoggerFactory _loggerFactory;

    public BatchSizeOptimizerFactory(ApplicationSettingsService settingsService, ILoggerFactory loggerFactory)
    {
        _settingsService = settingsService;
        _loggerFactory = loggerFactory;
    }

    public async Task<IBatchSizeOptimizer> CreateAsync(string tableName, int defaultBatchSize)
    {
        var logger = _loggerFactory.CreateLogger<BatchSizeOptimizer>();
        var optimizer = new BatchSizeOptimizer(_settingsService, logger, tableName, defaultBatchSize);
        
        await optimizer.InitializeAsync();
        
        return optimizer;
    }
}
