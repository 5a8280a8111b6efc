/*
 * Holds one record of type codes and a description as plain strings, keyed by a non-nullable
 * integer record number that reads as 0 when unset, unlike the nullable integers of the sales row
 * classes.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_sls_set {
    public int dwqt_record_number { get; set; }
        
    public string dwqt_sales_transaction_type { get; set; }
        
    public string dwqt_sales_item_type { get; set; }
        
    public string dwqt_special_item_type { get; set; }
        
    public string dwqt_alternate_tendered_type { get; set; }
        
    public string dwqt_transaction_origin_type { get; set; }
        
    public string dwqt_special_fee_type { get; set; }
        
    public string dwqt_return_reason_type { get; set; }
        
    public string dwqt_description { get; set; }
}
