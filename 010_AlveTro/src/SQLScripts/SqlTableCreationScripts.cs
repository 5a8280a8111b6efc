using System.Text;
using System.Text.RegularExpressions;
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;

namespace AlveTro;

/// <summary>
/// Table creation scripts: the whole AlveTro schema for a new database, and the tables that live
/// outside the EF model and are created on first use.
/// </summary>
public static class SqlTableCreationScripts
{
    /// <summary>Header of a stored strategy-result snapshot. Safe to run again.</summary>
    public const string CreateStrategyResultSnapshotTable = @"
IF OBJECT_ID(N'[dbo].[StrategyResultSnapshot]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[StrategyResultSnapshot] (
        [SnapshotId] int IDENTITY(1,1) NOT NULL,
        [Label] nvarchar(200) NULL,
        [StrategyName] nvarchar(200) NULL,
        [CapturedUtc] datetime2 NOT NULL,
        [StoreScope] nvarchar(200) NULL,
        [DataVersion] nvarchar(200) NULL,
        CONSTRAINT [PK_StrategyResultSnapshot] PRIMARY KEY ([SnapshotId])
    );
END";

    /// <summary>Rows of a snapshot, per store and grain. Safe to run again.</summary>
    public const string CreateStrategyResultSnapshotDetailTable = @"
IF OBJECT_ID(N'[dbo].[StrategyResultSnapshotDetail]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[StrategyResultSnapshotDetail] (
        [SnapshotDetailId] int IDENTITY(1,1) NOT NULL,
        [SnapshotId] int NOT NULL,
        [StoreNumber] nvarchar(50) NULL,
        [Dept] nvarchar(100) NULL,
        [Class] nvarchar(100) NULL,
        [VelocityCode] nvarchar(50) NULL,
        [VendorOwned] nvarchar(10) NULL,
        [SalesCP] decimal(18,4) NOT NULL,
        [SalesFP] decimal(18,4) NOT NULL,
        [TotalCOGS] decimal(18,4) NOT NULL,
        CONSTRAINT [PK_StrategyResultSnapshotDetail] PRIMARY KEY ([SnapshotDetailId])
    );
    CREATE INDEX [IX_StrategyResultSnapshotDetail_SnapshotId] ON [dbo].[StrategyResultSnapshotDetail] ([SnapshotId]);
END";

    private static readonly Regex BatchSeparator = new(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// The whole schema of a new AlveTro database as one batch: the tables, keys and indexes of
    /// the EF model (without GO separators, so it runs in a single command), followed by the
    /// tables created outside the model.
    /// </summary>
    public static string GetAllTableCreationScripts()
    {
        using AlveTroDbContext context = new DesignTimeAlveTroDbContextFactory().CreateDbContext([]);
        string modelScript = BatchSeparator.Replace(context.Database.GenerateCreateScript(), string.Empty);

        return new StringBuilder()
            .AppendLine(modelScript)
            .AppendLine(CreateStrategyResultSnapshotTable)
            .AppendLine(CreateStrategyResultSnapshotDetailTable)
            .ToString();
    }
}
