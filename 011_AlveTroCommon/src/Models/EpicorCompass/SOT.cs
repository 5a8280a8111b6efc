/*
 * A flat record for one sot_item_number at one sot_store: two text keys, update and stock-out
 * dates, and three runs of 49 nullable integer counters per numbered period (stock-out days,
 * stock-out events, lost sales units), ending with a database update stamp. There are no methods,
 * constructors or checks. Each member is a public auto-property, so whatever fills or reads an
 * instance sets values directly, and any of them may stay null. The date members are typed
 * NullableDateTime, which this using directive brings in by short name.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class SOT
    {
        /// <summary>
        /// sot_item_number and sot_store are the only text identifiers on the record. Both are
        /// nullable strings with no checks, so an instance can exist with neither set, and nothing
        /// here rejects empty strings or duplicate pairs.
        /// </summary>
        public string? sot_item_number { get; set; }
        public string? sot_store { get; set; }
        /// <summary>
        /// The last-updated moment is split across two members: a NullableDateTime date and a plain
        /// string time. Nothing here parses or validates the time text, so joining the two into one
        /// point in time is left to the caller, and a null or malformed time string passes through
        /// as is.
        /// </summary>
        public NullableDateTime? sot_last_updated_date { get; set; }
        public string? sot_last_updated_time { get; set; }
        /// <summary>
        /// Nothing in this class ties this date to the per-period counters below, so a non-null
        /// last stock-out date can sit beside period fields that are all null or all zero.
        /// </summary>
        public NullableDateTime? sot_last_stock_out_date { get; set; }
        /// <summary>
        /// First of 49 stock-out day counters, suffixed 01 to 49 with zero padding. They are
        /// separate properties rather than an array, so code that walks the periods must build
        /// names such as sot_stock_out_days_period_07 or list all 49 by hand, and a 50th period
        /// would need new properties in each of the three runs. Null and 0 differ: with lifted int?
        /// arithmetic, period_01 = 3 plus period_02 = null gives null, not 3, so a total needs ?? 0
        /// or GetValueOrDefault() on every term.
        /// </summary>
        public int? sot_stock_out_days_period_01 { get; set; }
        public int? sot_stock_out_days_period_02 { get; set; }
        public int? sot_stock_out_days_period_03 { get; set; }
        public int? sot_stock_out_days_period_04 { get; set; }
        public int? sot_stock_out_days_period_05 { get; set; }
        public int? sot_stock_out_days_period_06 { get; set; }
        public int? sot_stock_out_days_period_07 { get; set; }
        public int? sot_stock_out_days_period_08 { get; set; }
        public int? sot_stock_out_days_period_09 { get; set; }
        public int? sot_stock_out_days_period_10 { get; set; }
        public int? sot_stock_out_days_period_11 { get; set; }
        public int? sot_stock_out_days_period_12 { get; set; }
        public int? sot_stock_out_days_period_13 { get; set; }
        public int? sot_stock_out_days_period_14 { get; set; }
        public int? sot_stock_out_days_period_15 { get; set; }
        public int? sot_stock_out_days_period_16 { get; set; }
        public int? sot_stock_out_days_period_17 { get; set; }
        public int? sot_stock_out_days_period_18 { get; set; }
        public int? sot_stock_out_days_period_19 { get; set; }
        public int? sot_stock_out_days_period_20 { get; set; }
        public int? sot_stock_out_days_period_21 { get; set; }
        public int? sot_stock_out_days_period_22 { get; set; }
        public int? sot_stock_out_days_period_23 { get; set; }
        public int? sot_stock_out_days_period_24 { get; set; }
        public int? sot_stock_out_days_period_25 { get; set; }
        public int? sot_stock_out_days_period_26 { get; set; }
        public int? sot_stock_out_days_period_27 { get; set; }
        public int? sot_stock_out_days_period_28 { get; set; }
        public int? sot_stock_out_days_period_29 { get; set; }
        public int? sot_stock_out_days_period_30 { get; set; }
        public int? sot_stock_out_days_period_31 { get; set; }
        public int? sot_stock_out_days_period_32 { get; set; }
        public int? sot_stock_out_days_period_33 { get; set; }
        public int? sot_stock_out_days_period_34 { get; set; }
        public int? sot_stock_out_days_period_35 { get; set; }
        public int? sot_stock_out_days_period_36 { get; set; }
        public int? sot_stock_out_days_period_37 { get; set; }
        public int? sot_stock_out_days_period_38 { get; set; }
        public int? sot_stock_out_days_period_39 { get; set; }
        public int? sot_stock_out_days_period_40 { get; set; }
        public int? sot_stock_out_days_period_41 { get; set; }
        public int? sot_stock_out_days_period_42 { get; set; }
        public int? sot_stock_out_days_period_43 { get; set; }
        public int? sot_stock_out_days_period_44 { get; set; }
        public int? sot_stock_out_days_period_45 { get; set; }
        public int? sot_stock_out_days_period_46 { get; set; }
        public int? sot_stock_out_days_period_47 { get; set; }
        public int? sot_stock_out_days_period_48 { get; set; }
        public int? sot_stock_out_days_period_49 { get; set; }
        /// <summary>
        /// Second run of 49 counters, using the same 01 to 49 suffix scheme. The suffix is the only
        /// link between an events figure and the days and lost-sales figures for the same period.
        /// Nothing here requires a non-zero events count to have non-zero days.
        /// </summary>
        public int? sot_stock_out_events_period_01 { get; set; }
        public int? sot_stock_out_events_period_02 { get; set; }
        public int? sot_stock_out_events_period_03 { get; set; }
        public int? sot_stock_out_events_period_04 { get; set; }
        public int? sot_stock_out_events_period_05 { get; set; }
        public int? sot_stock_out_events_period_06 { get; set; }
        public int? sot_stock_out_events_period_07 { get; set; }
        public int? sot_stock_out_events_period_08 { get; set; }
        public int? sot_stock_out_events_period_09 { get; set; }
        public int? sot_stock_out_events_period_10 { get; set; }
        public int? sot_stock_out_events_period_11 { get; set; }
        public int? sot_stock_out_events_period_12 { get; set; }
        public int? sot_stock_out_events_period_13 { get; set; }
        public int? sot_stock_out_events_period_14 { get; set; }
        public int? sot_stock_out_events_period_15 { get; set; }
        public int? sot_stock_out_events_period_16 { get; set; }
        public int? sot_stock_out_events_period_17 { get; set; }
        public int? sot_stock_out_events_period_18 { get; set; }
        public int? sot_stock_out_events_period_19 { get; set; }
        public int? sot_stock_out_events_period_20 { get; set; }
        public int? sot_stock_out_events_period_21 { get; set; }
        public int? sot_stock_out_events_period_22 { get; set; }
        public int? sot_stock_out_events_period_23 { get; set; }
        public int? sot_stock_out_events_period_24 { get; set; }
        public int? sot_stock_out_events_period_25 { get; set; }
        public int? sot_stock_out_events_period_26 { get; set; }
        public int? sot_stock_out_events_period_27 { get; set; }
        public int? sot_stock_out_events_period_28 { get; set; }
        public int? sot_stock_out_events_period_29 { get; set; }
        public int? sot_stock_out_events_period_30 { get; set; }
        public int? sot_stock_out_events_period_31 { get; set; }
        public int? sot_stock_out_events_period_32 { get; set; }
        public int? sot_stock_out_events_period_33 { get; set; }
        public int? sot_stock_out_events_period_34 { get; set; }
        public int? sot_stock_out_events_period_35 { get; set; }
        public int? sot_stock_out_events_period_36 { get; set; }
        public int? sot_stock_out_events_period_37 { get; set; }
        public int? sot_stock_out_events_period_38 { get; set; }
        public int? sot_stock_out_events_period_39 { get; set; }
        public int? sot_stock_out_events_period_40 { get; set; }
        public int? sot_stock_out_events_period_41 { get; set; }
        public int? sot_stock_out_events_period_42 { get; set; }
        public int? sot_stock_out_events_period_43 { get; set; }
        public int? sot_stock_out_events_period_44 { get; set; }
        public int? sot_stock_out_events_period_45 { get; set; }
        public int? sot_stock_out_events_period_46 { get; set; }
        public int? sot_stock_out_events_period_47 { get; set; }
        public int? sot_stock_out_events_period_48 { get; set; }
        public int? sot_stock_out_events_period_49 { get; set; }
        /// <summary>
        /// Third run of 49 counters. The three runs make 147 period properties, which with the five
        /// leading members and the final stamp gives 153 properties in all, and any field-by-field
        /// copy of this class has to cover each one. As int?, a counter cannot hold more than
        /// 2,147,483,647.
        /// </summary>
        public int? sot_lost_sales_units_period_01 { get; set; }
        public int? sot_lost_sales_units_period_02 { get; set; }
        public int? sot_lost_sales_units_period_03 { get; set; }
        public int? sot_lost_sales_units_period_04 { get; set; }
        public int? sot_lost_sales_units_period_05 { get; set; }
        public int? sot_lost_sales_units_period_06 { get; set; }
        public int? sot_lost_sales_units_period_07 { get; set; }
        public int? sot_lost_sales_units_period_08 { get; set; }
        public int? sot_lost_sales_units_period_09 { get; set; }
        public int? sot_lost_sales_units_period_10 { get; set; }
        public int? sot_lost_sales_units_period_11 { get; set; }
        public int? sot_lost_sales_units_period_12 { get; set; }
        public int? sot_lost_sales_units_period_13 { get; set; }
        public int? sot_lost_sales_units_period_14 { get; set; }
        public int? sot_lost_sales_units_period_15 { get; set; }
        public int? sot_lost_sales_units_period_16 { get; set; }
        public int? sot_lost_sales_units_period_17 { get; set; }
        public int? sot_lost_sales_units_period_18 { get; set; }
        public int? sot_lost_sales_units_period_19 { get; set; }
        public int? sot_lost_sales_units_period_20 { get; set; }
        public int? sot_lost_sales_units_period_21 { get; set; }
        public int? sot_lost_sales_units_period_22 { get; set; }
        public int? sot_lost_sales_units_period_23 { get; set; }
        public int? sot_lost_sales_units_period_24 { get; set; }
        public int? sot_lost_sales_units_period_25 { get; set; }
        public int? sot_lost_sales_units_period_26 { get; set; }
        public int? sot_lost_sales_units_period_27 { get; set; }
        public int? sot_lost_sales_units_period_28 { get; set; }
        public int? sot_lost_sales_units_period_29 { get; set; }
        public int? sot_lost_sales_units_period_30 { get; set; }
        public int? sot_lost_sales_units_period_31 { get; set; }
        public int? sot_lost_sales_units_period_32 { get; set; }
        public int? sot_lost_sales_units_period_33 { get; set; }
        public int? sot_lost_sales_units_period_34 { get; set; }
        public int? sot_lost_sales_units_period_35 { get; set; }
        public int? sot_lost_sales_units_period_36 { get; set; }
        public int? sot_lost_sales_units_period_37 { get; set; }
        public int? sot_lost_sales_units_period_38 { get; set; }
        public int? sot_lost_sales_units_period_39 { get; set; }
        public int? sot_lost_sales_units_period_40 { get; set; }
        public int? sot_lost_sales_units_period_41 { get; set; }
        public int? sot_lost_sales_units_period_42 { get; set; }
        public int? sot_lost_sales_units_period_43 { get; set; }
        public int? sot_lost_sales_units_period_44 { get; set; }
        public int? sot_lost_sales_units_period_45 { get; set; }
        public int? sot_lost_sales_units_period_46 { get; set; }
        public int? sot_lost_sales_units_period_47 { get; set; }
        public int? sot_lost_sales_units_period_48 { get; set; }
        public int? sot_lost_sales_units_period_49 { get; set; }
        /// <summary>
        /// This stamp is separate from sot_last_updated_date and sot_last_updated_time, and nothing
        /// here keeps them in step, so the two can disagree.
        /// </summary>
        public NullableDateTime? sot_db_update_datetime { get; set; }
    }
}
