/*
 * Picks a handler for a POS type and file list; the nullable result allows for no handler.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Enums;

namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// Resolver for IPosImportHandler.
/// </summary>
public interface IPosImportHandlerFactory
{
    Task<IPosImportHandler?> ResolveAsync(
        PointOfSaleSystemTypeEnum posType,
        IReadOnlyList<string> filePaths);
}
