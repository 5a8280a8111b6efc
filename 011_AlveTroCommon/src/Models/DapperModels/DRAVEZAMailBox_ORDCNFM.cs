using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// Header row of one order confirmation; its lines are DRAVEZAMailBox_ORDCNFM_Detail rows with
/// the same OrderID.
/// </summary>
[Table("DRAVEZAMailBox_ORDCNFM")]
public class DRAVEZAMailBox_ORDCNFM
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int OrderID { get; set; }
	public DateTime OrderDate { get; set; }
	public string? BillingInvoiceNumber { get; set; }
	public decimal TotalAmount { get; set; }
}
