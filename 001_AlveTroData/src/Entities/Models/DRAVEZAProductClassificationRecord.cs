/*
 * Holds one classification row. Its ID is the value that a SKU classification row's
 * ProductClassificationID refers to, while ParentID and ClassificationType are free text.
 */
namespace AlveTro.Data.Entities.Models;

public class DRAVEZAProductClassificationRecord
{
    // 0 - 2: classification identifiers
    public string? ID { get; set; }
    public string? ParentID { get; set; }
    public string? Description { get; set; }

    public string? ClassificationType { get; set; }

    public DateTime? LoadDate { get; set; }

    public DateTime? CreateDate { get; set; }

    public DateTime? DeleteDate { get; set; }

    public byte[]? RowVersion { get; set; }
}
