using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Purchase Order Comments (Shipping and Description)
    /// </summary>
    public class PUCS
    {
        /// <summary>
        /// PO Number.
        /// </summary>
        public string pucs_po_number { get; set; } = null!;

        /// <summary>
        /// Build Date.
        /// </summary>
        public NullableDateTime pucs_date { get; set; } = null!;

        /// <summary>
        /// Shipping Information Time.
        /// </summary>
        public int pucs_time { get; set; }

        /// <summary>
        /// Order Instruction Line Number.
        /// </summary>
        public int pucs_instruction_number { get; set; }

        /// <summary>
        /// Display Time.
        /// </summary>
        public string? pucs_display_time { get; set; }

        /// <summary>
        /// Terminal User ID.
        /// </summary>
        public string? pucs_user { get; set; }

        /// <summary>
        /// Store.
        /// </summary>
        public string? pucs_store { get; set; }

        /// <summary>
        /// Terminal Number.
        /// </summary>
        public int? pucs_terminal { get; set; }

        /// <summary>
        /// Terminal Program Number.
        /// </summary>
        public string? pucs_program { get; set; }

        /// <summary>
        /// Event Number.
        /// </summary>
        public int? pucs_event { get; set; }

        /// <summary>
        /// Source.
        /// </summary>
        public int? pucs_source { get; set; }

        /// <summary>
        /// Sub-Source.
        /// </summary>
        public string? pucs_sub_source { get; set; }

        /// <summary>
        /// Supplier Instruction Line for Shipping Instructions.
        /// </summary>
        public string? pucs_s_instruction_line { get; set; }

        /// <summary>
        /// DB Update Date/Time
        /// </summary>
        public NullableDateTime pucs_db_update_datetime { get; set; } = null!;
    }
}
