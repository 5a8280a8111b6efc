namespace AlveTro.Common.Enums;

/// <summary>
/// The configured point-of-sale system of an install and what it asks of the import.
/// </summary>
public class PointOfSaleSystem
{
    public PointOfSaleSystem(PointOfSaleSystemTypeEnum pointOfSaleSystemType)
    {
        PointOfSaleSystemType = pointOfSaleSystemType;
    }

    /// <summary>
    /// Reads a stored type: an enum name (any case) or its number. Anything else gives
    /// <see cref="PointOfSaleSystemTypeEnum.Unknown"/>.
    /// </summary>
    public PointOfSaleSystem(string pointOfSaleSystemType)
        : this(Enum.TryParse((pointOfSaleSystemType ?? string.Empty).Trim(), ignoreCase: true, out PointOfSaleSystemTypeEnum type)
            ? type
            : PointOfSaleSystemTypeEnum.Unknown)
    {
    }

    public PointOfSaleSystemTypeEnum PointOfSaleSystemType { get; }

    public string PointOfSaleSystemTypeName => PointOfSaleSystemType.ToString();

    public string DisplayName => PointOfSaleSystemType.ToString();

    /// <summary>When POS data was last imported; the settings service fills it in.</summary>
    public DateTime LastPOSDataUpdate { get; set; }

    /// <summary>The POS keeps all data under the single store number "0".</summary>
    public bool IsSingleStorePOS { get; set; }

    /// <summary>Imports go through a BCP format file when one exists for the POS.</summary>
    public bool UseBCPImport { get; set; }

    /// <summary>The POS sends its data to the DRAVEZA mailbox whatever the install setting says.</summary>
    public bool DefaultUploadsToDRAVEZAMailBox { get; set; }

    /// <summary>
    /// Whether the store's data lives in POS main tables: any configured POS does, once a store
    /// number is set.
    /// </summary>
    public bool UsePOSMainTable(string storeNumber)
    {
        return !string.IsNullOrWhiteSpace(storeNumber)
            && PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Unknown
            && PointOfSaleSystemType != PointOfSaleSystemTypeEnum.None;
    }

    /// <summary>
    /// IxvaTec reads its Access data through Microsoft.ACE.OLEDB.
    /// </summary>
    public bool RequiresOLEDB()
    {
        return PointOfSaleSystemType == PointOfSaleSystemTypeEnum.IxvaTec;
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// The point-of-sale systems an install can choose from.
/// </summary>
public static class PointOfSale
{
    /// <summary>
    /// One entry per <see cref="PointOfSaleSystemTypeEnum"/> value, in enum order; each read
    /// builds new objects.
    /// </summary>
    public static List<PointOfSaleSystem> SystemList =>
        Enum.GetValues<PointOfSaleSystemTypeEnum>().Distinct().Select(type => new PointOfSaleSystem(type)).ToList();

    /// <summary>The point-of-sale system of the given type.</summary>
    public static PointOfSaleSystem SystemType(PointOfSaleSystemTypeEnum type) => new PointOfSaleSystem(type);

    /// <summary>
    /// The point-of-sale system a stored or typed name stands for (see <see cref="CanonicalName"/>);
    /// an unrecognised name gives <see cref="PointOfSaleSystemTypeEnum.Unknown"/>.
    /// </summary>
    public static PointOfSaleSystem SystemType(string? name) => new PointOfSaleSystem(CanonicalName(name) ?? string.Empty);

    /// <summary>
    /// The enum name the application stores for a point-of-sale name as other sources spell it: the
    /// enum name in any case, its number, or the name with spaces and punctuation left out
    /// ("Spruce Ware Net" gives "SpruceWareNet"). Null when the name is empty or names no system.
    /// </summary>
    public static string? CanonicalName(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0)
            return null;

        if (Enum.TryParse(text, ignoreCase: true, out PointOfSaleSystemTypeEnum parsed) && Enum.IsDefined(parsed))
            return parsed == PointOfSaleSystemTypeEnum.Unknown ? null : parsed.ToString();

        static string Letters(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray());
        var squeezed = Letters(text);
        var match = Enum.GetValues<PointOfSaleSystemTypeEnum>()
            .Where(type => type != PointOfSaleSystemTypeEnum.Unknown)
            .FirstOrDefault(type => Letters(type.ToString()).Equals(squeezed, StringComparison.OrdinalIgnoreCase));
        return match == PointOfSaleSystemTypeEnum.Unknown ? null : match.ToString();
    }
}
