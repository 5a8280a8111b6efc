using AlveTro.Database.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Database.Tests;

public class DatabaseServiceTests
{
    [Fact]
    public void MoveClause_PlacesEachBackupFileUnderTheNewDatabaseName()
    {
        var files = new[] { ("Sales", "D"), ("Sales_log", "L"), ("Sales_2", "D") };

        // Files are named after the new database. The first data file gets .mdf and the log gets
        // _log.ldf. Later data files get .ndf, numbered from 1, so Sales_2 becomes Copy_1.ndf.
        var move = SqlRestoreService.BuildMoveClause(files, "Copy", "data", "log");

        Assert.Equal(
            $", MOVE N'Sales' TO N'{Path.Combine("data", "Copy.mdf")}'" +
            $", MOVE N'Sales_log' TO N'{Path.Combine("log", "Copy_log.ldf")}'" +
            $", MOVE N'Sales_2' TO N'{Path.Combine("data", "Copy_1.ndf")}'",
            move);
    }

    [Fact]
    public void MoveClause_DoublesQuotesInNamesAndPaths()
    {
        // Single quotes are doubled in both the logical name and the target path, so they stay
        // inside the N'...' literals.
        var move = SqlRestoreService.BuildMoveClause(new[] { ("O'Hara", "D") }, "Store's", "data", "log");

        Assert.Equal($", MOVE N'O''Hara' TO N'{Path.Combine("data", "Store''s.mdf")}'", move);
    }

    [Fact]
    public void Rehydrate_RelinksTheRestoredDatabasesSqlUsersToTheSameNamedLogins()
    {
        var sql = SqlRestoreService.BuildRehydrateSql("Store]1");

        // A closing bracket in the database name is doubled inside the brackets: Store]1 becomes
        // [Store]]1].
        Assert.StartsWith("USE [Store]]1];", sql);
        Assert.Contains("N'ALTER USER ' + QUOTENAME(dp.name) + N' WITH LOGIN = ' + QUOTENAME(sp.name)", sql);
        // Only users whose SID differs from the login of the same name are relinked.
        Assert.Contains("dp.sid <> sp.sid", sql);
    }

    [Fact]
    public async Task Restore_ExtractsAZipWhoseBackupLiesInASubfolder()
    {
        var folder = Guid.NewGuid().ToString("N");
        var zipPath = Path.Combine(Path.GetTempPath(), folder + ".zip");
        using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(folder + "/Sales.bak").Open()))
            writer.Write("bak");
        try
        {
            // The restore goes on to the connection, which is malformed here, once the file is out.
            var result = await new SqlRestoreService().RestoreFromSourceAsync(zipPath, false, "not a connection string", "", new RestoreOptions());

            Assert.False(result.Success);
            // The extracted file keeps the entry's folder, so it lands at temp/<folder>/Sales.bak.
            // The finally block removes that folder.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), folder, "Sales.bak")));
        }
        finally
        {
            File.Delete(zipPath);
            if (Directory.Exists(Path.Combine(Path.GetTempPath(), folder))) Directory.Delete(Path.Combine(Path.GetTempPath(), folder), true);
        }
    }

    /// <summary>
    /// An empty string, a string without a database and an unparsable string all fail before any
    /// connection. FilePath comes back empty.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Server=.;Integrated Security=true")]
    [InlineData("not a connection string")]
    public async Task Backup_RefusesAConnectionWithoutADatabase_BeforeConnecting(string connectionString)
    {
        var service = new SqlBackupService(NullLogger<SqlBackupService>.Instance);

        var result = await service.BackupDatabaseToFileAsync(connectionString, Path.Combine(Path.GetTempPath(), "x.bak"), new BackupOptions());

        Assert.False(result.Success);
        Assert.Equal(string.Empty, result.FilePath);
        Assert.IsType<BackupFailedException>(result.Error);
    }

    [Fact]
    public async Task Manager_ReportsAMalformedConnectionAsAFailedResult()
    {
        // The other dependencies are null. The malformed string must become a failed result before
        // either is reached.
        var manager = new DatabaseManager(null!, null!, NullLogger<DatabaseManager>.Instance);

        var result = await manager.ValidateDatabaseSchemaAsync("not a connection string");

        Assert.False(result.IsSuccess);
        Assert.NotNull(result.Error);
    }
}
