/*
 * Maps a row of DataExtractorStoreInfo: per-store extraction settings, such as the file, table
 * name and counts, together with the last run's date and success, keyed by a database-generated
 * ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// Represents the table DataExtractorStoreInfo.
/// </summary>
[Table("DataExtractorStoreInfo")]
public class DataExtractorStoreInfo
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int ID { get; set; }

    public int BlocksToProcess { get; set; }

    public bool Excluded { get; set; }

    public string FileName { get; set; }

    /// <summary>
    /// Defaults to local time when the object is built, so a new row records that time unless it is
    /// set.
    /// </summary>
    public DateTime LastDateUpdated { get; set; } = DateTime.Now;

    public bool Success { get; set; }

    public DateTime? PriorLastUpdate { get; set; }

    public bool ProcessDeletedItems { get; set; }

    public string StoreMySqlTableName { get; set; }

    public string StoreNumber { get; set; }

    public int SkusToProcessCount { get; set; }
}
