/*
 * Holds one order-confirmation record from a mailbox report, tied to its report. It covers invoice
 * details, ordered and shipped item data, retail and cost figures, order and pick types, tracking
 * and freight. Most fields are kept as strings, including the quantities and the estimated
 * in-stock date.
 */
using System;
using System.Numerics;
namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxOrderConfirmation
    {
        public Int32 Id { get; set; }
        /// <summary>
        /// Required, unlike DRAVEZAMailBoxImc's nullable report id.
        /// </summary>
        public Int32  DRAVEZAMailBoxReportsId { get; set; }
        public String Recordcode { get; set; }
        public String MemberNumber { get; set; }
        public String Dept { get; set; }
        public String Billinginvoicenumber { get; set; }
        /// <summary>
        /// Arinvoicedate is the only DateTime-typed field in the class and is nullable.
        /// </summary>
        public DateTime? Arinvoicedate { get; set; }
        public String ItemNumber { get; set; }
        /// <summary>
        /// Quantities are stored as text, so any arithmetic on them needs parsing first.
        /// </summary>
        public String Quantityshipped { get; set; }
        public String Unitshipped { get; set; }
        public String Itemsubstituted { get; set; }
        /// <summary>
        /// These retail and cost decimals are non-nullable and default to 0 on a new instance.
        /// </summary>
        public Decimal Suggestedretail { get; set; }
        public Decimal Memberretail { get; set; }
        public Decimal Suggestedauxretail { get; set; }
        public String Auxquantity { get; set; }
        public String Auxunit { get; set; }
        public String Margincode { get; set; }
        public Decimal Itemmembercost { get; set; }
        public String Classcode { get; set; }
        public String Gridnumber { get; set; }
        public String Promotionalcode { get; set; }
        /// <summary>
        /// Daycode is the only integer field apart from the Id and report keys.
        /// </summary>
        public Int32 Daycode { get; set; }
        public String Statuscode { get; set; }
        public String Ponumber { get; set; }
        public String Substitutioninformation { get; set; }
        public String Shippedproductcode { get; set; }
        public String Orderedproductcode { get; set; }
        public String Productorderswitch { get; set; }
        public String Origincountry { get; set; }
        public String Mbrpersonalsku { get; set; }
        public String Invoicepage { get; set; }
        public String Invoiceline { get; set; }
        public String Totenumber { get; set; }
        public String Ordertype { get; set; }
        public String Picktype { get; set; }
        public String Upstracking { get; set; }
        public Decimal Freightbilling { get; set; }
        public String Torlatecfieldone { get; set; }
        public String Customerpo { get; set; }
        public String Torlatecfieldtwo { get; set; }
        /// <summary>
        /// This is stored as a string rather than a DateTime, so this class enforces no date format
        /// on it.
        /// </summary>
        public String Estimatedinstockdate { get; set; }
        /// <summary>
        /// Navigation to the owning report, matched to DRAVEZAMailBoxReportsId because the
        /// navigation name plus Id forms the foreign key name.
        /// </summary>
        public virtual DRAVEZAMailBoxReport DRAVEZAMailBoxReports { get; set; }
    }
}
