/*
 * Defines a mailbox report header with file type, member, header and download dates, version, and
 * expected and actual record counts. It owns four child collections whose records point back to it
 * through DRAVEZAMailBoxReportsId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxReport
    {
        public DRAVEZAMailBoxReport()
        {
            // All four collections start empty, so a newly built report can take child rows
            // without null checks.
            DRAVEZAMailBoxImcs = new List<DRAVEZAMailBoxImc>();
            DRAVEZAMailBoxOrderConfirmations = new List<DRAVEZAMailBoxOrderConfirmation>();
            DRAVEZAMailBoxPcs = new List<DRAVEZAMailBoxPc>();
            DRAVEZAMailBoxPurchaseHistories = new List<DRAVEZAMailBoxPurchaseHistory>();
        }

        public Int32  Id { get; set; }
        public String  FileType { get; set; }
        public String MemberNumber { get; set; }
        public DateTime? HeaderDate { get; set; }
        public String Version { get; set; }
        /// <summary>
        /// Both counts are nullable, and nothing in this class compares them.
        /// </summary>
        public Int32? ExpectedRecords { get; set; }
        public Int32? ActualRecords { get; set; }
        public DateTime? DownloadDate { get; set; }

        /// <summary>
        /// These virtual collections allow lazy loading through Entity Framework proxies.
        /// </summary>
        public virtual ICollection<DRAVEZAMailBoxImc> DRAVEZAMailBoxImcs { get; set; }
        public virtual ICollection<DRAVEZAMailBoxOrderConfirmation> DRAVEZAMailBoxOrderConfirmations { get; set; }
        public virtual ICollection<DRAVEZAMailBoxPc> DRAVEZAMailBoxPcs { get; set; }
        public virtual ICollection<DRAVEZAMailBoxPurchaseHistory> DRAVEZAMailBoxPurchaseHistories { get; set; }
    }
}
