using AlveTro.Common.Enums;

namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// POS növü → aktiv <see cref="ISingleMainTableBuilder"/>.
/// </summary>
public interface ISingleMainTableBuilderResolver
{
    /// <summary>
    /// Callers must handle a null return for an unsupported POS type.
    /// </summary>
    ISingleMainTableBuilder ForPos(PointOfSaleSystemTypeEnum posType);
}
