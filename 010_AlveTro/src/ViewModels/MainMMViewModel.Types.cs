namespace AlveTro.ViewModels;

/// <summary>
/// A GlobalFileConfig row seeded at startup when no row with the same Section, Name and Key exists.
/// </summary>
public sealed record GlobalFileConfigDefaultValue(string Section, string Name, string Key, string Value);

/// <summary>
/// The CommandParameter values of the Static1 column's context menu (App.xaml): sorting, and the
/// Mi9 bulk actions on pending prices.
/// </summary>
public enum ContextMenuCommandParameter
{
    SortAscending,
    SortDescending,
    ClearSort,
    AcceptAll,
    IgnoreAll,
    BlockAll,
    UnBlockAll
}

/// <summary>
/// The view settings stored in GlobalFileConfig under their enum name.
/// </summary>
public enum ViewSettingsFileType
{
    ActiveSortSequence
}

/// <summary>
/// One item left without a price by the last strategy run, as written to the "Export Skus Not
/// Priced" spreadsheet; the columns follow the query in ExportSkusNotPricedAsync.
/// </summary>
public sealed class NotPricedExportRow
{
    public string StoreNumber { get; set; } = string.Empty;
    public string SKU { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ProductGroup { get; set; } = string.Empty;
    public string VendorNumber { get; set; } = string.Empty;
    public string VendorName { get; set; } = string.Empty;
    public decimal CurrentPrice { get; set; }
    public double Cost { get; set; }
    public double StoreCost { get; set; }
    public string PSRule { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
}

/// <summary>
/// The text logged when an imported SKU is not found in the DRAVEZA catalog at the yards' RSCs.
/// </summary>
public static class CatalogNotFoundText
{
    /// <summary>
    /// "Not Found" when the catalog has the SKU at no RSC at all; otherwise names the RSCs searched
    /// and the RSCs the catalog does list the SKU under, e.g. "Not Found at RSC 07/12 (catalog has
    /// it at RSC 03)".
    /// </summary>
    public static string Describe(string searchedRscs, IEnumerable<string> catalogRscs)
    {
        var listed = (catalogRscs ?? Enumerable.Empty<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (listed.Count == 0)
            return "Not Found";
        return $"Not Found at RSC {searchedRscs} (catalog has it at RSC {string.Join("/", listed)})";
    }
}

/// <summary>
/// The Epicor single-main-table rows: EligibleStore is one row of
/// EpicorCompassSingleTableSql.EligibleStoresSql.
/// </summary>
public static class EpicorSingleMainTableBuilder
{
    /// <summary>A store eligible for store rows in the single main table.</summary>
    public sealed class EligibleStore
    {
        public int StoreManagerInfoId { get; set; }
        public int? PosStoreCharOrdinal { get; set; }
        public string? VendorStoreNumber { get; set; }
        public string StoreKey { get; set; } = string.Empty;
        public int? StoreGroupID { get; set; }
    }
}

/// <summary>
/// The vendor SKU view of the main grid, in the order of VendorSkuTypeSelectedIndex: primary-vendor
/// SKUs (VEND), non-primary SKUs (NON), or all.
/// </summary>
public enum VendorSkuTypeEnum
{
    Primary,
    NonPrimary,
    All
}

/// <summary>The permissions that open the staff-only windows (Import Files).</summary>
public enum AppPermissionEnum
{
    MikePk,
    TonyPk,
    ChrisPk,
    DavidPk,
    JanePk,
    Admin,
    SuperUser,
    AllStore
}

/// <summary>
/// The permissions of the current session. The staff permissions belong to LorraBex staff, whose
/// machines the support API confirms at startup (IsSupportMachine); any other machine holds none.
/// </summary>
public static class SessionManager
{
    /// <summary>True when the session holds at least one of the given permissions.</summary>
    public static bool ContainsPermissions(IEnumerable<AppPermissionEnum> anyOf)
    {
        var settings = AlveTro.Extensions.DI.Get<AlveTro.Common.Services.ApplicationSettingsService>();
        return settings != null && settings.IsSupportMachine && (anyOf ?? Enumerable.Empty<AppPermissionEnum>()).Any();
    }
}
