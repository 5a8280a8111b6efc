/*
 * Turns one ITableFilterParameters value into at most one typed filter field, then renders set
 * fields as query name/value pairs. FromFilterParameters picks the field from the parameter's
 * runtime type and column name. ToQueryParams emits one pair per non-empty field, so a filter
 * built here yields zero or one pair. An unrecognised input returns the shared empty None
 * instance.
 */
namespace AlveTro.CloudSync.Models;

/// <summary>
/// Filter parameters for a proxy sync request.
/// </summary>
/// <remarks>
/// Converts <see cref="ITableFilterParameters"/> (zone, store numbers, RSC numbers,
/// vendor, scheme IDs) into this typed shape so they can be passed as query parameters.
/// Empty filters are allowed and mean "no additional constraints beyond what the table
/// definition already implies."
/// </remarks>
public sealed class ProxySyncFilter
{
    /// <summary>
    /// Shared empty instance returned for unmatched parameters; its init-only properties cannot be
    /// reassigned.
    /// </summary>
    public static readonly ProxySyncFilter None = new ProxySyncFilter();

    public int? Zone { get; init; }

    public string[]? StoreNumbers { get; init; }

    public string[]? RscNums { get; init; }

    public int? VendorId { get; init; }

    public int[]? SchemeIds { get; init; }

    /// <summary>
    /// Treats null and zero-length arrays alike, matching the checks ToQueryParams uses to skip
    /// fields.
    /// </summary>
    public bool IsEmpty =>
        !Zone.HasValue
        && (StoreNumbers == null || StoreNumbers.Length == 0)
        && (RscNums == null || RscNums.Length == 0)
        && !VendorId.HasValue
        && (SchemeIds == null || SchemeIds.Length == 0);

    public static ProxySyncFilter FromFilterParameters(ITableFilterParameters fp)
    {
        switch (fp)
        {
            // Zone and Vendor keep a value only when exactly one is given; with Values {1, 4} Zone
            // stays null and the filter is empty.
            case WhereInParameters<int> intParams when string.Equals(intParams.ColumnName, "Zone", StringComparison.OrdinalIgnoreCase):
                return new ProxySyncFilter
                {
                    Zone = intParams.Values.Length == 1 ? intParams.Values[0] : null
                };

            case WhereInParameters<int> intParams when string.Equals(intParams.ColumnName, "Vendor", StringComparison.OrdinalIgnoreCase):
                return new ProxySyncFilter
                {
                    VendorId = intParams.Values.Length == 1 ? intParams.Values[0] : null
                };

            case WhereInParameters<int> intParams when string.Equals(intParams.ColumnName, "SchemeID", StringComparison.OrdinalIgnoreCase):
                return new ProxySyncFilter
                {
                    SchemeIds = intParams.Values
                };

            case WhereInParameters<string> stringParams when string.Equals(stringParams.ColumnName, "RSCNum", StringComparison.OrdinalIgnoreCase):
                return new ProxySyncFilter
                {
                    RscNums = stringParams.Values
                };

            // StoreNumber is recognised only on the transform type, so a plain
            // WhereInParameters<string> on StoreNumber falls through to None.
            case WhereInParametersWithTransform<string> transformParams when string.Equals(transformParams.ColumnName, "StoreNumber", StringComparison.OrdinalIgnoreCase):
                return new ProxySyncFilter
                {
                    StoreNumbers = transformParams.Values
                };

            default:
                return None;
        }

    }

    /// <summary>
    /// Arrays are comma-joined and fields come out in a fixed order: StoreNumbers {"6123", "7000"}
    /// yields ("storeNumbers", "6123,7000").
    /// </summary>
    public IEnumerable<(string Name, string Value)> ToQueryParams()
    {
        if (Zone.HasValue)
            yield return ("zone", Zone.Value.ToString());

        if (StoreNumbers != null && StoreNumbers.Length > 0)
            yield return ("storeNumbers", string.Join(",", StoreNumbers));

        if (RscNums != null && RscNums.Length > 0)
            yield return ("rscNums", string.Join(",", RscNums));

        if (VendorId.HasValue)
            yield return ("vendor", VendorId.Value.ToString());

        if (SchemeIds != null && SchemeIds.Length > 0)
            yield return ("schemeIds", string.Join(",", SchemeIds));
    }
}
