using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Migrates every stored reference to a store number from an old value to a replacement, across all tables
/// that hold one (Store, MMSetting, the rule/selection/strategy tables, the saved-file commands, Beef Up).
/// </summary>
public interface IStoreNumberMigrationService
{
    /// <summary>
    /// Migrates every reference to <paramref name="oldStoreNumber"/> to <paramref name="newStoreNumber"/>.
    /// A <paramref name="dryRun"/> reports per-location match counts without writing or running the backstop.
    /// </summary>
    Task<StoreNumberMigrationReport> MigrateAsync(string oldStoreNumber, string newStoreNumber, bool dryRun);
}
