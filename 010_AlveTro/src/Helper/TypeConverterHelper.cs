using System.Reflection;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Helper;

/// <summary>
/// Data types of the main table's fields, looked up by field name, and the handling of yes/no
/// fields: real bit columns and the text columns that store "Y"/"N".
/// </summary>
public static class TypeConverterHelper
{
    /// <summary>Text columns of the main table that hold a yes/no flag as "Y"/"N".</summary>
    private static readonly string[] StringBooleanFields = ["HasZonePricing", "PrivateLabel"];

    private static readonly Dictionary<string, Type> FieldTypes = typeof(MainTable)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .ToDictionary(p => p.Name, p => p.PropertyType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The .NET type of a main table field (nullable where the column is); a name that is not a
    /// main table field is treated as text.
    /// </summary>
    public static Type GetDataType(string fieldName)
    {
        return FieldTypes.TryGetValue(fieldName ?? string.Empty, out var type) ? type : typeof(string);
    }

    /// <summary>True for the text columns that store a yes/no flag as "Y"/"N".</summary>
    public static bool IsStringBooleanField(string fieldName)
    {
        return StringBooleanFields.Contains(fieldName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True for bit columns and for the "Y"/"N" text columns.</summary>
    public static bool IsBooleanLikeField(string fieldName)
    {
        var type = GetDataType(fieldName);
        return type == typeof(bool) || type == typeof(bool?) || IsStringBooleanField(fieldName);
    }

    /// <summary>
    /// Turns any spelling of a yes/no value (Yes/Y/1/True, No/N/0/False) into the display value
    /// "Yes" or "No"; any other text is returned unchanged.
    /// </summary>
    public static string NormalizeBooleanValue(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Equals("Yes", StringComparison.OrdinalIgnoreCase) || text.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
            text == "1" || text.Equals("True", StringComparison.OrdinalIgnoreCase))
            return "Yes";
        if (text.Equals("No", StringComparison.OrdinalIgnoreCase) || text.Equals("N", StringComparison.OrdinalIgnoreCase) ||
            text == "0" || text.Equals("False", StringComparison.OrdinalIgnoreCase))
            return "No";
        return value ?? string.Empty;
    }
}
