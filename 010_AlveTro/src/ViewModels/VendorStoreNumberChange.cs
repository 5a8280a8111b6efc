namespace AlveTro.ViewModels;

/// <summary>
/// Per-store audit record for a vendor-store NUMBER CHANGE during an update
/// save. Captures the prior number so a notification can surface a clear
/// "#{OldValue} -> #{NewValue}" diff line.
/// </summary>
public sealed record VendorStoreNumberChange(string OldValue, string NewValue);
