/*
 * Fetches a nullable connection string, clears its cache, and tests one.
 */
using AlveTro.CloudSync.Models;
namespace AlveTro.Services;

public interface ICloudConnectionService
{
    Task<string?> GetConnectionStringAsync();
    void InvalidateCache();
    Task<bool> TestDirectConnectionAsync(string connectionString);
}
