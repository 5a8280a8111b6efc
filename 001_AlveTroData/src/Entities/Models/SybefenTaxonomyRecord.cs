/*
 * Holds one four-level taxonomy path, each level a code and description pair, with create, update,
 * change and delete times and a row version.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;


namespace AlveTro.Data.Entities.Models
{
    public class SybefenTaxonomyRecord
    {
        public int Id { get; set; }

        public string Lvl1TaxoCd { get; set; }

        public string Lvl1DescTx { get; set; }
        public string Lvl2TaxoCd { get; set; }

        public string Lvl2DescTx { get; set; }

        public string Lvl3TaxoCd { get; set; }

        public string Lvl3DescTx { get; set; }

        public string Lvl4TaxoCd { get; set; }

        public string Lvl4DescTx { get; set; }

        /// <summary>
        /// CreateDate and LastUpdate are non-nullable with no defaults, so they read as
        /// DateTime.MinValue until set, while ChangeDate and DeleteDate stay null.
        /// </summary>
        public DateTime CreateDate { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime? ChangeDate { get; set; }


        public DateTime? DeleteDate { get; set; }

        public byte[]? RowVersion { get; set; }
    }

}
