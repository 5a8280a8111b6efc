/*
 * Holds one ship-to row for a customer, job number and ship-to number, with two parallel address
 * and contact sets: the plain cm_ fields and a matching cm_a-prefixed set.
 * cm_invoicing_address_to_use is a one-character string beside them, and the class itself doesn't
 * choose between the sets. Every member is a settable property that mirrors a SQL column, with no
 * logic.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CM
    {
        public string cm_customer { get; set; } // nvarchar(15)
        /// <summary>
        /// cm_job_number and cm_ship_to_number are non-nullable ints, so an unset value is 0 rather
        /// than null.
        /// </summary>
        public int cm_job_number { get; set; } // int
        public int cm_ship_to_number { get; set; } // int
        public string cm_invoicing_address_to_use { get; set; } // nvarchar(1)
        public string cm_ship_to_name { get; set; } // nvarchar(30)
        public string cm_ship_to_addr_1 { get; set; } // nvarchar(30)
        public string cm_ship_to_addr_2 { get; set; } // nvarchar(30)
        public string cm_ship_to_city { get; set; } // nvarchar(20)
        public string cm_ship_to_state { get; set; } // nvarchar(3)
        /// <summary>
        /// The postal code is split into a ten-character zip and a separate four-character
        /// plus-four field.
        /// </summary>
        public string cm_zip { get; set; } // nvarchar(10)
        public string cm_zip_plus_four { get; set; } // nvarchar(4)
        public string cm_ship_to_country { get; set; } // nvarchar(2)
        /// <summary>
        /// Phone and fax are each split into a three-character area code and a seven-character
        /// number, so a full number needs both parts.
        /// </summary>
        public string cm_area_code { get; set; } // nvarchar(3)
        public string cm_phone { get; set; } // nvarchar(7)
        public string cm_fax_area_code { get; set; } // nvarchar(3)
        public string cm_fax { get; set; } // nvarchar(7)
        public string cm_contact { get; set; } // nvarchar(50)
        public string cm_email_address { get; set; } // nvarchar(50)
        public string cm_primary_slsprsn { get; set; } // nvarchar(4)
        public string cm_secondary_slsprsn { get; set; } // nvarchar(4)
        public string cm_terms_code { get; set; } // nvarchar(2)
        public string cm_tax_code { get; set; } // nvarchar(2)
        /// <summary>
        /// The cm_a fields repeat the plain address, phone, fax, contact and email fields with
        /// identical sizes. The ship-to name has no a-prefixed copy.
        /// </summary>
        public string cm_aship_to_addr_1 { get; set; } // nvarchar(30)
        public string cm_aship_to_addr_2 { get; set; } // nvarchar(30)
        public string cm_aship_to_city { get; set; } // nvarchar(20)
        public string cm_aship_to_state { get; set; } // nvarchar(3)
        public string cm_azip { get; set; } // nvarchar(10)
        public string cm_azip_plus_four { get; set; } // nvarchar(4)
        public string cm_aship_to_country { get; set; } // nvarchar(2)
        public string cm_aarea_code { get; set; } // nvarchar(3)
        public string cm_aphone { get; set; } // nvarchar(7)
        public string cm_afax_area_code { get; set; } // nvarchar(3)
        public string cm_afax { get; set; } // nvarchar(7)
        public string cm_acontact { get; set; } // nvarchar(50)
        public string cm_aemail_address { get; set; } // nvarchar(50)
        public string cm_standard_selling_price { get; set; } // nvarchar(1)
        public string cm_split_bill_flag { get; set; } // nvarchar(1)
        /// <summary>
        /// An int?, so a missing percentage can be told apart from 0. Nothing here checks it
        /// against cm_split_bill_flag or against a 0 to 100 range.
        /// </summary>
        public int? cm_split_bill_percent { get; set; } // int
        public string cm_split_bill_customer_number { get; set; } // nvarchar(15)
        public string cm_category_plan { get; set; } // nvarchar(2)
        public string cm_address_type { get; set; } // nvarchar(1)

        public string cm_ship_method { get; set; } // nvarchar(1)
        
        public NullableDateTime cm_db_update_datetime { get; set; } // datetime       
    }
}
