namespace AlveTro.Helper;

/// <summary>
/// Orders store lists for display the way a person reads store numbers: "2" before "10", "a2" before "a10".
/// </summary>
public static class StoreListSorter
{
    public static List<string> SortNumericAware(IEnumerable<string>? stores)
    {
        return (stores ?? []).OrderBy(s => s, new AlphanumComparator()).ToList();
    }
}
