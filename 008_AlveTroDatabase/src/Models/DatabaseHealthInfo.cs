/*
 * Record of database version, byte size, table count, pending migrations and issues.
 */
namespace AlveTro.Database.Models;

public record DatabaseHealthInfo(
    string Version,
    long SizeInBytes,
    int TableCount,
    bool HasPendingMigrations,
    List<string> Issues
);
