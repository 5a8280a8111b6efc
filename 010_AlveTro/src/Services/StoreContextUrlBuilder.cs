/*
 * Appends a query string to a base URL from an optional since value and from the settings'
 * point-of-sale type, vendor type, store number and store name, adding each only when set and
 * escaping every value.
 */
using System;
using System.Collections.Generic;
using AlveTro.Common.Services;

namespace AlveTro.Services
{
    public static class StoreContextUrlBuilder
    {
        public static string BuildUrl(string baseUrl, IApplicationSettingsService settings, string? sinceVersion = null)
        {
            var queryParts = new List<string>();

            if (!string.IsNullOrEmpty(sinceVersion))
                queryParts.Add($"since={Uri.EscapeDataString(sinceVersion)}");

            var pos = settings.PointOfSaleSystemType;
            if (pos != Common.Enums.PointOfSaleSystemTypeEnum.NotSelected)
                queryParts.Add($"pos={Uri.EscapeDataString(pos.ToString())}");

            var vendor = settings.LorraBexVendor?.VendorType;
            // A missing vendor, None and Neutral are all left out, so only a concrete vendor type
            // is sent.
            if (vendor.HasValue && vendor.Value != Common.Enums.VendorTypeEnum.None && vendor.Value != Common.Enums.VendorTypeEnum.Neutral)
                queryParts.Add($"vendor={Uri.EscapeDataString(vendor.Value.ToString())}");

            var storeNumber = settings.StoreNumber;
            if (!string.IsNullOrEmpty(storeNumber))
                queryParts.Add($"store={Uri.EscapeDataString(storeNumber)}");

            var storeName = settings.StoreName;
            if (!string.IsNullOrEmpty(storeName))
                queryParts.Add($"storename={Uri.EscapeDataString(storeName)}");

            // Parameters keep the fixed order since, pos, vendor, store, storename, and with none
            // set the base URL comes back unchanged; for example, only store "12" gives
            // baseUrl?store=12.
            return queryParts.Count > 0
                ? $"{baseUrl}?{string.Join("&", queryParts)}"
                : baseUrl;
        }
    }
}
