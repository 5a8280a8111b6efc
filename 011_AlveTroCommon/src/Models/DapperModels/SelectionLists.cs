/*
 * Describes one entry of a named selection list, keyed by list name and item text together. It
 * also holds the item's ItemValue and StoreItem and VendorItem flags, so the same text can appear
 * in many lists.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("SelectionLists")]
    public class SelectionLists
    {
        [Key]
        public string SelectionListName { get; set; }
        [Key]
        public string ItemText { get; set; }
        public string ItemValue { get; set; }
        public bool StoreItem { get; set; }
        public bool VendorItem { get; set; }
    }
}
