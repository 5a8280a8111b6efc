namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Represents the legacy roundingSchemeDetail table structure for migration purposes.
/// This class maps the data that was stored in the LEGACY roundingSchemeDetail table.
/// All legacy columns are intentionally named exactly like the old database and code
/// (FromAmount, ToAmount, SetAmount) so that all existing business logic, queries,
/// and stored procedures continue to work without any change.
/// </summary>
public class RoundingSchemeLegacyDetail
{
    /// <summary>
    /// Column names mirror the legacy table, so renaming a property changes the mapped column
    /// unless a column name is configured.
    /// </summary>
    public int Id { get; set; }
    public int RoundingSchemeId { get; set; }
    /// <summary>
    /// Orders the bands of one scheme; RoundingSchemeId groups them.
    /// </summary>
    public int LevelIndex { get; set; }
    public decimal FromAmount { get; set; }
    public decimal ToAmount { get; set; }
    public decimal SetAmount { get; set; }
}
