/*
 * Holds additional customer attributes under the same cr_customer and cr_job_number names and
 * types as CR. Every property is a plain string except the int job number and the decimal
 * crext_target_ar_days, and none is marked nullable, so the two numbers default to 0 while the
 * strings start as null. Unlike the other files here it imports nothing, as it uses no
 * NullableDateTime.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class CR_EXT
{
    public string cr_customer { get; set; }
    public int cr_job_number { get; set; }
    /// <summary>
    /// Four numbered category slots, and nothing here checks their content.
    /// </summary>
    public string crext_acct_category_1 { get; set; }
    public string crext_acct_category_2 { get; set; }
    public string crext_acct_category_3 { get; set; }
    public string crext_acct_category_4 { get; set; }
    public string crext_payer_type { get; set; }
    public string crext_personality { get; set; }
    /// <summary>
    /// Fifty numbered string slots, crext_ext_1 through crext_ext_50, with no type or meaning fixed
    /// by this class. A slot number maps to a property only by name, so slot 7 is crext_ext_7 and
    /// there is no slot 51.
    /// </summary>
    public string crext_ext_1 { get; set; }
    public string crext_ext_2 { get; set; }
    public string crext_ext_3 { get; set; }
    public string crext_ext_4 { get; set; }
    public string crext_ext_5 { get; set; }
    public string crext_ext_6 { get; set; }
    public string crext_ext_7 { get; set; }
    public string crext_ext_8 { get; set; }
    public string crext_ext_9 { get; set; }
    public string crext_ext_10 { get; set; }
    public string crext_ext_11 { get; set; }
    public string crext_ext_12 { get; set; }
    public string crext_ext_13 { get; set; }
    public string crext_ext_14 { get; set; }
    public string crext_ext_15 { get; set; }
    public string crext_ext_16 { get; set; }
    public string crext_ext_17 { get; set; }
    public string crext_ext_18 { get; set; }
    public string crext_ext_19 { get; set; }
    public string crext_ext_20 { get; set; }
    public string crext_ext_21 { get; set; }
    public string crext_ext_22 { get; set; }
    public string crext_ext_23 { get; set; }
    public string crext_ext_24 { get; set; }
    public string crext_ext_25 { get; set; }
    public string crext_ext_26 { get; set; }
    public string crext_ext_27 { get; set; }
    public string crext_ext_28 { get; set; }
    public string crext_ext_29 { get; set; }
    public string crext_ext_30 { get; set; }
    public string crext_ext_31 { get; set; }
    public string crext_ext_32 { get; set; }
    public string crext_ext_33 { get; set; }
    public string crext_ext_34 { get; set; }
    public string crext_ext_35 { get; set; }
    public string crext_ext_36 { get; set; }
    public string crext_ext_37 { get; set; }
    public string crext_ext_38 { get; set; }
    public string crext_ext_39 { get; set; }
    public string crext_ext_40 { get; set; }
    public string crext_ext_41 { get; set; }
    public string crext_ext_42 { get; set; }
    public string crext_ext_43 { get; set; }
    public string crext_ext_44 { get; set; }
    public string crext_ext_45 { get; set; }
    public string crext_ext_46 { get; set; }
    public string crext_ext_47 { get; set; }
    public string crext_ext_48 { get; set; }
    public string crext_ext_49 { get; set; }
    public string crext_ext_50 { get; set; }
    public string crext_credit_rep { get; set; }
    public string crext_source { get; set; }
    public string crext_business_type { get; set; }
    public string crext_business_size { get; set; }
    public string crext_region { get; set; }
    public string crext_territory { get; set; }
    /// <summary>
    /// A non-nullable decimal, so an unset target reads as 0m and cannot be told apart from a real
    /// zero, unlike CR's decimal? fields.
    /// </summary>
    public decimal crext_target_ar_days { get; set; }
}
