namespace AlveTro.Converters;

/// <summary>
/// One inline text run: decorated text (<see cref="IsLineBreak"/> false),
/// or (<see cref="IsLineBreak"/> true) a hard line break. Formatting flags
/// mark bold, italic and code text; <see cref="Url"/> is the link target, if any.
/// </summary>
public sealed record MdInline(
    string   Text,
    bool     Bold       = false,
    bool     Italic     = false,
    bool     Code       = false,
    string?  Url        = null,
    bool     IsLineBreak = false);
