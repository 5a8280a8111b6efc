using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    /// <summary>
    /// Purchase history record of a mailbox report: thirteen monthly buckets, H0 being the month
    /// of CurrentMonthDate.
    /// </summary>
    public class DRAVEZAMailBoxPurchaseHistory
    {
        public Int32 Id { get; set; }
        /// <summary>
        /// Key of the owning report, matching the DRAVEZAMailBoxReports navigation by naming
        /// convention.
        /// </summary>
        public Int32 DRAVEZAMailBoxReportsId { get; set; }
        public String Recordcode { get; set; }
        public String MemberNumber { get; set; }
        public String ItemNumber { get; set; }
        public String ProductCode { get; set; }
        public DateTime CurrentMonthDate { get; set; }
        public Decimal H0 { get; set; }
        public Decimal H1 { get; set; }
        public Decimal H2 { get; set; }
        public Decimal H3 { get; set; }
        public Decimal H4 { get; set; }
        public Decimal H5 { get; set; }
        public Decimal H6 { get; set; }
        public Decimal H7 { get; set; }
        public Decimal H8 { get; set; }
        public Decimal H9 { get; set; }
        public Decimal H10 { get; set; }
        public Decimal H11 { get; set; }
        public Decimal H12 { get; set; }
        /// <summary>
        /// Virtual, so a lazy-loading proxy can load the report on first access.
        /// </summary>
        public virtual DRAVEZAMailBoxReport DRAVEZAMailBoxReports { get; set; }
    }
}
