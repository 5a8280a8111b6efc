/*
 * Chooses the first injected import handler whose PosType equals the requested type and whose
 * CanHandleAsync accepts the files, and returns null when none does.
 */
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Services.Handlers;

/// <summary>
/// Picks the handler that can process the selected files. Tries handlers by
/// <see cref="AlveTro.DataImport.Abstractions.IPosImportHandler.PosType"/> first, then
/// asks <see cref="AlveTro.DataImport.Abstractions.IPosImportHandler.CanHandleAsync"/>.
/// </summary>
public class PosImportHandlerFactory : AlveTro.DataImport.Abstractions.IPosImportHandlerFactory
{
    private readonly ILogger<PosImportHandlerFactory>                                   logger;
    private readonly IEnumerable<AlveTro.DataImport.Abstractions.IPosImportHandler> handlers;

    public PosImportHandlerFactory(
        ILogger<PosImportHandlerFactory> logger,
        IEnumerable<AlveTro.DataImport.Abstractions.IPosImportHandler> handlers)
    {
        this.logger   = logger;
        this.handlers = handlers;
    }

    public async Task<AlveTro.DataImport.Abstractions.IPosImportHandler?> ResolveAsync(
        AlveTro.Common.Enums.PointOfSaleSystemTypeEnum                     posType,
        IReadOnlyList<string>                                                    filePaths)
    {
        // Handlers are tried in the order the injected sequence yields them, so registration order
        // decides between two handlers that both accept the same files.
        foreach (var handler in handlers.Where(h => h.PosType == posType))
        {
            try
            {
                if (await handler.CanHandleAsync(filePaths))
                {
                    logger.LogInformation(
                        "PosImportHandlerFactory: resolved {Handler} for {PosType}", handler.HandlerName, posType);
                    return handler;
                }
            }
            catch (Exception ex)
            {
                // A handler that throws is logged and skipped, and the search goes on to the next
                // handler.
                logger.LogWarning(ex, "PosImportHandlerFactory: CanHandleAsync threw for {Handler}", handler.HandlerName);
            }
        }

        logger.LogInformation(
            "PosImportHandlerFactory: no handler matched for {PosType} with {FileCount} files — using legacy path",
            posType, filePaths.Count);
        // Null tells the caller to fall back to its legacy import path, as the log message states.
        return null;
    }
}
