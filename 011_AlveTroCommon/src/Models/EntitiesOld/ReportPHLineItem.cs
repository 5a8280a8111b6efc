/*
 * Carries one line item tied by filekey to a report, with store, member, SKU and product codes, a
 * nullable table count and purchases kept as text.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class ReportPHLineItem
{
    public int lineitemkeyPH { get; set; }
    public int filekey { get; set; }
    public string recordcode { get; set; }
    public string StoreNumber { get; set; }
    public string membernumber { get; set; }
    public string torlatecsku { get; set; }
    public string productcode { get; set; }
    public int? tablecount { get; set; }
    public string tablememberpurchases { get; set; }
}
