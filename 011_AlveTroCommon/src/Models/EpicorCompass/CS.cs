/*
 * Holds a customer, SKU and customer SKU as three strings plus a nullable update timestamp, with
 * no job number.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class CS
{
    public string cs_customer { get; set; }
    public string cs_sku { get; set; }
    public string cs_customer_sku { get; set; }
    public NullableDateTime? cs_db_update_datetime { get; set; }
}
