/*
 * Holds one record per transaction and store, with no logic. It carries customer, user, technician
 * and status, contact and ship-to text, and equipment and service descriptions. It also has four
 * invoice number and store pairs, three service-order codes, four extra prompts and several dates.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SOH
{
    /// <summary>
    /// Non-nullable int, unlike most numbers here, so an unset transaction number reads 0, not
    /// null, and cannot be told apart from a real 0.
    /// </summary>
    public int soh_transaction_number { get; set; }
    public string soh_store_number { get; set; }
    public NullableDateTime soh_creation_date { get; set; }
    public string soh_identifier { get; set; }
    public string soh_customer_number { get; set; }
    public int? soh_customer_job_number { get; set; }
    public string soh_user { get; set; }
    public int? soh_terminal { get; set; }
    public string soh_technician { get; set; }
    public string soh_status { get; set; }
    public string soh_email_address { get; set; }
    public string soh_equipment_description { get; set; }
    public string soh_service_description { get; set; }
    public string soh_comment { get; set; }
    public NullableDateTime soh_date_needed { get; set; }
    /// <summary>
    /// Invoice numbers and stores come in four numbered pairs; pair 2 uses _number_2 with _store_2,
    /// and a fifth invoice has no slot.
    /// </summary>
    public string soh_invoice_number_1 { get; set; }
    public string soh_invoice_store_1 { get; set; }
    public string soh_invoice_number_2 { get; set; }
    public string soh_invoice_store_2 { get; set; }
    public string soh_invoice_number_3 { get; set; }
    public string soh_invoice_store_3 { get; set; }
    public string soh_invoice_number_4 { get; set; }
    public string soh_invoice_store_4 { get; set; }
    public string soh_ship_to_name { get; set; }
    public string soh_ship_to_addr_1 { get; set; }
    public string soh_ship_to_addr_2 { get; set; }
    public string soh_ship_to_addr_3 { get; set; }
    public string soh_area_code { get; set; }
    public string soh_phone_no { get; set; }
    public string soh_equipment_location { get; set; }
    public string soh_service_order_code_1 { get; set; }
    public string soh_service_order_code_2 { get; set; }
    public string soh_service_order_code_3 { get; set; }
    public string soh_sales_rep { get; set; }
    /// <summary>
    /// Held as a string despite the name, so arithmetic needs a parse first, e.g. int.Parse("3")
    /// gives 3.
    /// </summary>
    public string soh_serv_ord_equip_field_count { get; set; }
    public string soh_type { get; set; }
    public string soh_addtl_prompt_1 { get; set; }
    public string soh_addtl_prompt_2 { get; set; }
    public string soh_addtl_prompt_3 { get; set; }
    public string soh_addtl_prompt_4 { get; set; }
    public string soh_firearm_acq_sent_flag { get; set; }
    public string soh_equipment_description_2 { get; set; }
    public string soh_equipment_description_3 { get; set; }
    public NullableDateTime soh_db_update_datetime { get; set; }
}
