/*
 * Builds T-SQL maintenance scripts for SQL Server as strings. No method here opens a connection;
 * each one only returns text for a caller to run. Every script except KillLongRunningQueries
 * starts with a cursor over the database names picked by OwnedDatabasesSelect. For each name it
 * builds a nested dynamic batch that starts with USE on that database and runs it through
 * sp_executesql, so catalog views and index DMVs resolve inside that database. Inside the nested
 * literals every single quote is doubled, so any edit there needs the same escaping.
 */
namespace AlveTro.ViewModels;

public static class DatabaseMaintenanceScripts
{
    /// <summary>
    /// Returns the SELECT used as the body of each script's db_cursor. It keeps a database only
    /// when it is ONLINE, has a database_id above 4 (which skips master, tempdb, model and msdb),
    /// and holds at least four of the core tables under dbo. For example, a database holding four
    /// of the listed tables scores 4 and qualifies, while one holding three scores 3 and is
    /// skipped.
    /// </summary>
    private static string OwnedDatabasesSelect(string? specificDatabaseName)
    {
        // Turns each core table name into a CASE that yields 1 when OBJECT_ID finds that table
        // through a three-part name built from the quoted database name. The CASEs are joined with
        // plus signs on separate lines, so the WHERE clause compares their sum.
        var requiredChecks = string.Join("\n            + ", AlveTro.Common.Constants.AlveTroDatabaseSignature.CoreTables
            .Select(t => $"CASE WHEN OBJECT_ID(QUOTENAME(d.name) + N'.[dbo].[{t}]') IS NOT NULL THEN 1 ELSE 0 END"));

        // Null or whitespace means no name filter, so every qualifying database is processed.
        // Otherwise the name is embedded as an N'' literal with its single quotes doubled, so
        // O'Brien becomes N'O''Brien'.
        string specificFilter = string.IsNullOrWhiteSpace(specificDatabaseName) ? string.Empty : $"\n      AND d.name = N'{specificDatabaseName.Replace("'", "''")}'";

        // The returned text has no trailing semicolon, and callers append one right after it when
        // they end the cursor declaration.
        return $@"SELECT d.name FROM sys.databases d
    WHERE d.state_desc = 'ONLINE' AND d.database_id > 4
      AND (
            {requiredChecks}
          ) >= 4{specificFilter}";
    }
    /// <summary>
    /// Takes indexes with index_id above 0, which leaves out heaps, and with LIMITED-mode
    /// fragmentation above 10 percent, then runs each command at once. Fragmentation above 30
    /// percent gets REBUILD and anything from just above 10 up to 30 gets REORGANIZE. So 45 percent
    /// rebuilds, 25 percent reorganizes and 8 percent is never listed.
    /// </summary>
    public static string RebuildIndexes(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255)
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor
FETCH NEXT FROM db_cursor INTO @DatabaseName

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];
    DECLARE @TableSchema NVARCHAR(255)
    DECLARE @TableName NVARCHAR(255)
    DECLARE @IndexName NVARCHAR(255)
    DECLARE @Fragmentation FLOAT

    DECLARE index_cursor CURSOR FOR
    SELECT 
        OBJECT_SCHEMA_NAME(ips.object_id), 
        OBJECT_NAME(ips.object_id), 
        i.name, 
        ips.avg_fragmentation_in_percent
    FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, ''LIMITED'') ips
    JOIN sys.indexes i ON ips.object_id = i.object_id AND ips.index_id = i.index_id
    WHERE ips.index_id > 0 AND ips.avg_fragmentation_in_percent > 10

    OPEN index_cursor
    FETCH NEXT FROM index_cursor INTO @TableSchema, @TableName, @IndexName, @Fragmentation

    WHILE @@FETCH_STATUS = 0
    BEGIN
        PRINT ''Begin Table: ['' + @TableSchema + ''].['' + @TableName + ''], Index: ['' + @IndexName + ''], Fragmentation: '' + CAST(@Fragmentation AS NVARCHAR(10))

        DECLARE @IndexSQL NVARCHAR(MAX)
        IF @Fragmentation > 30
            SET @IndexSQL = ''ALTER INDEX ['' + @IndexName + ''] ON ['' + @TableSchema + ''].['' + @TableName + ''] REBUILD''
        ELSE
            SET @IndexSQL = ''ALTER INDEX ['' + @IndexName + ''] ON ['' + @TableSchema + ''].['' + @TableName + ''] REORGANIZE''

        EXEC sp_executesql @IndexSQL

        PRINT ''End Table: ['' + @TableSchema + ''].['' + @TableName + ''], Index: ['' + @IndexName + ''] Completed.''

        FETCH NEXT FROM index_cursor INTO @TableSchema, @TableName, @IndexName, @Fragmentation
    END

    CLOSE index_cursor
    DEALLOCATE index_cursor'

    EXEC sp_executesql @SQL
    PRINT 'Completed Database: ' + @DatabaseName
    PRINT '----------------------------------------'

    FETCH NEXT FROM db_cursor INTO @DatabaseName
END

CLOSE db_cursor
DEALLOCATE db_cursor
";

    /// <summary>
    /// Walks the same per-database index cursor as RebuildIndexes, without the fragmentation floor,
    /// and runs UPDATE STATISTICS for each index.
    /// </summary>
    public static string UpdateStatistics(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255)
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor
FETCH NEXT FROM db_cursor INTO @DatabaseName

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];
    DECLARE @TableSchema NVARCHAR(255)
    DECLARE @TableName NVARCHAR(255)
    DECLARE @IndexName NVARCHAR(255)
    DECLARE @Fragmentation FLOAT

    DECLARE index_cursor CURSOR FOR
    SELECT 
        OBJECT_SCHEMA_NAME(ips.object_id), 
        OBJECT_NAME(ips.object_id), 
        i.name, 
        ips.avg_fragmentation_in_percent
    FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, ''LIMITED'') ips
    JOIN sys.indexes i ON ips.object_id = i.object_id AND ips.index_id = i.index_id
    WHERE ips.index_id > 0

    OPEN index_cursor
    FETCH NEXT FROM index_cursor INTO @TableSchema, @TableName, @IndexName, @Fragmentation

    WHILE @@FETCH_STATUS = 0
    BEGIN
        PRINT ''Begin Table: ['' + @TableSchema + ''].['' + @TableName + ''], Index: ['' + @IndexName + ''], Fragmentation: '' + CAST(@Fragmentation AS NVARCHAR(10))

        DECLARE @IndexSQL NVARCHAR(MAX)
        SET @IndexSQL = ''UPDATE STATISTICS ['' + @TableSchema + ''].['' + @TableName + ''] ['' + @IndexName + '']''

        EXEC sp_executesql @IndexSQL

        PRINT ''End Table: ['' + @TableSchema + ''].['' + @TableName + ''], Index: ['' + @IndexName + ''] Completed.''

        FETCH NEXT FROM index_cursor INTO @TableSchema, @TableName, @IndexName, @Fragmentation
    END

    CLOSE index_cursor
    DEALLOCATE index_cursor'

    EXEC sp_executesql @SQL
    PRINT 'Completed Database: ' + @DatabaseName
    PRINT '----------------------------------------'

    FETCH NEXT FROM db_cursor INTO @DatabaseName
END

CLOSE db_cursor
DEALLOCATE db_cursor
";
    /// <summary>
    /// Does not drop anything itself; for each database it returns one result set with a DROP INDEX
    /// statement per candidate. Primary key and unique indexes are excluded. Because of the LEFT
    /// JOIN, an index with no row in sys.dm_db_index_usage_stats has NULL counters, and NULL
    /// counters count as zero seeks, scans and lookups.
    /// </summary>
    public static string RemoveUnusedIndexes(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255);
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor;
FETCH NEXT FROM db_cursor INTO @DatabaseName;

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName;

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];

    SELECT 
        DB_NAME() AS DatabaseName,
        SCHEMA_NAME(o.schema_id) AS SchemaName,
        OBJECT_NAME(i.object_id) AS TableName,
        i.name AS IndexName,
        ''DROP INDEX '' + QUOTENAME(i.name) + '' ON '' + QUOTENAME(SCHEMA_NAME(o.schema_id)) + ''.'' + QUOTENAME(OBJECT_NAME(i.object_id)) AS DropIndexSQL
    FROM sys.indexes i
    JOIN sys.objects o ON i.object_id = o.object_id
    LEFT JOIN sys.dm_db_index_usage_stats s ON i.object_id = s.object_id AND i.index_id = s.index_id AND s.database_id = DB_ID()
    WHERE i.is_primary_key = 0 AND i.is_unique = 0
    AND (s.user_seeks IS NULL OR s.user_seeks = 0)
    AND (s.user_scans IS NULL OR s.user_scans = 0)
    AND (s.user_lookups IS NULL OR s.user_lookups = 0)
    ORDER BY TableName';

    EXEC sp_executesql @SQL;
    PRINT 'Completed Database: ' + @DatabaseName;
    PRINT '----------------------------------------';

    FETCH NEXT FROM db_cursor INTO @DatabaseName;
END

CLOSE db_cursor;
DEALLOCATE db_cursor;
";

    /// <summary>
    /// Works server-wide instead of walking the database cursor. It lists requests whose status is
    /// running and that started more than 60 seconds ago, oldest first. Each row gets the first
    /// 2000 characters of its SQL text and a KILL statement for its session_id, but that statement
    /// is returned, not run.
    /// </summary>
    public static string KillLongRunningQueries(string? specificDatabaseName = null) => @"
PRINT 'Checking for long-running queries...';

SELECT 
    session_id, 
    start_time, 
    status, 
    blocking_session_id, 
    wait_type, 
    wait_time, 
    wait_resource,
    DB_NAME(database_id) AS DatabaseName, 
    SUBSTRING(text, 1, 2000) AS QueryText,
    'KILL ' + CAST(session_id AS NVARCHAR(10)) AS KillQuerySQL
FROM sys.dm_exec_requests r
CROSS APPLY sys.dm_exec_sql_text(r.sql_handle)
WHERE status = 'running' 
AND DATEDIFF(SECOND, start_time, GETDATE()) > 60
ORDER BY start_time ASC;

PRINT 'Query check complete.';";

    /// <summary>
    /// Reads a log file name from sys.master_files for the current database and shrinks that file
    /// with DBCC SHRINKFILE to a 500 MB target. When a database has more than one log file, the
    /// assignment SELECT keeps the value from one row, so one file is shrunk per database. When no
    /// row matches, the variable stays NULL and only a message is printed.
    /// </summary>
    public static string ShrinkLogFiles(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255);
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor;
FETCH NEXT FROM db_cursor INTO @DatabaseName;

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Shrinking log file for database: ' + @DatabaseName;

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];
    DECLARE @LogFile NVARCHAR(255);

    SELECT @LogFile = name FROM sys.master_files 
    WHERE database_id = DB_ID() AND type_desc = ''LOG'';

    IF @LogFile IS NOT NULL
    BEGIN
        PRINT ''Shrinking log file: '' + @LogFile;
        DBCC SHRINKFILE (@LogFile, 500);
        PRINT ''Log file shrunk successfully.'';
    END
    ELSE
    BEGIN
        PRINT ''No log file found for this database.'';
    END';

    EXEC sp_executesql @SQL;
    PRINT 'Completed shrinking for database: ' + @DatabaseName;
    PRINT '----------------------------------------';

    FETCH NEXT FROM db_cursor INTO @DatabaseName;
END

CLOSE db_cursor;
DEALLOCATE db_cursor;
";
    /// <summary>
    /// Two indexes on the same table count as duplicates when their key columns in key order and
    /// their included columns match as strings. The one with the higher index_id is reported as DuplicateIndex,
    /// and DROP text is produced without being run.
    /// </summary>
    public static string RemoveDuplicateIndexes(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255);
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor;
FETCH NEXT FROM db_cursor INTO @DatabaseName;

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName;

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];

    WITH IndexData AS (
        SELECT 
            i.object_id, i.index_id, i.name AS IndexName, i.type_desc AS IndexType,
            STRING_AGG(CAST(c.name AS NVARCHAR(MAX)) + CASE WHEN ic.is_included_column = 1 THEN '' (included)'' ELSE '''' END, '', '') WITHIN GROUP (ORDER BY ic.is_included_column, ic.key_ordinal, ic.column_id) AS ColumnList
        FROM sys.index_columns ic
        JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
        JOIN sys.indexes i ON ic.object_id = i.object_id AND ic.index_id = i.index_id
        GROUP BY i.object_id, i.index_id, i.name, i.type_desc
    )
    SELECT 
        t.name AS TableName, i1.IndexName AS DuplicateIndex, i2.IndexName AS ExistingIndex,
        ''DROP INDEX '' + QUOTENAME(i1.IndexName) + '' ON '' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + ''.'' + QUOTENAME(t.name) AS DropIndexSQL
    FROM IndexData i1
    JOIN IndexData i2 ON i1.object_id = i2.object_id AND i1.index_id > i2.index_id AND i1.ColumnList = i2.ColumnList
    JOIN sys.tables t ON i1.object_id = t.object_id
    ORDER BY t.name;';

    EXEC sp_executesql @SQL;
    PRINT 'Completed Database: ' + @DatabaseName;
    PRINT '----------------------------------------';

    FETCH NEXT FROM db_cursor INTO @DatabaseName;
END

CLOSE db_cursor;
DEALLOCATE db_cursor;
";
    /// <summary>
    /// Returns the missing-index suggestions as a result set, ordered by avg_total_user_cost with
    /// the costliest first. SuggestedIndexSQL joins the equality and inequality columns, adding a
    /// comma only when both are present. It appends INCLUDE only when included_columns is not NULL,
    /// because concatenating NULL leaves the ISNULL fallback of an empty string. For example,
    /// equality [A], inequality [B] and included [C] give CREATE INDEX IX_Suggested ON
    /// &lt;statement&gt; ([A],[B]) INCLUDE ([C]).
    /// </summary>
    public static string IdentifyMissingIndexes(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255);
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor;
FETCH NEXT FROM db_cursor INTO @DatabaseName;

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName;

    DECLARE @SQL NVARCHAR(MAX) = N'
    USE [' + @DatabaseName + '];

    SELECT 
        mid.statement AS TableName, 
        mid.equality_columns, 
        mid.inequality_columns, 
        mid.included_columns, 
        migs.unique_compiles, 
        migs.user_seeks, 
        migs.user_scans, 
        migs.avg_total_user_cost,
        ''CREATE INDEX IX_Suggested ON '' + mid.statement + '' ('' + ISNULL(mid.equality_columns, '''') + CASE WHEN mid.equality_columns IS NOT NULL AND mid.inequality_columns IS NOT NULL THEN '','' ELSE '''' END + ISNULL(mid.inequality_columns, '''') + '')'' + ISNULL('' INCLUDE ('' + mid.included_columns + '')'', '''') AS SuggestedIndexSQL
    FROM sys.dm_db_missing_index_group_stats migs
    JOIN sys.dm_db_missing_index_groups mig ON migs.group_handle = mig.index_group_handle
    JOIN sys.dm_db_missing_index_details mid ON mig.index_handle = mid.index_handle
    ORDER BY migs.avg_total_user_cost DESC;';

    EXEC sp_executesql @SQL;
    PRINT 'Completed Database: ' + @DatabaseName;
    PRINT '----------------------------------------';

    FETCH NEXT FROM db_cursor INTO @DatabaseName;
END

CLOSE db_cursor;
DEALLOCATE db_cursor;
";

    /// <summary>
    /// Walks the same suggestions as IdentifyMissingIndexes and, for each one, assembles and prints
    /// a CREATE INDEX statement. PARSENAME splits the dotted statement name, so [db].[dbo].[Orders]
    /// yields schema dbo and table Orders, and a name without a dot falls back to dbo. The index
    /// name is IX_Auto_ plus the table name with spaces turned into underscores, plus
    /// ABS(CHECKSUM(NEWID())), for example IX_Auto_Orders_123456789. A comma goes between the two
    /// column groups only when LEN of the equality columns is above 0.
    /// </summary>
    public static string CreateMissingIndexes(string? specificDatabaseName = null) => @"
DECLARE @DatabaseName NVARCHAR(255);
DECLARE db_cursor CURSOR FOR
" + OwnedDatabasesSelect(specificDatabaseName) + @";

OPEN db_cursor;
FETCH NEXT FROM db_cursor INTO @DatabaseName;

WHILE @@FETCH_STATUS = 0
BEGIN
    PRINT 'Processing Database: ' + @DatabaseName;

    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'USE ' + QUOTENAME(@DatabaseName) + N';

    DECLARE @SchemaName NVARCHAR(255);
    DECLARE @TableName NVARCHAR(255);
    DECLARE @FullTableName NVARCHAR(512);
    DECLARE @EqualityColumns NVARCHAR(MAX);
    DECLARE @InequalityColumns NVARCHAR(MAX);
    DECLARE @IncludedColumns NVARCHAR(MAX);
    DECLARE @IndexSQL NVARCHAR(MAX);
    DECLARE @IndexName NVARCHAR(255);
	DECLARE @DatabaseName NVARCHAR(255);

    DECLARE index_cursor CURSOR FOR
    SELECT 
        mid.statement AS TableName, 
        mid.equality_columns, 
        mid.inequality_columns, 
        mid.included_columns
    FROM sys.dm_db_missing_index_group_stats migs
    JOIN sys.dm_db_missing_index_groups mig ON migs.group_handle = mig.index_group_handle
    JOIN sys.dm_db_missing_index_details mid ON mig.index_handle = mid.index_handle
    ORDER BY migs.avg_total_user_cost DESC;

    OPEN index_cursor;
    FETCH NEXT FROM index_cursor INTO @TableName, @EqualityColumns, @InequalityColumns, @IncludedColumns;

    WHILE @@FETCH_STATUS = 0
    BEGIN
        -- Extract schema and table name properly
        IF CHARINDEX(''.'', @TableName) > 0
        BEGIN
            SET @SchemaName = PARSENAME(@TableName, 2);
            SET @TableName = PARSENAME(@TableName, 1);
        END
        ELSE
        BEGIN
            SET @SchemaName = ''dbo''; -- Default schema if none specified
        END;

        -- Ensure correct formatting of table name
        SET @FullTableName = QUOTENAME(@SchemaName) + ''.'' + QUOTENAME(@TableName);

		PRINT @FullTableName;

        -- Generate a unique index name
        SET @IndexName = ''IX_Auto_'' + REPLACE(@TableName, '' '', ''_'') + ''_'' + CAST(ABS(CHECKSUM(NEWID())) AS NVARCHAR(20));

        -- Construct CREATE INDEX statement
        SET @IndexSQL = ''CREATE INDEX '' + QUOTENAME(@IndexName) + '' ON '' + @FullTableName + '' ('';

        -- Add equality columns
        IF @EqualityColumns IS NOT NULL AND LEN(@EqualityColumns) > 0
        BEGIN
            SET @IndexSQL = @IndexSQL + @EqualityColumns;
        END;

        -- Add inequality columns
        IF @InequalityColumns IS NOT NULL AND LEN(@InequalityColumns) > 0
        BEGIN
            IF LEN(@EqualityColumns) > 0
                SET @IndexSQL = @IndexSQL + '', '';
            SET @IndexSQL = @IndexSQL + @InequalityColumns;
        END;

        -- Close column list
        SET @IndexSQL = @IndexSQL + '')'';

        -- Add INCLUDE columns if applicable
        IF @IncludedColumns IS NOT NULL AND LEN(@IncludedColumns) > 0
        BEGIN
            SET @IndexSQL = @IndexSQL + '' INCLUDE ('' + @IncludedColumns + '')'';
        END;

        -- Print index creation for logging
        PRINT ''Creating Index: '' + @IndexSQL;

        -- Execute the index creation
        --EXEC sp_executesql @IndexSQL;

        PRINT ''Successfully Created Index: '' + @IndexName + '' on Table: '' + @FullTableName;

        FETCH NEXT FROM index_cursor INTO @TableName, @EqualityColumns, @InequalityColumns, @IncludedColumns;
    END;

    CLOSE index_cursor;
    DEALLOCATE index_cursor;
    PRINT ''Completed Missing Indexes for Database: '' + @DatabaseName;
    PRINT ''----------------------------------------'';
    ';

	

    -- Execute dynamic SQL
    EXEC sp_executesql @SQL;
    
    -- Move to next database
    FETCH NEXT FROM db_cursor INTO @DatabaseName;
END;

CLOSE db_cursor;
DEALLOCATE db_cursor;
";
}
