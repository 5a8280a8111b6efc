/*
 * Holds one card header row: card number, the store where it was activated, activation, completion
 * and last-used dates, original and current value, customer, job number, origin, type and rebate
 * text. Only the card number is declared without ?, and GCH_EXT repeats it under the same name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GCH
    {
        public string gch_card_number { get; set; }
        public string? gch_activated_in_store { get; set; }
        public NullableDateTime gch_activation_date { get; set; }
        public NullableDateTime gch_completion_date { get; set; }
        /// <summary>
        /// The original and current values are separate decimals, and the class derives neither
        /// from the other, so a card loaded at 50 and spent down to 20 needs both values set by the
        /// caller.
        /// </summary>
        public decimal? gch_orig_card_value { get; set; }
        public decimal? gch_curr_card_value { get; set; }
        public NullableDateTime gch_last_used_date { get; set; }
        public string? gch_customer { get; set; }
        public int? gch_job_number { get; set; }
        public string? gch_origin { get; set; }
        public string? gch_type { get; set; }
        public string? gch_rebate_id_from_estu { get; set; }
        public string? gch_rebate_desc_from_estu { get; set; }
    }
}
