/*
 * A handler for one POS source. It can check whether it takes a given list of file paths, preload
 * those files and build all stores. Both steps report through IPosImportProgress and accept
 * cancellation. Afterwards it exposes the imported store numbers and whether main tables were
 * built.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Enums;

namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// A source-specific POS import handler.
/// </summary>
public interface IPosImportHandler
{
    string HandlerName { get; }

    /// <summary>POS source this handler ingests.</summary>
    PointOfSaleSystemTypeEnum PosType { get; }

    IReadOnlyList<string> ImportedStores { get; }

    bool BuiltMainTables { get; }

    /// <summary>
    /// Takes the file paths only and returns a bool.
    /// </summary>
    Task<bool> CanHandleAsync(IReadOnlyList<string> filePaths);

    Task<bool> PreloadAsync(IReadOnlyList<string> filePaths, IPosImportProgress progress, CancellationToken ct = default);

    Task<bool> BuildAllStoresAsync(IPosImportProgress progress, CancellationToken ct = default);
}
