namespace AlveTro.Services;

/// <summary>
/// Names of the shared SQL scripts the import loads from the SQL script folder; a member's name is
/// the script's file name without the .sql extension (used through nameof).
/// </summary>
public enum ImportSqlScriptName
{
    /// <summary>
    /// The BULK INSERT of a data file into the BCP table, with {BCPTableName},
    /// {BCPFormatFileName}, {BCPImportDataFileName} and '{FirstRow}' to fill in.
    /// </summary>
    BCPBulkImportCommand
}
