/*
 * Maps the DRAVEZA_Costs table. For each SKU and store it holds nine nullable double costs,
 * Classic, Vision and PAR tiers 1 to 3, plus a nullable last-update time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("DRAVEZA_Costs")]
    public class DRAVEZA_Cost
    {
        /// <summary>
        /// SKU and StoreNumber both carry [Key], making the pair the row's identity; their lengths
        /// match those in LastStepTouch.
        /// </summary>
        [Key]
        [MaxLength(25)]
        public string SKU { get; set; }

        [Key]
        [MaxLength(10)]
        public string StoreNumber { get; set; }

        public double? Classic1Cost { get; set; }

        public double? Classic2Cost { get; set; }

        public double? Classic3Cost { get; set; }

        public double? Vision1Cost { get; set; }

        public double? Vision2Cost { get; set; }

        public double? Vision3Cost { get; set; }

        public double? PAR1Cost { get; set; }

        public double? PAR2Cost { get; set; }

        public double? PAR3Cost { get; set; }

        public DateTime? LastUpdate { get; set; }

    }
}
