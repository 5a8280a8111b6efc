/*
 * Holds one workflow activity row: instructions, type, status, category and priority ids, due,
 * created and last-action moments, source details, references to a customer, job, item, vendor or
 * document, and fifty extension text columns. Each date and time is split into a pair of
 * NullableDateTime fields, and optional numbers are nullable ints, so a missing database value
 * stays null instead of becoming zero.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Activity
    {
        /// <summary>
        /// The other wf_Activity rows in this namespace carry an int ActivityId too, which ties
        /// them to this row.
        /// </summary>
        public int ActivityId { get; set; }
        public string Instructions { get; set; }
        /// <summary>
        /// Non-nullable, so an unset id reads as 0. The matching ids are TypeId in wf_Type,
        /// StatusId in wf_Status and CategoryId in wf_Category.
        /// </summary>
        public int TypeId { get; set; }
        public int StatusId { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// Date and time come in separate fields. When DateStringTypeHandler is registered with
        /// Dapper, a DB null or text outside its two patterns reads back as null rather than
        /// throwing.
        /// </summary>
        public NullableDateTime DueDate { get; set; }
        public NullableDateTime DueTime { get; set; }
        public NullableDateTime CreateDate { get; set; }
        public NullableDateTime CreateTime { get; set; }
        public NullableDateTime LastActionDate { get; set; }
        public NullableDateTime LastActionTime { get; set; }
        public int PriorityId { get; set; }
        /// <summary>
        /// Nullable, unlike the id fields above, so a missing value stays null.
        /// </summary>
        public int? Points { get; set; }
        public int? SourceType { get; set; }
        public string ActivitySource { get; set; }
        public string ActivitySourceUser { get; set; }
        public string ActivitySourceTerminal { get; set; }
        public string ActivitySourceStore { get; set; }
        public bool? HasNoteOrAttachment { get; set; }
        public string Customer { get; set; }
        public int? Job { get; set; }
        /// <summary>
        /// Item, Vendor and HeaderDocument each sit beside their own store field, held as a string.
        /// </summary>
        public string Item { get; set; }
        public string ItemStore { get; set; }
        public string Vendor { get; set; }
        public string VendorStore { get; set; }
        public int? HeaderDocument { get; set; }
        public string HeaderDocumentStore { get; set; }
        public int? LineNumber { get; set; }
        public int? OpportunityId { get; set; }
        /// <summary>
        /// Fifty extension columns, wfaext_ext_1 through wfaext_ext_50, all plain strings with no
        /// typed meaning here.
        /// </summary>
        public string wfaext_ext_1 { get; set; }
        public string wfaext_ext_2 { get; set; }
        public string wfaext_ext_3 { get; set; }
        public string wfaext_ext_4 { get; set; }
        public string wfaext_ext_5 { get; set; }
        public string wfaext_ext_6 { get; set; }
        public string wfaext_ext_7 { get; set; }
        public string wfaext_ext_8 { get; set; }
        public string wfaext_ext_9 { get; set; }
        public string wfaext_ext_10 { get; set; }
        public string wfaext_ext_11 { get; set; }
        public string wfaext_ext_12 { get; set; }
        public string wfaext_ext_13 { get; set; }
        public string wfaext_ext_14 { get; set; }
        public string wfaext_ext_15 { get; set; }
        public string wfaext_ext_16 { get; set; }
        public string wfaext_ext_17 { get; set; }
        public string wfaext_ext_18 { get; set; }
        public string wfaext_ext_19 { get; set; }
        public string wfaext_ext_20 { get; set; }
        public string wfaext_ext_21 { get; set; }
        public string wfaext_ext_22 { get; set; }
        public string wfaext_ext_23 { get; set; }
        public string wfaext_ext_24 { get; set; }
        public string wfaext_ext_25 { get; set; }
        public string wfaext_ext_26 { get; set; }
        public string wfaext_ext_27 { get; set; }
        public string wfaext_ext_28 { get; set; }
        public string wfaext_ext_29 { get; set; }
        public string wfaext_ext_30 { get; set; }
        public string wfaext_ext_31 { get; set; }
        public string wfaext_ext_32 { get; set; }
        public string wfaext_ext_33 { get; set; }
        public string wfaext_ext_34 { get; set; }
        public string wfaext_ext_35 { get; set; }
        public string wfaext_ext_36 { get; set; }
        public string wfaext_ext_37 { get; set; }
        public string wfaext_ext_38 { get; set; }
        public string wfaext_ext_39 { get; set; }
        public string wfaext_ext_40 { get; set; }
        public string wfaext_ext_41 { get; set; }
        public string wfaext_ext_42 { get; set; }
        public string wfaext_ext_43 { get; set; }
        public string wfaext_ext_44 { get; set; }
        public string wfaext_ext_45 { get; set; }
        public string wfaext_ext_46 { get; set; }
        public string wfaext_ext_47 { get; set; }
        public string wfaext_ext_48 { get; set; }
        public string wfaext_ext_49 { get; set; }
        public string wfaext_ext_50 { get; set; }
    }
}
