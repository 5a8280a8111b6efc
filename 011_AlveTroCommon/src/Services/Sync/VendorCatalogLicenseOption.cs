using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Sync;

/// <summary>
/// One store's acceptance of an Offer's catalog: the vendor, its
/// <see cref="Priority"/>, and the optional <see cref="Zone"/> and RSC.
/// </summary>
public sealed record VendorCatalogEntitlement(VendorTypeEnum Vendor, int Priority,
    int? Zone, string? Rsc);

/// <summary>
/// Parses the CoreLicenseOption value MMAdmin writes and the updater reads to
/// know which Vendor Catalogs this computer should receive: the store's CRM
/// contract options, delivered down the existing licensing channel.
/// </summary>
public static class VendorCatalogLicenseOption
    {
    public const string OptionName = "VendorCatalogs";

    /// <summary>
    /// "VendorId=n,Priority=p,Zone=z,Rsc=CN|..." -> entitlements ordered by Priority.
    /// Anything not matching that shape yields none, deliberately: unrecognized
    /// contract data must produce no Catalogs, never somebody else's.
    /// </summary>
    public static IReadOnlyList<VendorCatalogEntitlement> Parse(string? value)
        {
        // The literal "No Value" reads the same as an absent option.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("No Value", StringComparison.OrdinalIgnoreCase)) return Array.Empty<VendorCatalogEntitlement>();
        var entitlements = new List<VendorCatalogEntitlement>();
        // Each contract is separated by '|'; blank contracts are skipped.
        foreach (var contract in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in contract.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                var split = pair.IndexOf('=');
                // A pair with no '=' or an empty key is dropped; a repeated key keeps its last
                // value.
                if (split > 0) fields[pair[..split].Trim()] = pair[(split + 1)..].Trim();
                }
            // A contract lacking a defined VendorId or an integer Priority is dropped alone; the
            // others still count.
            if (!TryInt(fields, "VendorId", out var vendorId) || !Enum.IsDefined(typeof(VendorTypeEnum), vendorId) || !TryInt(fields, "Priority", out var priority)) continue;
            // A missing or non-integer Zone becomes null rather than rejecting the contract.
            int? zone = TryInt(fields, "Zone", out var z) ? z : null;
            var rsc = fields.TryGetValue("Rsc", out var r) && !string.IsNullOrWhiteSpace(r) ? r : null;
            entitlements.Add(new VendorCatalogEntitlement((VendorTypeEnum)vendorId, priority, zone, rsc));
            }
        // OrderBy is stable, so contracts of equal Priority keep their order in the string.
        return [.. entitlements.OrderBy(e => e.Priority)];
        }

    private static bool TryInt(Dictionary<string, string> fields, string key, out int value)
        {
        value = 0;
        // Invariant culture keeps parsing independent of the machine's locale.
        return fields.TryGetValue(key, out var text) && int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
