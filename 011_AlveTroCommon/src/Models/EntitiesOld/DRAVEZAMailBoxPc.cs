/*
 * Holds one item line of a mailbox report. It carries a GTIN product code and an Itempricechange
 * amount, plus effective, reorder and sale dates. It also has three order-multiple and cost pairs,
 * member and suggested retails with their margins, and aux retail data.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxPc
    {
        /// <summary>
        /// The name is neither Id nor DRAVEZAMailBoxPcId, so Entity Framework's naming convention
        /// alone would not choose this as the key.
        /// </summary>
        public Int32 LineItemKeyPc { get; set; }
        public Int32  DRAVEZAMailBoxReportsId { get; set; }
        /// <summary>
        /// FileKey and the report id are non-nullable integers, so both read 0 until they are
        /// assigned.
        /// </summary>
        public Int32  FileKey { get; set; }
        public String  RecordCode { get; set; }
        public String MemberNumber { get; set; }
        public String ItemNumber { get; set; }
        public String Productcodegtin { get; set; }
        /// <summary>
        /// Unlike in the order-confirmation record, money fields here are nullable decimals, so a
        /// missing price stays null instead of 0.
        /// </summary>
        public Decimal? Itempricechange { get; set; }
        public String Unitofmeasure { get; set; }
        public String Itemtype { get; set; }
        public String Pricestatuscode { get; set; }
        public DateTime? Effectivedate { get; set; }
        public String Promostatuscode { get; set; }
        public DateTime? Reorderstartdate { get; set; }
        public DateTime? Reorderenddate { get; set; }
        public DateTime? Salestartdate { get; set; }
        public String Salecode { get; set; }
        public DateTime? Saleenddate { get; set; }
        public String Mbrcostoption { get; set; }
        /// <summary>
        /// Each order multiple is a string paired with the nullable cost that follows it: multiple
        /// 3 with the smallest cost, 2 with the second largest, and 1 with the largest.
        /// </summary>
        public String Ordermult3 { get; set; }
        public Decimal? Smallestordermulticost { get; set; }
        public String Ordermult2 { get; set; }
        public Decimal? Secondlargestmulticost { get; set; }
        public String Ordermult1 { get; set; }
        public Decimal? Largestmulticost { get; set; }
        public Decimal? Memberretail { get; set; }
        /// <summary>
        /// Margins are kept as strings while the matching retails are decimals.
        /// </summary>
        public String Grossmargin { get; set; }
        public Decimal? Torlatecsuggestedretail { get; set; }
        public Decimal? Torlatecsuggestedauxretail { get; set; }
        public String Torlatecsuggestedmargin { get; set; }
        public Decimal? Suggestedmvpretail { get; set; }
        public String Suggestedmvpmargin { get; set; }
        public String Mbrauxretailswitch { get; set; }
        public String Auxunit { get; set; }
        public String Auxqty { get; set; }
        public String Statuscode { get; set; }
        public String Personalsku { get; set; }
        public virtual DRAVEZAMailBoxReport DRAVEZAMailBoxReports { get; set; }
    }
}
