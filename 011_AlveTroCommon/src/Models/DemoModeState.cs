/*
 * Records whether demo mode is on and when it began in UTC, which vendor, database key, database
 * and server it uses, and the server and database recorded as the original ones. Text fields
 * default to empty rather than null.
 */
namespace AlveTro.Common.Models;

public class DemoModeState {

    public bool IsInDemoMode { get; set; }
    public DateTime EnteredDemoModeUtc { get; set; }

    public string DemoVendor { get; set; } = string.Empty;
    public string DemoDatabaseKey { get; set; } = string.Empty;
    public string DemoDatabaseName { get; set; } = string.Empty;
    public string DemoServerName { get; set; } = string.Empty;

    public string OriginalServerName { get; set; } = string.Empty;
    public string OriginalDatabaseName { get; set; } = string.Empty;

}
