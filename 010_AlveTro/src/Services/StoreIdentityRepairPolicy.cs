using System;
using System.Collections.Generic;
using System.Linq;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;

namespace AlveTro.Services
{
    /// <summary>
    /// Pure decision rules for reconciling the locally configured store identity against the
    /// database. Kept I/O-free so the vendor combinations can be unit-tested directly.
    /// </summary>
    public static class StoreIdentityRepairPolicy
    {
        /// <summary>
        /// The store number that marks a stamped, not genuine, store identity.
        /// </summary>
        public const string KnownStampedStoreNumber = "33859";

        /// <summary>
        /// Normalizes a store number for comparison; <see cref="string.Empty"/> when it cannot
        /// be read.
        /// </summary>
        public static string Normalize(string storeNumber) =>
            StoreScopeTokenRewriter.NormalizeStoreNumber(storeNumber);

        /// <summary>
        /// Whether a LorraBex response describes <paramref name="requestedStoreNumber"/>.
        /// An empty requested or returned store number is treated as a match.
        /// </summary>
        public static bool DescribesRequestedStore(string requestedStoreNumber, string returnedStoreNumber)
        {
            // Both sides are normalized first so formatting differences don't block a match; an
            // unreadable side counts as matching.
            var requested = Normalize(requestedStoreNumber);
            var returned = Normalize(returnedStoreNumber);
            if (requested.Length == 0 || returned.Length == 0)
                return true;

            return string.Equals(requested, returned, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the configuration should be re-pointed at the single active vendor store number.
        /// True when exactly one active store is known, it differs from the licensed number, and
        /// the licensed and database vendors belong to the same family.
        /// </summary>
        public static bool ShouldRepointSingleStore(
            string licensedStoreNumber,
            IReadOnlyList<string> activeVendorStoreNumbers,
            VendorTypeEnum licensedVendor,
            VendorTypeEnum databaseVendor)
        {
            var licensed = Normalize(licensedStoreNumber);
            if (licensed.Length == 0)
                return false;

            // Without exactly one active store there is nothing to repoint to.
            if (activeVendorStoreNumbers == null || activeVendorStoreNumbers.Count != 1)
                return false;

            // Index 0 is safe because the count was checked to be exactly one just above.
            var active = Normalize(activeVendorStoreNumbers[0]);
            if (active.Length == 0)
                return false;

            if (!SameVendorFamily(licensedVendor, databaseVendor))
                return false;

            // Equal numbers mean the configuration is already correct, so nothing to repoint.
            return !string.Equals(active, licensed, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the point-of-sale system names its main tables by the vendor store number
        /// (SuperCenter only).
        /// </summary>
        public static bool NamesMainTablesByVendorStoreNumber(PointOfSaleSystemTypeEnum pointOfSale)
            => pointOfSale == PointOfSaleSystemTypeEnum.SuperCenter;

        /// <summary>
        /// The one main table named <c>{base}_{sn}_mainTable</c> whose store number differs from
        /// the current store number, or null when a table already carries the current number,
        /// no such table exists, or more than one does.
        /// </summary>
        public static string FindOrphanedMainTableToRename(
            string baseTableName,
            string currentStoreNumber,
            IReadOnlyList<string> actualMainTables)
        {
            var baseTable = baseTableName?.Trim() ?? string.Empty;
            var current = Normalize(currentStoreNumber);
            if (baseTable.Length == 0 || current.Length == 0 || actualMainTables == null)
                return null;

            var prefix = baseTable + "_";
            const string suffix = "_mainTable";
            var mismatched = new List<string>();
            foreach (var name in actualMainTables)
            {
                var trimmed = name?.Trim() ?? string.Empty;
                // The name must be longer than prefix plus suffix so at least one character is
                // left for the store number; e.g. base "Price" accepts "Price_12_mainTable" and
                // yields "12".
                if (trimmed.Length <= prefix.Length + suffix.Length ||
                    !trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var actual = trimmed[prefix.Length..^suffix.Length];
                // An underscore in the middle means another segment, as in "Price_12_x_mainTable",
                // which is not this table shape and is skipped.
                if (actual.Length == 0 || actual.Contains('_'))
                    continue;

                // A table already on the current number means nothing is orphaned, even if other
                // mismatched tables exist.
                if (string.Equals(Normalize(actual), current, StringComparison.OrdinalIgnoreCase))
                    return null;

                mismatched.Add(trimmed);
            }

            // Zero or several candidates leave no safe choice, so nothing is renamed.
            if (mismatched.Count != 1)
                return null;

            return mismatched[0];
        }

        /// <summary>
        /// Whether the configured vendor and the database vendor belong to different families.
        /// </summary>
        public static bool IdentityContradictsDatabase(VendorTypeEnum settingsVendor, VendorTypeEnum databaseVendor) =>
            !SameVendorFamily(settingsVendor, databaseVendor);

        /// <summary>
        /// Whether the configured identity is an SYBEFEN-family vendor carrying
        /// <see cref="KnownStampedStoreNumber"/>, contradicts the database vendor, and the
        /// database names a store — so the identity should be taken from the database.
        /// </summary>
        public static bool ShouldRestoreStampedIdentity(
            string configuredStoreNumber,
            VendorTypeEnum configuredVendor,
            string databaseStoreNumber,
            VendorTypeEnum databaseVendor)
        {
            // Ordinal comparison is fine because KnownStampedStoreNumber is all digits.
            return IsSybefenFamily(configuredVendor)
                && string.Equals(Normalize(configuredStoreNumber), KnownStampedStoreNumber, StringComparison.Ordinal)
                && IdentityContradictsDatabase(configuredVendor, databaseVendor)
                && Normalize(databaseStoreNumber).Length > 0;
        }

        /// <summary>
        /// Whether the database is an SYBEFEN-family vendor carrying
        /// <see cref="KnownStampedStoreNumber"/> while the configured identity names a different
        /// store and the vendors contradict — so the database identity should be repaired.
        /// </summary>
        public static bool ShouldRepairStampedDatabaseIdentity(
            string configuredStoreNumber,
            VendorTypeEnum configuredVendor,
            string databaseStoreNumber,
            VendorTypeEnum databaseVendor)
        {
            return IsSybefenFamily(databaseVendor)
                && string.Equals(Normalize(databaseStoreNumber), KnownStampedStoreNumber, StringComparison.Ordinal)
                && IdentityContradictsDatabase(configuredVendor, databaseVendor)
                && Normalize(configuredStoreNumber).Length > 0
                && !string.Equals(Normalize(configuredStoreNumber), KnownStampedStoreNumber, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether the configured and database vendors are the two different DataX catalog
        /// codes for the same, non-empty store number.
        /// </summary>
        public static bool ShouldAlignDravezaCatalogFamilyIdentity(
            string configuredStoreNumber,
            VendorTypeEnum configuredVendor,
            string databaseStoreNumber,
            VendorTypeEnum databaseVendor)
        {
            return IsDravezaCatalogFamily(configuredVendor)
                && IsDravezaCatalogFamily(databaseVendor)
                && configuredVendor != databaseVendor
                && Normalize(configuredStoreNumber).Length > 0
                && string.Equals(Normalize(configuredStoreNumber), Normalize(databaseStoreNumber), StringComparison.Ordinal);
        }

        /// <summary>
        /// DataXCenter or DataXPerfect - the two vendor codes of the DataX catalog family.
        /// </summary>
        public static bool IsDravezaCatalogFamily(VendorTypeEnum vendor) =>
            vendor is VendorTypeEnum.DataXCenter or VendorTypeEnum.DataXPerfect;

        /// <summary>
        /// Reads the database identity's vendor code, returning <see cref="VendorTypeEnum.None"/>
        /// when the value is empty, not a number, or not a defined vendor.
        /// </summary>
        public static VendorTypeEnum ParseDatabaseVendor(string primaryVendorIdValue)
        {
            // Enum.IsDefined rejects numbers outside the enum, so e.g. "7" becomes a vendor only
            // if 7 is a defined value.
            return int.TryParse(primaryVendorIdValue?.Trim(), out var code)
                && System.Enum.IsDefined(typeof(VendorTypeEnum), code)
                ? (VendorTypeEnum)code
                : VendorTypeEnum.None;
        }

        /// <summary>
        /// Whether the organisation returned by the LorraBex vendor lookup should be adopted
        /// into settings: the id must be positive and differ from the current one, the returned
        /// store must match the requested one, and both vendors must be known and of the same family.
        /// </summary>
        public static bool ShouldAdoptOrganization(
            string requestedStoreNumber,
            VendorTypeEnum requestedVendor,
            string returnedStoreNumber,
            VendorTypeEnum returnedVendor,
            int? returnedOrganizationId,
            int? currentOrganizationId)
        {
            // Adopting only a positive id that differs from the current one keeps a re-lookup of
            // the same organisation from rewriting settings.
            if (returnedOrganizationId == null || returnedOrganizationId <= 0
                || returnedOrganizationId == currentOrganizationId)
            {
                return false;
            }

            var requested = Normalize(requestedStoreNumber);
            var returned = Normalize(returnedStoreNumber);
            if (requested.Length == 0 || returned.Length == 0 || !string.Equals(requested, returned, StringComparison.OrdinalIgnoreCase))
                return false;

            // Unlike SameVendorFamily alone, adoption requires both vendors to be known.
            if (requestedVendor == VendorTypeEnum.None || returnedVendor == VendorTypeEnum.None)
                return false;

            return SameVendorFamily(requestedVendor, returnedVendor);
        }

        /// <summary>
        /// Two vendor codes belong to the same family (SYBEFEN and SYBEFEN-on-Web count as one);
        /// an unknown side never conflicts.
        /// </summary>
        public static bool SameVendorFamily(VendorTypeEnum left, VendorTypeEnum right)
        {
            // An unknown side never conflicts, so None paired with any vendor counts as the same
            // family.
            if (left == VendorTypeEnum.None || right == VendorTypeEnum.None)
                return true;

            if (IsSybefenFamily(left) && IsSybefenFamily(right))
                return true;

            return left == right;
        }

        private static bool IsSybefenFamily(VendorTypeEnum vendor) =>
            vendor is VendorTypeEnum.Sybefen or VendorTypeEnum.SybefenOnWeb;
    }
}
