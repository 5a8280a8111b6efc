namespace AlveTro.Converters;

/// <summary>
/// One block in a markdown document. <see cref="Kind"/> selects the
/// kind of block, <see cref="Inlines"/> holds its inline children in order,
/// <see cref="Level"/> is its level and <see cref="Marker"/> its optional marker text.
/// </summary>
public sealed record MdBlock(
    MdBlockKind            Kind,
    IReadOnlyList<MdInline> Inlines,
    int                    Level  = 0,
    string?                Marker = null);
