using System;

namespace AlveTro.Services;

/// <summary>
/// Pure composition of the strategy test-results freshness stamp. The three inputs are
/// independent markers (vendor catalog version, POS version, strategy config hash); any one
/// changing means previously produced test output may be stale.
/// </summary>
public static class StrategyFreshnessStamp
{
  /// <summary>
  /// Marker values go in verbatim. Note: raw CatalogRecords.RowVersion bytes contain ';',
  /// ':' and '[' and are not UTF-8 — hex-encode or convert bigint first before passing one.
  /// </summary>
  public static string Compose(string vendorMarker, string posMarker, string strategyHash)
  {
    // Example: markers "123", "2024-01-01T00:00:00" and hash "ab" give
    // "v:123;p:2024-01-01T00:00:00;h:ab". An empty marker still leaves its prefix.
    return $"v:{vendorMarker};p:{posMarker};h:{strategyHash}";
  }

  public static bool IsCurrent(string snapshotStamp, string currentStamp)
  {
    // An empty or null snapshot never counts as current, so output that was never stamped always
    // reads as stale.
    return !string.IsNullOrEmpty(snapshotStamp)
        && string.Equals(snapshotStamp, currentStamp, StringComparison.Ordinal);
  }
}
