
namespace AlveTro.Common.Helper;

public static class SavedSelectionValueParser
{
    /// <summary>
    /// Splits a stored date selection ("option~value1~value2") into its three parts, right-padding
    /// missing trailing segments with an empty string (e.g. "Equal To~7-26-2013" still yields "").
    /// </summary>
    public static (string Option, string Value1, string Value2) ParseDateSelection(string? raw)
    {
        // A null input is treated as empty and gives three empty strings. Segments after the third
        // are ignored.
        var parts = (raw ?? string.Empty).Split('~');
        var option = parts.Length > 0 ? parts[0] : string.Empty;
        var value1 = parts.Length > 1 ? parts[1] : string.Empty;
        var value2 = parts.Length > 2 ? parts[2] : string.Empty;
        return (option, value1, value2);
    }
}
