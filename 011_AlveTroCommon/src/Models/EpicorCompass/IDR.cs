/*
 * Holds one issuer row: an id, an abbreviated and a full name, a country code and an update
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class IDR
    {
        /// <summary>
        /// The id is the only member declared without ?.
        /// </summary>
        public string idr_issuer_id { get; set; }
        public string? idr_issuer_abbrev_name { get; set; }
        public string? idr_issuer_name { get; set; }
        public string? idr_issuer_country_code { get; set; }
        public NullableDateTime idr_db_update_datetime { get; set; }
    }
}
