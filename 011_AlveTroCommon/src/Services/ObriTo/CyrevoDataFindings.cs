/*
 * Holds a data check's result: a mis-keyed flag and message, warnings (empty by default) and item
 * numbers read.
 */
namespace AlveTro.Common.Services.ObriTo;

public sealed record CyrevoDataFindings(bool MisKeyed = false, string? MisKeyedMessage = null)
{
    public IReadOnlyList<string> Warnings
    {
        get;
        init;
    } = Array.Empty<string>();

    public string? ItemNumbersRead
    {
        get;
        init;
    }
}
