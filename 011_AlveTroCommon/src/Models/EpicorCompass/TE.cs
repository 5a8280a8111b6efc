/*
 * Holds one TE record as a flat set of auto-properties with no behaviour, so anything that fills,
 * reads or checks these values lives outside this class. The te_-prefixed properties cover journal
 * numbering, printer and form settings repeated per document kind, display switches and security
 * fields. Every value except te_terminal_number and te_db_update_datetime is nullable, so a new
 * instance carries null in each of them until something assigns it.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

/// <summary>
/// If instances are bound to or from another source by property name, the exact snake_case spelling
/// of each property is what ties them together, so renaming one would break that binding even
/// though the C# still compiles.
/// </summary>
public class TE
{
    /// <summary>
    /// Non-nullable int, so an instance where this was never set reports 0, and a caller cannot
    /// tell "not assigned" from terminal number 0 without other context; TE_EXT carries a property
    /// with the same name and type.
    /// </summary>
    public int te_terminal_number { get; set; }
    public string? te_username { get; set; }
    public string? te_default_username { get; set; }
    public string? te_lockin_store { get; set; }
    public string? te_pos_training_in_progress { get; set; }
    /// <summary>
    /// The three journal properties are int? rather than int, so null means no value was supplied
    /// and has to be handled before any arithmetic on them.
    /// </summary>
    public int? te_journal_number { get; set; }
    public int? te_old_journal_number { get; set; }
    public int? te_journal_rollover { get; set; }
    public string? te_printer_type { get; set; }
    public string? te_printers { get; set; }
    public string? te_form_type { get; set; }
    public string? te_40_column_order_trx { get; set; }
    public string? te_print_cost_gp { get; set; }
    public string? te_invoice_printer_number { get; set; }
    /// <summary>
    /// Settings like this one and the *_flag properties are string? rather than bool, so the class
    /// enforces no set of allowed values and readers must compare the text themselves, with null as
    /// a separate state from any stored text.
    /// </summary>
    public string? te_credit_checking { get; set; }
    public string? te_return_to_header { get; set; }
    public string? te_dsply_qty_na_msg { get; set; }
    public string? te_dsply_matrix_prices { get; set; }
    public string? te_dsply_cost_on_inquiry { get; set; }
    public string? te_save_offline_pos_tran { get; set; }
    public string? te_print_loading_receipt_flag { get; set; }
    public string? te_menu_function { get; set; }
    public string? te_estimate_printer_type { get; set; }
    public string? te_order_printer_type { get; set; }
    public string? te_invoice_printer_type { get; set; }
    public string? te_transfer_printer_type { get; set; }
    public string? te_receipt_printer_type { get; set; }
    public string? te_log_to_cred_auth_log_flag { get; set; }
    public string? te_auto_dsp_due_date_window_fg { get; set; }
    public string? te_ext_desc_display_at_pos_flg { get; set; }
    public string? te_use_nex_in_pos_flag { get; set; }
    public string? te_order_yard_ticket { get; set; }
    public string? te_transfer_yard_ticket { get; set; }
    public string? te_check_guarantee_allowed { get; set; }
    public string? te_bar_code_scanning_allwd { get; set; }
    public string? te_display_running_gp { get; set; }
    /// <summary>
    /// Printer selections such as this one are int? numbers kept apart from the string? printer
    /// lists such as te_printers, and nothing in this class keeps a number and a list consistent
    /// with each other.
    /// </summary>
    public int? te_default_printer { get; set; }
    public string? te_special_security { get; set; }
    public string? te_saved_special_security { get; set; }
    public string? te_cust_display_flag { get; set; }
    public string? te_qv_default_sequence { get; set; }
    public string? te_qv_default_display { get; set; }
    public string? te_prompt_to_backorder_qty { get; set; }
    public string? te_terminal_type { get; set; }
    public string? te_lumber_units_to_print { get; set; }
    public string? te_cursor_in_qty_field { get; set; }
    public string? te_backorder_pick_ticket { get; set; }
    public string? te_mw_print_shop_order { get; set; }
    public int? te_mw_shop_order_printer { get; set; }
    public string? te_pick_ticket_seq { get; set; }
    /// <summary>
    /// From here the estimate, order, invoice, transfer, yard and receipt settings repeat a few
    /// kinds of property (printer number, form type, print sequence, column header, printer list,
    /// spacing), though not every kind has all of them; adding a document kind means adding each
    /// matching property by hand, since no collection or per-kind type groups them.
    /// </summary>
    public int? te_estimate_printer_number { get; set; }
    public int? te_order_printer_number { get; set; }
    public int? te_scrn2_invoice_printer_no { get; set; }
    public int? te_transfer_printer_number { get; set; }
    public int? te_yard_printer_number { get; set; }
    public int? te_receipt_printer_no { get; set; }
    public string? te_estimate_form_type { get; set; }
    public string? te_order_form_type { get; set; }
    public string? te_invoice_form_type { get; set; }
    public string? te_transfer_form_type { get; set; }
    public string? te_yard_form_type { get; set; }
    public string? te_receipt_form_type { get; set; }
    public string? te_estimate_print_seq { get; set; }
    public string? te_order_print_seq { get; set; }
    public string? te_invoice_print_seq { get; set; }
    public string? te_transfer_print_seq { get; set; }
    public string? te_receipt_print_seq { get; set; }
    public string? te_order_print_sugg_loc { get; set; }
    public string? te_invoice_print_sugg_loc { get; set; }
    public string? te_receipt_print_sugg_loc { get; set; }
    public int? te_estimate_order_doc_no { get; set; }
    public string? te_estimate_print_col_header { get; set; }
    public string? te_order_print_col_header { get; set; }
    public string? te_invoice_print_col_header { get; set; }
    public string? te_transfer_print_col_header { get; set; }
    public string? te_yard_print_col_header { get; set; }
    public string? te_receipt_print_col_header { get; set; }
    public string? te_journal_num_by_type { get; set; }
    public string? te_estimate_printers { get; set; }
    public string? te_order_printers { get; set; }
    public string? te_invoice_printers { get; set; }
    public string? te_transfer_printers { get; set; }
    public string? te_receipt_printers { get; set; }
    public string? te_system_receipt_printer { get; set; }
    public string? te_estimate_spacing { get; set; }
    public string? te_order_spacing { get; set; }
    public string? te_invoice_spacing { get; set; }
    public string? te_transfer_spacing { get; set; }
    public string? te_receipt_spacing { get; set; }
    public string? te_rf_terminal_in_use_flag { get; set; }
    public string? te_display_price_code_flag { get; set; }
    public string? te_show_job_list_at_pos_flag { get; set; }
    public string? te_auto_fax_from_pos_flag { get; set; }
    public string? te_remote_mgr_override_id { get; set; }
    /// <summary>
    /// NullableDateTime is a project type that sits in the AlveTro.Models.EpicorCompass
    /// namespace, and the using directive above exists only to bring it in.
    /// </summary>
    public NullableDateTime te_db_update_datetime { get; set; }
}
