/*
 * Links a catalog and SKU to a catalog SKU and its dept, class and fineline. It adds string flags
 * for where values come from and where the item exists, an origin, and an update date with
 * separate time text.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCIDCF
    {
        public string? tcidcf_catalog { get; set; }

        public string? tcidcf_sku { get; set; }

        public string? tcidcf_catalog_sku { get; set; }

        public string? tcidcf_dept { get; set; }

        public string? tcidcf_class { get; set; }

        public string? tcidcf_fineline { get; set; }

        /// <summary>
        /// These three flags are strings whose allowed values this class does not check.
        /// </summary>
        public string? tcidcf_dcf_values_from_flag { get; set; }

        public string? tcidcf_exists_in_flag { get; set; }

        public string? tcidcf_exists_catalog_flag { get; set; }

        public string? tcidcf_origin { get; set; }

        public NullableDateTime? tcidcf_update_date { get; set; }

        /// <summary>
        /// Kept apart from tcidcf_update_date and never parsed here, so a caller has to join the
        /// two itself.
        /// </summary>
        public string? tcidcf_update_time { get; set; }

        public NullableDateTime? tcidcf_db_update_datetime { get; set; }
    }
}
