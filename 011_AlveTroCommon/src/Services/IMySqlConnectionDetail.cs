using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Services;

/// <summary>
/// Connection settings for a MySQL source; MySqlConnectionString is built from the other fields.
/// </summary>
public interface IMySqlConnectionDetail
{
    string Database { get; set; }
    string MySqlConnectionString { get; }
    string Port { get; set; }
    string Pwd { get; set; }
    string Server { get; set; }
    string Uid { get; set; }
    // Import methodology selection for vendor imports
    bool ImportEpicorDataUsingMySqlImportManager { get; set; }
    string PrimeVendorPipe { get; set; }

    /// <summary>
    /// MySQL Compass access mode settings
    /// </summary>
    bool UseMySqlCompass { get; set; }
}
