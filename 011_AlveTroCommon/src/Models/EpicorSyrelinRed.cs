/*
 * Row with an item number, a one-character store code, its converted store number, and a creation
 * time that defaults to the local time.
 */
namespace AlveTro.Common.Models
{
    using System;

    public class EpicorSyrelinRed
    {
        public string inx_item_number { get; set; }

        public char inx_store { get; set; }

        public string ConvertedStoreNumber { get; set; }

        public DateTime CreateDate { get; set; } = DateTime.Now;
    }
}
