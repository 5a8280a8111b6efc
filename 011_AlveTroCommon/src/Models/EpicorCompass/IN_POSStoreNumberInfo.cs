using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Store summary read from the IN table, one row per store code.
    /// </summary>
    [Table("IN")]
    public class IN_POSStoreNumberInfo
    {
        // The actual value of POS_Group
        public string in_store { get; set; }

        // The interpreted char value of the POS_Group for sorting and use
        public char? in_store_char => string.IsNullOrEmpty(in_store) ? null : (char)StoreUnicode;

        // The unicode value of the character
        public int StoreUnicode { get; set; }

        // The actual character for the StoreNumber
        public char StoreUnicode_char { get { return (char)StoreUnicode; } }
        /// <summary>
        /// in_store_char returns null for an empty in_store, but this property always converts
        /// StoreUnicode, so it yields char 0 when StoreUnicode is unset.
        /// </summary>
        public string StoreUnicode_char_string { get { return StoreUnicode_char.ToString(); } }

        // The count of the POS table
        public int SkuCount { get; set; }
    }
}
