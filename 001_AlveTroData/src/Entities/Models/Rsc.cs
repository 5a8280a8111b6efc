using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Data.Entities.Models;

/// <summary>
/// RSC - Retail Store Code. Used in SybefenCurrent and other tables.
///
/// ****Only for certain vendors
/// </summary>
public class Rsc
{
    /// <summary>
    /// Unique ID of the vendor. See <see cref="Vendor"/>
    /// </summary>
    public int VendorId { get; set; }
    /// <summary>
    /// Defaults to "Unknown" so DisplayName never yields an empty name for new, unfilled entries.
    /// </summary>
    public string Name { get; set; } = "Unknown";
    public string? Code { get; set; }
    public string? AlternateCode { get; set; }

    /// <summary>
    /// When this entry was created
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// When this entry was last updated
    /// </summary>
    public DateTime LastUpdate { get; set; }
    /// <summary>
    /// Null means active; setting a date soft-deletes the entry without removing the row.
    /// </summary>
    public DateTime? DeleteDate { get; set; }

    [NotMapped]
    public bool Deleted => DeleteDate != null;


    /// <summary>
    /// Computed on read and not stored, so it cannot be filtered or sorted in a database query.
    /// </summary>
    [NotMapped]
    public string? DisplayName
    {
        get
        {
            // The alternate code is appended in parentheses only when present, e.g. Code "A1",
            // AlternateCode "B2", Name "Main" gives "A1 (B2) - Main".
            var addon = (!String.IsNullOrEmpty(AlternateCode) ? $" ({AlternateCode})" : "");
            switch (VendorId)
            {
                case 1: //sybefen
                    return $"{Code}{addon} - {Name}";
                case 3:
                    return $"{Code}{addon} - {Name}";
                // Any other vendor shows the bare name, even when Code is set.
                default:
                    return Name;
            }
        }
    }

}
