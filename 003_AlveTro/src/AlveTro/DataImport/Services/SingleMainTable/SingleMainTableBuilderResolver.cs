/*
 * Returns the first injected builder whose PosType matches; it returns null when none matches.
 */
using AlveTro.Common.Enums;

namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// BL: POS növü → uyğun <see cref="ISingleMainTableBuilder"/>.
/// </summary>
public sealed class SingleMainTableBuilderResolver : ISingleMainTableBuilderResolver
{
    /// <summary>
    /// The collection is enumerated again on every ForPos call and is not cached.
    /// </summary>
    private readonly IEnumerable<ISingleMainTableBuilder> _builders;

    public SingleMainTableBuilderResolver(IEnumerable<ISingleMainTableBuilder> builders)
    {
        _builders = builders;
    }

    public ISingleMainTableBuilder ForPos(PointOfSaleSystemTypeEnum posType) =>
        _builders.FirstOrDefault(b => b.PosType == posType);
}
