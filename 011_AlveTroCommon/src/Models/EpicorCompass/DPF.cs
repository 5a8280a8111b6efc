/*
 * Holds one flat record of dpf_-prefixed values as auto-properties, with no constructor, logic or
 * validation, so every value is whatever a caller or mapper assigns. Repeated settings are spread
 * over numbered sibling properties rather than collections: six trigger/action groups suffixed _1
 * to _6, four transaction codes, and a run of per-store strings suffixed 1 to 246. Dates use
 * NullableDateTime from the imported namespace, while the matching times sit in separate nullable
 * ints. Most flags are plain strings, and nullable numeric types keep an absent value distinct
 * from zero.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Plain mutable holder whose parts must be read by property name, since nothing groups the
    /// numbered siblings. A fresh instance has null strings and null nullable numbers, and
    /// dpf_formula_id is 0.
    /// </summary>
    public class DPF
    {
        /// <summary>
        /// This is the only non-nullable int in the class, so an unset instance reads 0, never
        /// null. Code that checks for a missing id has to compare with 0, not with null.
        /// </summary>
        public int dpf_formula_id { get; set; }
        public string dpf_user_promo_type { get; set; }
        public string dpf_description { get; set; }
        /// <summary>
        /// Nullable like most numbers here: null means no value was assigned and stays distinct
        /// from 0.
        /// </summary>
        public int? dpf_priority { get; set; }
        /// <summary>
        /// Nullable int, so null (not 0) marks an unset value; 0 is a real value a caller may
        /// assign.
        /// </summary>
        public int? dpf_trx_max_times_per { get; set; }
        /// <summary>
        /// Nullable decimal amount: null and 0.00 are different states, and decimal keeps exact
        /// cents with no binary rounding.
        /// </summary>
        public decimal? dpf_trx_minimum_purchase { get; set; }
        public int? dpf_trx_excl_list_id { get; set; }
        /// <summary>
        /// Flag held as a string rather than a bool, and nothing here limits its text. Readers
        /// therefore compare whatever exact string was stored, and case or spacing differences are
        /// not normalised.
        /// </summary>
        public string dpf_trx_minimum_repeats_flag { get; set; }
        /// <summary>
        /// First of four separate code strings suffixed 1 to 4. With no array, code that walks all
        /// four must name each property, and a fifth code has no slot.
        /// </summary>
        public string dpf_trx_code_1 { get; set; }
        public string dpf_trx_code_2 { get; set; }
        public string dpf_trx_code_3 { get; set; }
        public string dpf_trx_code_4 { get; set; }
        /// <summary>
        /// Start of a run of exclusion flags, all strings with no enforced values, handled the same
        /// way as the other string flags.
        /// </summary>
        public string dpf_trx_exclude_promo_sys_flag { get; set; }
        public string dpf_trx_exclude_promo_key_flag { get; set; }
        public string dpf_trx_exclude_disc_key_flag { get; set; }
        public string dpf_trx_exclude_manual_flag { get; set; }
        public string dpf_trx_exclude_matrix_flag { get; set; }
        public string dpf_trx_exclude_cpp_flag { get; set; }
        public string dpf_trx_exclude_qty_break_flag { get; set; }
        public string dpf_trx_exclude_opn_quote_flag { get; set; }
        public string dpf_trx_exclude_non_disc_flag { get; set; }
        /// <summary>
        /// Nullable count of days; null means not set, and no range such as non-negative is
        /// enforced here.
        /// </summary>
        public int? dpf_pun_within_days { get; set; }
        public string dpf_customer_is_loyalty_flag { get; set; }
        public string dpf_promotion_type_flag { get; set; }
        public string dpf_prfpos_deactivate_flag { get; set; }
        /// <summary>
        /// A string, not a number, so any leading zeros or non-digit characters in the value are
        /// kept as given.
        /// </summary>
        public string dpf_cpn_coupon_id { get; set; }
        public string dpf_schedule_is_active_flag { get; set; }
        /// <summary>
        /// Each date here is paired with its own time: the date is a NullableDateTime and the time
        /// a separate int?. A full moment needs both read together by the caller, and the integer
        /// encoding of the time is not defined in this class.
        /// </summary>
        public NullableDateTime dpf_real_start_date { get; set; }
        public int? dpf_real_start_time { get; set; }
        /// <summary>
        /// Same date-plus-int-time split as the real start above; the two pairs are independent
        /// properties with no check that they agree.
        /// </summary>
        public NullableDateTime dpf_start_date { get; set; }
        public int? dpf_start_time { get; set; }
        /// <summary>
        /// End date and time follow the same split. Nothing here checks that the end falls after
        /// the start.
        /// </summary>
        public NullableDateTime dpf_end_date { get; set; }
        public int? dpf_end_time { get; set; }
        /// <summary>
        /// Created and updated entries each pair a NullableDateTime with a string, and unlike the
        /// start and end fields there is no separate time property.
        /// </summary>
        public NullableDateTime dpf_created_date { get; set; }
        public string dpf_created_by { get; set; }
        public NullableDateTime dpf_updated_date { get; set; }
        public string dpf_updated_by { get; set; }
        /// <summary>
        /// First of six trigger/action groups with one fixed shape: type, number, list id, maximum
        /// amount, action type, rounding, price, maximum discount and receipt message. Groups 2 to
        /// 6 repeat the same order with the matching suffix, so code that treats the groups alike
        /// has to change all six together.
        /// </summary>
        public string dpf_trigger_type_1 { get; set; }
        /// <summary>
        /// Decimal rather than int, so this trigger value can hold fractions. It is nullable, and
        /// null differs from 0.
        /// </summary>
        public decimal? dpf_trigger_number_1 { get; set; }
        /// <summary>
        /// Nullable int id, stored the same way as dpf_trx_excl_list_id; null means no id was
        /// assigned.
        /// </summary>
        public int? dpf_trigger_list_id_1 { get; set; }
        public decimal? dpf_trigger_amount_maximum_1 { get; set; }
        public string dpf_action_type_1 { get; set; }
        /// <summary>
        /// Rounding is held as a string code, not a number, and nothing here restricts its values.
        /// </summary>
        public string dpf_action_rounding_1 { get; set; }
        /// <summary>
        /// Nullable decimal price; null means none was assigned, which is distinct from a price of
        /// 0.
        /// </summary>
        public decimal? dpf_promotion_price_1 { get; set; }
        public decimal? dpf_action_max_discount_amt_1 { get; set; }
        /// <summary>
        /// Free text with no length limit enforced by this class.
        /// </summary>
        public string dpf_action_receipt_message_1 { get; set; }
        /// <summary>
        /// Second trigger/action group, same nine properties in the same order as group 1.
        /// </summary>
        public string dpf_trigger_type_2 { get; set; }
        public decimal? dpf_trigger_number_2 { get; set; }
        public int? dpf_trigger_list_id_2 { get; set; }
        public decimal? dpf_trigger_amount_maximum_2 { get; set; }
        public string dpf_action_type_2 { get; set; }
        public string dpf_action_rounding_2 { get; set; }
        public decimal? dpf_promotion_price_2 { get; set; }
        public decimal? dpf_action_max_discount_amt_2 { get; set; }
        public string dpf_action_receipt_message_2 { get; set; }
        /// <summary>
        /// Third trigger/action group, same shape as group 1.
        /// </summary>
        public string dpf_trigger_type_3 { get; set; }
        public decimal? dpf_trigger_number_3 { get; set; }
        public int? dpf_trigger_list_id_3 { get; set; }
        public decimal? dpf_trigger_amount_maximum_3 { get; set; }
        public string dpf_action_type_3 { get; set; }
        public string dpf_action_rounding_3 { get; set; }
        public decimal? dpf_promotion_price_3 { get; set; }
        public decimal? dpf_action_max_discount_amt_3 { get; set; }
        public string dpf_action_receipt_message_3 { get; set; }
        /// <summary>
        /// Fourth trigger/action group, same shape as group 1.
        /// </summary>
        public string dpf_trigger_type_4 { get; set; }
        public decimal? dpf_trigger_number_4 { get; set; }
        public int? dpf_trigger_list_id_4 { get; set; }
        public decimal? dpf_trigger_amount_maximum_4 { get; set; }
        public string dpf_action_type_4 { get; set; }
        public string dpf_action_rounding_4 { get; set; }
        public decimal? dpf_promotion_price_4 { get; set; }
        public decimal? dpf_action_max_discount_amt_4 { get; set; }
        public string dpf_action_receipt_message_4 { get; set; }
        /// <summary>
        /// Fifth trigger/action group, same shape as group 1.
        /// </summary>
        public string dpf_trigger_type_5 { get; set; }
        public decimal? dpf_trigger_number_5 { get; set; }
        public int? dpf_trigger_list_id_5 { get; set; }
        public decimal? dpf_trigger_amount_maximum_5 { get; set; }
        public string dpf_action_type_5 { get; set; }
        public string dpf_action_rounding_5 { get; set; }
        public decimal? dpf_promotion_price_5 { get; set; }
        public decimal? dpf_action_max_discount_amt_5 { get; set; }
        public string dpf_action_receipt_message_5 { get; set; }
        /// <summary>
        /// Sixth and last trigger/action group; there is no slot for a seventh.
        /// </summary>
        public string dpf_trigger_type_6 { get; set; }
        public decimal? dpf_trigger_number_6 { get; set; }
        public int? dpf_trigger_list_id_6 { get; set; }
        public decimal? dpf_trigger_amount_maximum_6 { get; set; }
        public string dpf_action_type_6 { get; set; }
        public string dpf_action_rounding_6 { get; set; }
        public decimal? dpf_promotion_price_6 { get; set; }
        public decimal? dpf_action_max_discount_amt_6 { get; set; }
        public string dpf_action_receipt_message_6 { get; set; }
        /// <summary>
        /// First of 246 per-store strings suffixed 1 to 246 with no gaps. The numeric suffix is the
        /// only index, so reaching entry n means building the property name or listing every
        /// property. An index above 246 has no property.
        /// </summary>
        public string dpf_active_in_store_1 { get; set; }
        public string dpf_active_in_store_2 { get; set; }
        public string dpf_active_in_store_3 { get; set; }
        public string dpf_active_in_store_4 { get; set; }
        public string dpf_active_in_store_5 { get; set; }
        public string dpf_active_in_store_6 { get; set; }
        public string dpf_active_in_store_7 { get; set; }
        public string dpf_active_in_store_8 { get; set; }
        public string dpf_active_in_store_9 { get; set; }
        public string dpf_active_in_store_10 { get; set; }
        public string dpf_active_in_store_11 { get; set; }
        public string dpf_active_in_store_12 { get; set; }
        public string dpf_active_in_store_13 { get; set; }
        public string dpf_active_in_store_14 { get; set; }
        public string dpf_active_in_store_15 { get; set; }
        public string dpf_active_in_store_16 { get; set; }
        public string dpf_active_in_store_17 { get; set; }
        public string dpf_active_in_store_18 { get; set; }
        public string dpf_active_in_store_19 { get; set; }
        public string dpf_active_in_store_20 { get; set; }
        public string dpf_active_in_store_21 { get; set; }
        public string dpf_active_in_store_22 { get; set; }
        public string dpf_active_in_store_23 { get; set; }
        public string dpf_active_in_store_24 { get; set; }
        public string dpf_active_in_store_25 { get; set; }
        public string dpf_active_in_store_26 { get; set; }
        public string dpf_active_in_store_27 { get; set; }
        public string dpf_active_in_store_28 { get; set; }
        public string dpf_active_in_store_29 { get; set; }
        public string dpf_active_in_store_30 { get; set; }
        public string dpf_active_in_store_31 { get; set; }
        public string dpf_active_in_store_32 { get; set; }
        public string dpf_active_in_store_33 { get; set; }
        public string dpf_active_in_store_34 { get; set; }
        public string dpf_active_in_store_35 { get; set; }
        public string dpf_active_in_store_36 { get; set; }
        public string dpf_active_in_store_37 { get; set; }
        public string dpf_active_in_store_38 { get; set; }
        public string dpf_active_in_store_39 { get; set; }
        public string dpf_active_in_store_40 { get; set; }
        public string dpf_active_in_store_41 { get; set; }
        public string dpf_active_in_store_42 { get; set; }
        public string dpf_active_in_store_43 { get; set; }
        public string dpf_active_in_store_44 { get; set; }
        public string dpf_active_in_store_45 { get; set; }
        public string dpf_active_in_store_46 { get; set; }
        public string dpf_active_in_store_47 { get; set; }
        public string dpf_active_in_store_48 { get; set; }
        public string dpf_active_in_store_49 { get; set; }
        /// <summary>
        /// Entry 50 of the 246. All entries share the same string type and carry no per-entry
        /// rules.
        /// </summary>
        public string dpf_active_in_store_50 { get; set; }
        public string dpf_active_in_store_51 { get; set; }
        public string dpf_active_in_store_52 { get; set; }
        public string dpf_active_in_store_53 { get; set; }
        public string dpf_active_in_store_54 { get; set; }
        public string dpf_active_in_store_55 { get; set; }
        public string dpf_active_in_store_56 { get; set; }
        public string dpf_active_in_store_57 { get; set; }
        public string dpf_active_in_store_58 { get; set; }
        public string dpf_active_in_store_59 { get; set; }
        public string dpf_active_in_store_60 { get; set; }
        public string dpf_active_in_store_61 { get; set; }
        public string dpf_active_in_store_62 { get; set; }
        public string dpf_active_in_store_63 { get; set; }
        public string dpf_active_in_store_64 { get; set; }
        public string dpf_active_in_store_65 { get; set; }
        public string dpf_active_in_store_66 { get; set; }
        public string dpf_active_in_store_67 { get; set; }
        public string dpf_active_in_store_68 { get; set; }
        public string dpf_active_in_store_69 { get; set; }
        public string dpf_active_in_store_70 { get; set; }
        public string dpf_active_in_store_71 { get; set; }
        public string dpf_active_in_store_72 { get; set; }
        public string dpf_active_in_store_73 { get; set; }
        public string dpf_active_in_store_74 { get; set; }
        public string dpf_active_in_store_75 { get; set; }
        public string dpf_active_in_store_76 { get; set; }
        public string dpf_active_in_store_77 { get; set; }
        public string dpf_active_in_store_78 { get; set; }
        public string dpf_active_in_store_79 { get; set; }
        public string dpf_active_in_store_80 { get; set; }
        public string dpf_active_in_store_81 { get; set; }
        public string dpf_active_in_store_82 { get; set; }
        public string dpf_active_in_store_83 { get; set; }
        public string dpf_active_in_store_84 { get; set; }
        public string dpf_active_in_store_85 { get; set; }
        public string dpf_active_in_store_86 { get; set; }
        public string dpf_active_in_store_87 { get; set; }
        public string dpf_active_in_store_88 { get; set; }
        public string dpf_active_in_store_89 { get; set; }
        public string dpf_active_in_store_90 { get; set; }
        public string dpf_active_in_store_91 { get; set; }
        public string dpf_active_in_store_92 { get; set; }
        public string dpf_active_in_store_93 { get; set; }
        public string dpf_active_in_store_94 { get; set; }
        public string dpf_active_in_store_95 { get; set; }
        public string dpf_active_in_store_96 { get; set; }
        public string dpf_active_in_store_97 { get; set; }
        public string dpf_active_in_store_98 { get; set; }
        public string dpf_active_in_store_99 { get; set; }
        /// <summary>
        /// Entry 100 of the 246 per-store strings.
        /// </summary>
        public string dpf_active_in_store_100 { get; set; }
        public string dpf_active_in_store_101 { get; set; }
        public string dpf_active_in_store_102 { get; set; }
        public string dpf_active_in_store_103 { get; set; }
        public string dpf_active_in_store_104 { get; set; }
        public string dpf_active_in_store_105 { get; set; }
        public string dpf_active_in_store_106 { get; set; }
        public string dpf_active_in_store_107 { get; set; }
        public string dpf_active_in_store_108 { get; set; }
        public string dpf_active_in_store_109 { get; set; }
        public string dpf_active_in_store_110 { get; set; }
        public string dpf_active_in_store_111 { get; set; }
        public string dpf_active_in_store_112 { get; set; }
        public string dpf_active_in_store_113 { get; set; }
        public string dpf_active_in_store_114 { get; set; }
        public string dpf_active_in_store_115 { get; set; }
        public string dpf_active_in_store_116 { get; set; }
        public string dpf_active_in_store_117 { get; set; }
        public string dpf_active_in_store_118 { get; set; }
        public string dpf_active_in_store_119 { get; set; }
        public string dpf_active_in_store_120 { get; set; }
        public string dpf_active_in_store_121 { get; set; }
        public string dpf_active_in_store_122 { get; set; }
        public string dpf_active_in_store_123 { get; set; }
        public string dpf_active_in_store_124 { get; set; }
        public string dpf_active_in_store_125 { get; set; }
        public string dpf_active_in_store_126 { get; set; }
        public string dpf_active_in_store_127 { get; set; }
        public string dpf_active_in_store_128 { get; set; }
        public string dpf_active_in_store_129 { get; set; }
        public string dpf_active_in_store_130 { get; set; }
        public string dpf_active_in_store_131 { get; set; }
        public string dpf_active_in_store_132 { get; set; }
        public string dpf_active_in_store_133 { get; set; }
        public string dpf_active_in_store_134 { get; set; }
        public string dpf_active_in_store_135 { get; set; }
        public string dpf_active_in_store_136 { get; set; }
        public string dpf_active_in_store_137 { get; set; }
        public string dpf_active_in_store_138 { get; set; }
        public string dpf_active_in_store_139 { get; set; }
        public string dpf_active_in_store_140 { get; set; }
        public string dpf_active_in_store_141 { get; set; }
        public string dpf_active_in_store_142 { get; set; }
        public string dpf_active_in_store_143 { get; set; }
        public string dpf_active_in_store_144 { get; set; }
        public string dpf_active_in_store_145 { get; set; }
        public string dpf_active_in_store_146 { get; set; }
        public string dpf_active_in_store_147 { get; set; }
        public string dpf_active_in_store_148 { get; set; }
        public string dpf_active_in_store_149 { get; set; }
        /// <summary>
        /// Entry 150; each entry is independent and can be null on its own.
        /// </summary>
        public string dpf_active_in_store_150 { get; set; }
        public string dpf_active_in_store_151 { get; set; }
        public string dpf_active_in_store_152 { get; set; }
        public string dpf_active_in_store_153 { get; set; }
        public string dpf_active_in_store_154 { get; set; }
        public string dpf_active_in_store_155 { get; set; }
        public string dpf_active_in_store_156 { get; set; }
        public string dpf_active_in_store_157 { get; set; }
        public string dpf_active_in_store_158 { get; set; }
        public string dpf_active_in_store_159 { get; set; }
        public string dpf_active_in_store_160 { get; set; }
        public string dpf_active_in_store_161 { get; set; }
        public string dpf_active_in_store_162 { get; set; }
        public string dpf_active_in_store_163 { get; set; }
        public string dpf_active_in_store_164 { get; set; }
        public string dpf_active_in_store_165 { get; set; }
        public string dpf_active_in_store_166 { get; set; }
        public string dpf_active_in_store_167 { get; set; }
        public string dpf_active_in_store_168 { get; set; }
        public string dpf_active_in_store_169 { get; set; }
        public string dpf_active_in_store_170 { get; set; }
        public string dpf_active_in_store_171 { get; set; }
        public string dpf_active_in_store_172 { get; set; }
        public string dpf_active_in_store_173 { get; set; }
        public string dpf_active_in_store_174 { get; set; }
        public string dpf_active_in_store_175 { get; set; }
        public string dpf_active_in_store_176 { get; set; }
        public string dpf_active_in_store_177 { get; set; }
        public string dpf_active_in_store_178 { get; set; }
        public string dpf_active_in_store_179 { get; set; }
        public string dpf_active_in_store_180 { get; set; }
        public string dpf_active_in_store_181 { get; set; }
        public string dpf_active_in_store_182 { get; set; }
        public string dpf_active_in_store_183 { get; set; }
        public string dpf_active_in_store_184 { get; set; }
        public string dpf_active_in_store_185 { get; set; }
        public string dpf_active_in_store_186 { get; set; }
        public string dpf_active_in_store_187 { get; set; }
        public string dpf_active_in_store_188 { get; set; }
        public string dpf_active_in_store_189 { get; set; }
        public string dpf_active_in_store_190 { get; set; }
        public string dpf_active_in_store_191 { get; set; }
        public string dpf_active_in_store_192 { get; set; }
        public string dpf_active_in_store_193 { get; set; }
        public string dpf_active_in_store_194 { get; set; }
        public string dpf_active_in_store_195 { get; set; }
        public string dpf_active_in_store_196 { get; set; }
        public string dpf_active_in_store_197 { get; set; }
        public string dpf_active_in_store_198 { get; set; }
        public string dpf_active_in_store_199 { get; set; }
        /// <summary>
        /// Entry 200 of the 246 per-store strings.
        /// </summary>
        public string dpf_active_in_store_200 { get; set; }
        public string dpf_active_in_store_201 { get; set; }
        public string dpf_active_in_store_202 { get; set; }
        public string dpf_active_in_store_203 { get; set; }
        public string dpf_active_in_store_204 { get; set; }
        public string dpf_active_in_store_205 { get; set; }
        public string dpf_active_in_store_206 { get; set; }
        public string dpf_active_in_store_207 { get; set; }
        public string dpf_active_in_store_208 { get; set; }
        public string dpf_active_in_store_209 { get; set; }
        public string dpf_active_in_store_210 { get; set; }
        public string dpf_active_in_store_211 { get; set; }
        public string dpf_active_in_store_212 { get; set; }
        public string dpf_active_in_store_213 { get; set; }
        public string dpf_active_in_store_214 { get; set; }
        public string dpf_active_in_store_215 { get; set; }
        public string dpf_active_in_store_216 { get; set; }
        public string dpf_active_in_store_217 { get; set; }
        public string dpf_active_in_store_218 { get; set; }
        public string dpf_active_in_store_219 { get; set; }
        public string dpf_active_in_store_220 { get; set; }
        public string dpf_active_in_store_221 { get; set; }
        public string dpf_active_in_store_222 { get; set; }
        public string dpf_active_in_store_223 { get; set; }
        public string dpf_active_in_store_224 { get; set; }
        public string dpf_active_in_store_225 { get; set; }
        public string dpf_active_in_store_226 { get; set; }
        public string dpf_active_in_store_227 { get; set; }
        public string dpf_active_in_store_228 { get; set; }
        public string dpf_active_in_store_229 { get; set; }
        public string dpf_active_in_store_230 { get; set; }
        public string dpf_active_in_store_231 { get; set; }
        public string dpf_active_in_store_232 { get; set; }
        public string dpf_active_in_store_233 { get; set; }
        public string dpf_active_in_store_234 { get; set; }
        public string dpf_active_in_store_235 { get; set; }
        public string dpf_active_in_store_236 { get; set; }
        public string dpf_active_in_store_237 { get; set; }
        public string dpf_active_in_store_238 { get; set; }
        public string dpf_active_in_store_239 { get; set; }
        public string dpf_active_in_store_240 { get; set; }
        public string dpf_active_in_store_241 { get; set; }
        public string dpf_active_in_store_242 { get; set; }
        public string dpf_active_in_store_243 { get; set; }
        public string dpf_active_in_store_244 { get; set; }
        public string dpf_active_in_store_245 { get; set; }
        /// <summary>
        /// Last per-store entry; the run ends at suffix 246.
        /// </summary>
        public string dpf_active_in_store_246 { get; set; }
        /// <summary>
        /// The lower and upper ends of this range are strings, not numbers. If they are compared as
        /// text, ordinal order applies, so "10" sorts before "9".
        /// </summary>
        public string dpf_loyalty_level_from { get; set; }
        /// <summary>
        /// Upper end of the same range. Nothing here checks that it is not below the lower end.
        /// </summary>
        public string dpf_loyalty_level_thru { get; set; }
        /// <summary>
        /// Another string flag with unrestricted text.
        /// </summary>
        public string dpf_record_as_flag { get; set; }
        /// <summary>
        /// Item numbers are strings, so leading zeros and letters are kept exactly as assigned.
        /// </summary>
        public string dpf_coupon_item_number { get; set; }
        public string dpf_credit_item_number { get; set; }
        /// <summary>
        /// String flag; read it by exact text, as with the other flags.
        /// </summary>
        public string dpf_use_best_price_flag { get; set; }
        public string dpf_prorated_return_price_flag { get; set; }
        public string dpf_trx_origin_only_flag { get; set; }
        /// <summary>
        /// A single NullableDateTime with no paired time int, unlike the start and end values
        /// above.
        /// </summary>
        public NullableDateTime dpf_db_update_datetime { get; set; }
    }
}
