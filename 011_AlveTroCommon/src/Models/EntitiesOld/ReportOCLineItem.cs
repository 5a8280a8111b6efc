/*
 * Carries one line item of a report: member, invoice and item numbers, shipped quantities and
 * units, retail and cost values, codes, and order and shipping references. Its filekey has the
 * same name and type as Report.filekey. lineitemkeyOC is its own integer column.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class ReportOCLineItem
{
    public int lineitemkeyOC { get; set; }
    public int filekey { get; set; }
    public string recordcode { get; set; }
    public string membernumber { get; set; }
    public string dept { get; set; }
    public string billinginvoicenumber { get; set; }
    /// <summary>
    /// arinvoicedate is DateTime?, while estimatedinstockdate below is a string, so the string has
    /// to be parsed before any date comparison.
    /// </summary>
    public DateTime? arinvoicedate { get; set; }
    public string itemnumber { get; set; }
    /// <summary>
    /// quantityshipped, auxquantity, invoicepage and invoiceline are text, so arithmetic or numeric
    /// sorting needs parsing first. Compared as strings, "10" sorts before "9".
    /// </summary>
    public string quantityshipped { get; set; }
    public string unitshipped { get; set; }
    public string itemsubstituted { get; set; }
    public decimal? suggestedretail { get; set; }
    public decimal? memberretail { get; set; }
    public decimal? suggestedauxretail { get; set; }
    public string auxquantity { get; set; }
    public string auxunit { get; set; }
    public string margincode { get; set; }
    public decimal? itemmembercost { get; set; }
    public string classcode { get; set; }
    public string gridnumber { get; set; }
    public string promotionalcode { get; set; }
    public int? daycode { get; set; }
    public string statuscode { get; set; }
    public string ponumber { get; set; }
    public string substitutioninformation { get; set; }
    public string shippedproductcode { get; set; }
    public string orderedproductcode { get; set; }
    public string productorderswitch { get; set; }
    public string origincountry { get; set; }
    public string mbrpersonalsku { get; set; }
    public string invoicepage { get; set; }
    public string invoiceline { get; set; }
    public string totenumber { get; set; }
    public string ordertype { get; set; }
    public string picktype { get; set; }
    public string upstracking { get; set; }
    /// <summary>
    /// freightbilling is decimal? like the retail and cost amounts, so null means no charge is
    /// stored, which is not the same as 0.
    /// </summary>
    public decimal? freightbilling { get; set; }
    public string customerpo { get; set; }
    public string estimatedinstockdate { get; set; }
    public string torlatecfieldone { get; set; }
    public string torlatecfieldtwo { get; set; }
}
