/*
 * Supplies a natural-order string comparer that ranks runs of digits by their value, and a
 * separate formatter that builds the store number text shown for a display mode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AlveTro.Helper
{
    // after b comes c. After 9 should come 10, but doesn't. Treats digits as numbers instead of as characters.
    // https://stackoverflow.com/questions/248603/natural-sort-order-in-c-sharp
    public sealed class NumericStringComparer : IComparer<string>
    {
        private readonly CompareInfo _compareInfo;
        private readonly CompareOptions _options;

        public NumericStringComparer(CultureInfo culture)
        {
            _compareInfo = culture.CompareInfo;
            // NumericOrdering makes "Store9" sort before "Store10"; no other options are added, so
            // the comparison is still culture-aware and case-sensitive.
            _options = CompareOptions.NumericOrdering;
        }

        /// <summary>
        /// Shared invariant-culture instance, so the sort order does not change with the machine's
        /// culture.
        /// </summary>
        public static readonly NumericStringComparer Instance = new NumericStringComparer(CultureInfo.InvariantCulture);

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;   // handles nulls and identity
            if (x is null) return -1;              // nulls sort before non-nulls
            if (y is null) return 1;
            return _compareInfo.Compare(x, y, _options);
        }
    }

    public static class StoreNumberDisplayFormatter
    {
        /// <summary>
        /// Returns null when there is no POS number or in VendorOnly mode; for pos "12" and vendor
        /// "A7" it gives "12 (A7)" for PosAndVendor, "12" for PosOnly and "A7 (12)" for any other
        /// mode.
        /// </summary>
        public static string? Format(Common.Enums.StoreNumberDisplayMode mode, string vendorStoreNumber, string posStoreNumber)
        {
            if (string.IsNullOrWhiteSpace(posStoreNumber))
                return null;

            return mode switch
            {
                Common.Enums.StoreNumberDisplayMode.PosAndVendor => posStoreNumber + " (" + vendorStoreNumber + ")",
                Common.Enums.StoreNumberDisplayMode.VendorOnly => null,
                Common.Enums.StoreNumberDisplayMode.PosOnly => posStoreNumber,
                _ => vendorStoreNumber + " (" + posStoreNumber + ")",
            };
        }
    }
}
