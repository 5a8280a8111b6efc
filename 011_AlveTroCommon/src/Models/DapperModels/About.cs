using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// Represents the "About" table, where the application stores its version
/// and configuration tracking details.
/// </summary>
[Table("About")]
public class About
{
    /// <summary>
    /// The Setting name is the key, so each setting has one row.
    /// </summary>
    [Key]

    public string Setting { get; set; }

    public string Value { get; set; }

    public string ComputerName { get; set; }
}
