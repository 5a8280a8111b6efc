using AlveTro.Common.Helper;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// The outcome of comparing the configured store against the organization's store list: the closed
/// store and, when one could be determined, its replacement.
/// </summary>
public sealed record ClosedStoreFinding(RSStore ClosedStore, RSStore? Replacement)
{
   public bool HasUnambiguousReplacement => Replacement is not null;
}

/// <summary>
/// Detects a configured store that is no longer open and looks for its replacement.
/// <para>
/// The replacement is found by attribute matching inside the same organization:
/// <c>VendorId</c> ∧ <c>OrganizationID</c> ∧ open (<c>StoreStatus == 0</c>) ∧ a non-empty
/// <c>StoreNumber</c>. A single candidate is taken as the replacement; with several candidates the
/// street address and zip must match exactly one of them, otherwise the finding carries no
/// replacement rather than a guess. Pure function over already-fetched rows, so the policy is
/// unit-testable without a database.
/// </para>
/// </summary>
public static class ClosedStorePolicy
{
   public static ClosedStoreFinding? Evaluate(string configuredStoreNumber, IReadOnlyList<RSStore>? organizationStores)
   {
      // Both sides go through NormalizeStoreNumber before the case-insensitive compare, so the
      // configured number and the rows are matched in the same form.
      var configured = StoreScopeTokenRewriter.NormalizeStoreNumber(configuredStoreNumber);
      if (configured.Length == 0 || organizationStores is null || organizationStores.Count == 0)
         return null;

      // The first match wins when several rows normalize to the same store number; null rows are
      // tolerated through the s?. access.
      var current = organizationStores.FirstOrDefault(s => string.Equals(
         StoreScopeTokenRewriter.NormalizeStoreNumber(s?.StoreNumber), configured, StringComparison.OrdinalIgnoreCase));
      if (current is null)
         return null; // row itself missing — nothing sensible to pair it with
      if (IsOpen(current))
         return null; // present and open — no finding

      // The closed row itself cannot be a candidate because IsOpen excludes it; rows without a
      // usable store number are never offered as a replacement.
      var candidates = organizationStores
         .Where(s => s is not null && IsOpen(s) && s.VendorId == current.VendorId && s.OrganizationID == current.OrganizationID
                     && StoreScopeTokenRewriter.NormalizeStoreNumber(s.StoreNumber).Length > 0)
         .ToList();
      // Exactly one open sibling is accepted without comparing addresses; zero or several fall
      // through to the address check.
      if (candidates.Count == 1)
         return new ClosedStoreFinding(current, candidates[0]);

      var closedAddress = AddressKey(current);
      // An empty key means the closed store has no usable street or zip, so the address pairing is
      // skipped rather than matching other empty keys.
      if (closedAddress.Length > 0)
      {
         var byAddress = candidates.Where(s => AddressKey(s) == closedAddress).ToList();
         if (byAddress.Count == 1)
            return new ClosedStoreFinding(current, byAddress[0]);
      }

      // No candidates, or several that the address cannot narrow to one, still report the closed
      // store but with no replacement.
      return new ClosedStoreFinding(current, null);
   }

   /// <summary>Street + zip, lower-cased alphanumerics only. Address1 only, with the zip reduced
   /// to its first five digits. Empty when either part is missing, so callers can skip the pairing
   /// entirely.</summary>
   internal static string AddressKey(RSStore store)
   {
      var street = new string((store.Address1 ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
      var zip = new string((store.Zip ?? string.Empty).Where(char.IsDigit).ToArray());
      // Example: "12345-6789" keeps "12345"; a zip with fewer than five digits counts as missing.
      zip = zip.Length >= 5 ? zip[..5] : string.Empty;
      // Example: "12 Main St." with zip "12345-6789" gives "12mainst|12345".
      return street.Length == 0 || zip.Length == 0 ? string.Empty : street + "|" + zip;
   }

   /// <summary>0 is the column's open state.</summary>
   private static bool IsOpen(RSStore store) => store.StoreStatus.GetValueOrDefault() == 0;
}
