/*
 * Maps a row of the CustomGroups table: a named group tied to a strategy and a store, with an
 * active flag, rule text and a step number.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("CustomGroups")]
public class CustomGroup
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int GroupID { get; set; }

    public string StrategyName { get; set; }

    public string GroupName { get; set; }

    public string StoreNumber { get; set; }

    public bool Active { get; set; }

    public string Description { get; set; }

    public string RuleText { get; set; }

    public int StepNumber { get; set; }

    /// <summary>
    /// NotMapped keeps Skus out of the table mapping, so it stays null unless code fills it.
    /// </summary>
    [NotMapped]
    public virtual List<CustomGroupSku>? Skus { get; set; }
}
