using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
namespace AlveTro.ViewModels;
/// <summary>
/// One declarative row of the POS-import path table. Each entry owns:
///   - header identification (POS type, sub-type label, format label)
///   - handler name + delegate to run the import
///   - post-processing composition hints (which steps to run)
/// </summary>
public sealed record PosImportPath(
    PointOfSaleSystemTypeEnum PosType,
    string                    SubTypeLabel,
    string                    FormatLabel,
    string                    HandlerName,
    Func<IPosImportProgress, Task<bool>> ExecuteAsync,
    PostProcessingProfile     PostProfile,
    bool                      AddRebuildSelectionLists,
    bool                      RunSharedAfterSuccess);
