namespace AlveTro.Helper;

/// <summary>
/// Store numbers in the form the per-store import uses: trimmed, leading zeros dropped ("02" becomes "2"),
/// an all-zero number kept as "0".
/// </summary>
public static class StoreNumberHelper
{
    /// <summary>
    /// Null or blank gives an empty string; otherwise trim + TrimStart('0') + PadLeft(1, '0').
    /// </summary>
    public static string SafeTrimLeadingZero(string? storeNumber)
    {
        if (string.IsNullOrWhiteSpace(storeNumber))
            return string.Empty;

        return storeNumber.Trim().TrimStart('0').PadLeft(1, '0');
    }

    /// <summary>
    /// Each number in the trimmed form, blanks dropped, each store once (compared without case).
    /// </summary>
    public static List<string> NormalizeStoreNumbers(IEnumerable<string?>? storeNumbers)
    {
        return (storeNumbers ?? [])
            .Select(SafeTrimLeadingZero)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
