/*
 * Positional record carrying four optional string values, any of which may be null.
 */
namespace AlveTro.Common.Helper
{
    public sealed record PsRuleTouchedParameters(
        string? Pattern,
        string? MinMaxPattern,
        string? Step,
        string? MinMaxStep);
}
