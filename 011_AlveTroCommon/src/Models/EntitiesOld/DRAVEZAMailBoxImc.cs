/*
 * Holds one member item line from a mailbox report: vendor, department, member retail and margin,
 * personal SKU, two aux flags and the Op/Oq decimal pairs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxImc
    {
        public Int32 Id { get; set; }
        /// <summary>
        /// This is nullable, so a line can be stored without belonging to any report.
        /// </summary>
        public Int32? DRAVEZAMailBoxReportsId { get; set; }
        public String MemberNumber { get; set; }
        public String ItemNumber { get; set; }
        public String Vendor { get; set; }
        public String Dept { get; set; }
        public Decimal MemberRetail { get; set; }
        public Decimal MemberMargin { get; set; }
        public String PersonalSku { get; set; }
        public String AuxFlag { get; set; }
        public String AuxFlag2 { get; set; }
        /// <summary>
        /// These are non-nullable decimals, so they default to 0 on a new instance and can never be
        /// null.
        /// </summary>
        public Decimal Op1 { get; set; }
        public Decimal Oq1 { get; set; }
        public Decimal Op2 { get; set; }
        public Decimal Oq2 { get; set; }
        public virtual DRAVEZAMailBoxReport DRAVEZAMailBoxReports { get; set; }
    }
}
