/*
 * Event data for a license status change: three status flags, an optional expiration date and a
 * message that defaults to empty.
 */
namespace AlveTro.Startup.Services;

public class LicenseStatusChangedEventArgs : EventArgs
{
    public bool IsExpired { get; set; }
    public bool IsInvalid { get; set; }
    public bool IsServiceUnavailable { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string Message { get; set; } = string.Empty;
}
