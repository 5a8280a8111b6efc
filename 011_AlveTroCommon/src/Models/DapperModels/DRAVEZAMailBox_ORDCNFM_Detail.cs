/*
 * Maps one row of the DRAVEZAMailBox_ORDCNFM_Detail table, a detail line of an order confirmation,
 * as a flat set of settable properties. The Table, Key and DatabaseGenerated attributes name the
 * table and mark ID as an identity column filled by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("DRAVEZAMailBox_ORDCNFM_Detail")]
public class DRAVEZAMailBox_ORDCNFM_Detail
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	/// <summary>
	/// Unlike the other mailbox tables, these rows link through OrderID rather than through a
	/// DRAVEZAMailBox_ReportsID column.
	/// </summary>
	public int OrderID { get; set; }
	public string? RecordType { get; set; }
	public string? MemberNumber { get; set; }
	public string? BillingInvoiceNumber { get; set; }
	/// <summary>
	/// Nullable, so a line with no invoice date holds null rather than DateTime.MinValue.
	/// </summary>
	public DateTime? ARInvoiceDate { get; set; }
	public string? ItemNumber { get; set; }
	/// <summary>
	/// Quantities and units are kept as strings, so any arithmetic on them needs parsing first.
	/// </summary>
	public string? QuantityShipped { get; set; }
	public string? UnitShipped { get; set; }
	public string? ItemSubstituted { get; set; }
	public decimal SuggestedRetail { get; set; }
	public decimal MemberRetail { get; set; }
	public decimal SuggestedAuxRetail { get; set; }
	public string? AuxQty { get; set; }
	public string? AuxUnit { get; set; }
	public string? MarginCode { get; set; }
	public decimal ItemMemberCost { get; set; }
	public string? ClassCode { get; set; }
	public string? GridNumber { get; set; }
	public string? PromotionalCode { get; set; }
	/// <summary>
	/// DayCode is the only integer code field; MarginCode, ClassCode, PromotionalCode and
	/// StatusCode are strings.
	/// </summary>
	public int DayCode { get; set; }
	public string? StatusCode { get; set; }
	public string? PONUMBER { get; set; }
	public string? SubstitutionInformation { get; set; }
	public string? ShippedProductCode_GTIN { get; set; }
	public string? OrderedProductCode_GTIN { get; set; }
	public string? ProductOrderSwitch { get; set; }
	public string? CountryOfOrigin { get; set; }
	public string? MbrPersonalSKU { get; set; }
	public string? InvoicePage { get; set; }
	public string? InvoiceLine { get; set; }
	public string? ToteNumber { get; set; }
	public string? OrderType { get; set; }
	public string? PickType { get; set; }
	public string? SmallParcelTracking { get; set; }
	public decimal FreightBilling { get; set; }
	public string? CustomerPO { get; set; }
	/// <summary>
	/// Nullable like ARInvoiceDate, so a line with no restock estimate holds null.
	/// </summary>
	public DateTime? EstimatedInStockDate { get; set; }
}
