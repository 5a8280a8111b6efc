/*
 * Carries one line item of a report: item and product codes, a price change, dates, three order
 * multiples with their costs, retail values and margins. Its filekey has the same name and type as
 * Report.filekey.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld;

public class ReportPCLineItem
{
    public int lineitemkeyPC { get; set; }
    public int filekey { get; set; }
    public string recordcode { get; set; }
    public string membernumber { get; set; }
    public string itemnumber { get; set; }
    public string productcodegtin { get; set; }
    public decimal? itempricechange { get; set; }
    public string unitofmeasure { get; set; }
    public string itemtype { get; set; }
    public string pricestatuscode { get; set; }
    /// <summary>
    /// effectivedate and the reorder and sale start and end dates are each DateTime?, so any one of
    /// them can be null independently of the others.
    /// </summary>
    public DateTime? effectivedate { get; set; }
    public string promostatuscode { get; set; }
    public DateTime? reorderstartdate { get; set; }
    public DateTime? reorderenddate { get; set; }
    public DateTime? salestartdate { get; set; }
    public string salecode { get; set; }
    public DateTime? saleenddate { get; set; }
    public string mbrcostoption { get; set; }
    /// <summary>
    /// Each of ordermult3, ordermult2 and ordermult1 is declared just before a decimal? cost, in
    /// order from smallestordermulticost to largestmulticost. The multiple is text while its cost
    /// is numeric.
    /// </summary>
    public string ordermult3 { get; set; }
    public decimal? smallestordermulticost { get; set; }
    public string ordermult2 { get; set; }
    public decimal? secondlargestmulticost { get; set; }
    public string ordermult1 { get; set; }
    public decimal? largestmulticost { get; set; }
    public decimal? memberretail { get; set; }
    /// <summary>
    /// grossmargin and the suggested margin fields are strings, while the retail values next to
    /// them are decimal?, so margin arithmetic needs parsing first.
    /// </summary>
    public string grossmargin { get; set; }
    public decimal? torlatecsuggestedretail { get; set; }
    public decimal? torlatecsuggestedauxretail { get; set; }
    public string torlatecsuggestedmargin { get; set; }
    public decimal? suggestedmvpretail { get; set; }
    public string suggestedmvpmargin { get; set; }
    public string mbrauxretailswitch { get; set; }
    public string auxunit { get; set; }
    public string auxqty { get; set; }
    public string statuscode { get; set; }
    public string personalsku { get; set; }
}
