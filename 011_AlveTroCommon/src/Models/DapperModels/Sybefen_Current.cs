/*
 * Maps a row of Sybefen_Current: one item's current and new retail and level prices, vendor
 * details, classification codes, cost figures, status flags and change dates. Several numeric
 * fields start at zero, and all dates are nullable.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("Sybefen_Current")]
    public class Sybefen_Current
    {
        /// <summary>
        /// Both SKU and RSC carry [Key], so the pair together marks the row's key, not either one
        /// alone.
        /// </summary>
        [Key]
        public string SKU { get; set; }

        [Key]
        public string RSC { get; set; }

        public string Description { get; set; }

        public decimal SybefenRetail { get; set; }

        public decimal Level1 { get; set; }

        public decimal Level2 { get; set; }

        public string VendorNumber { get; set; }

        public string VendorName { get; set; }

        public string Dept { get; set; }

        public string MC { get; set; }

        public string PG { get; set; }

        public double DOM { get; set; } = 0;

        public int RU { get; set; } = 0;

        public double RDOM { get; set; } = 0;

        public double DealerCost { get; set; } = 0;

        public double HC { get; set; } = 0;

        public string PrivateLabel { get; set; }

        public string PS { get; set; }

        public string VC { get; set; }

        public string Conv { get; set; }

        public string Nbr { get; set; }

        public string Sup { get; set; }

        public string Ult { get; set; }

        public string MfgNumber { get; set; }

        public DateTime? CreateDate { get; set; }

        public DateTime? LastUpdate { get; set; }

        public DateTime? LastPriceChange { get; set; }

        public bool InUpdate { get; set; }

        public bool Active { get; set; }

        public int RSCCount { get; set; } = 0;

        public string ParentRSC { get; set; }

        public DateTime? MSUChangeDate { get; set; }

        public decimal MSURetail { get; set; }

        public decimal MSURetailPrior { get; set; }

        /// <summary>
        /// The New price fields sit beside SybefenRetail, Level1 and Level2. Nothing in this class
        /// copies values between the two sets.
        /// </summary>
        public decimal SybefenRetailNew { get; set; }

        public decimal Level1New { get; set; }

        public decimal Level2New { get; set; }

        public bool KVISku { get; set; }

        public bool KVCSku { get; set; }

        public bool Discontinued { get; set; }

        public DateTime? DiscontinuedDate { get; set; }

        /// <summary>
        /// ROWVERSION is nullable and stays null until it is assigned.
        /// </summary>
        public byte[]? ROWVERSION { get; set; }
    }
}
