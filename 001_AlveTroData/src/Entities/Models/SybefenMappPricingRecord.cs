/*
 * Holds one pricing row keyed by a stock number, with two decimal price amounts, optional class
 * and department codes, timestamps and a row version.
 */
using System;

namespace AlveTro.Data.Entities.Models
{
    /// <summary>
    /// SybefenStockNum is declared non-null, so it must be assigned before saving.
    /// </summary>
    public class SybefenMappPricingRecord
    {
        public string SybefenStockNum { get; set; } = null!;
        public decimal MapPriceAmt { get; set; }
        public short? MdseClassCd { get; set; }
        /// <summary>
        /// DeptNum is a nullable byte, so it can only hold values from 0 to 255.
        /// </summary>
        public byte? DeptNum { get; set; }
        public decimal ImapPriceAmt { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? ChangeDate { get; set; }
        public DateTime? DeleteDate { get; set; }
        public byte[]? RowVersion { get; set; }
    }
}
