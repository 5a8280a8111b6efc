/*
 * Maps a store's StoreChar and POSStoreNumber to StoreNumber and ConvertedStoreNumber, with
 * Exclude and NewOrUnknown flags that default to false.
 */
namespace AlveTro.Common.Models.DapperModels
{
    public class MySqlStoreConversion
    {
        public char StoreChar { get; set; }
        public string? POSStoreNumber { get; set; }
        public string? StoreNumber { get; set; } 
        public string? ConvertedStoreNumber { get; set; }
        public bool Exclude { get; set; }
        public bool NewOrUnknown { get; set; }
    }
}
