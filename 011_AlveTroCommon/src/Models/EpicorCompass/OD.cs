using System;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class OD
    {/// <summary> FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: CHARACTER; SIZE: 22; </summary>

        /// <summary>
        /// Nullable, and the first part of the OD-SRTK-DLVDT-SKU key together with
        /// od_transaction_number and od_ref_no, so a record loaded without it cannot be matched by
        /// that key. Held as a string, so leading zeros and padding are kept exactly as loaded and
        /// must match exactly when comparing store numbers.
        /// </summary>
        public string? od_store_number { get; set; }// STORE NUMBER 

        /// <summary> FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: INTEGER; SIZE: 4; </summary>
        public int od_transaction_number { get; set; }//TRANSACTION NUMBER or EXTRACT DATE

        /// <summary> FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: INTEGER; SIZE: 4; </summary>
        public int od_ref_no { get; set; }


        ///<summary> FILE: 13; INDEX:; TYPE:CHARACTER; SIZE: 1; </summary>
        public string? od_tally_flag { get; set; }//'N' = NEW OR QUOTE. 'O' = OLD OR REPLYACOUNT GROUP CODE


        /// <summary> FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: CHARACTER; SIZE: 1; </summary>
        public string? od_seq_key_use_code { get; set; }


        /// <summary> FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: CHARACTER; SIZE: 15; </summary>
        public string? od_sku_number { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1; </summary>
        public string? od_upd_trx_flag { get; set; }//'0' = NONE. '
        ///'1' = DELIVERY DATE MADE
        ///'2' = AUTO DEPOSIT
        ///'3' = BACKORDER RECORD
        ///'4' = CREDIT RECORD
        ///'5' = DISC OVERRIDE
        ///'6' = DIRECT SHIP RECORD
        ///'7' = INCOMPLETE CHECKOUT
        ///'8' = IN-STORE FILL RECORD. 
        ///'9' = PTOI TRANSMITTED
        ///'A' = RETURN RECORD
        ///'B' = ROS RECORD SOLD
        ///'C' = NON POS-NON LOST RECORD
        ///'D' = TAX RECORD RETURNED
        ///'E' = VENDOR RETURN RECORD 
        ///'F' = ROS RECORD CANCELLED
        ///'G' = TM OVERRIDE
        ///'H' = APPLE HARD COPY GENERATED
        ///'I' = COD CHECK REMINDER 
        ///'J' = REPLY COUNT NO SALE 
        ///'N' = NIF COMMENTS RCD

        ///<summary>FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8; </summary>
        public NullableDateTime od_delivery_date { get; set; }

        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 6;</summary>
        public string? od_item_location { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_check_out_date { get; set; }


        /// <summary>FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: CHARACTER; SIZE: 19;</summary>
        public string? od_sku_date_key_sku_number { get; set; }


        /// <summary>FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sku_date_key_trx_type { get; set; }//'N', 'C', 'M'


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 10;</summary>
        public string? od_item { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 30;</summary>
        public string? od_description { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_dept { get; set; }//KEYS TO DEPT MASTER FILE

        ///<summary>// SUGGESTED RETAIL IN SELL UNITS. FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9 and Decimals: 2;</summary>
        public decimal? od_sugg_price { get; set; }


        /// <summary>// COST PER STK UNIT AT THIS STORE + COST. FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11 and Decimals: 4;</summary>
        public decimal? od_cost { get; set; }


        ///<summary>// dollar field - TL. FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11 and Decimals: 2;</summary>
        public decimal? od_item_extension { get; set; }//extension * qty


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_vendor_code { get; set; }


        ///<summary>// backordered. FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public decimal? od_backorder_qty_stk_units { get; set; }


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_scrn_selling_um { get; set; }//scrn,sell,price,stk


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_scrn_pricing_um { get; set; }


        ///<summary>// COST PER SELL UNIT AT THIS STORE + COST. FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11 and Decimals: 4;</summary>
        public decimal? od_scrn_actual_price { get; set; }//p


        ///<summary>// acutally buyouts. FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pu_d_item_status { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public decimal? od_pu_d_qty_last_rcvd { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public decimal? od_pu_d_tot_qty_rcvd { get; set; }//tally


        ///<summary>FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_pu_d_date_last_rcvd { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 6;</summary>
        public string? od_pu_d_pur_order_no { get; set; }


        ///<summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_pu_d_pur_ord_lne_no { get; set; }


        /// <summary>FILE: 13; INDEX: OD-SRTK-DLVDT-SKU; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_fulfillmentdateshipped { get; set; }// od_fulfillmentdateshipped = sod_qty_ship: if qty has shipped


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_ordtoxfrxfrtrxno { get; set; }//ot_trx_no: TRANSFER TRANSACTION NUMBER


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_ordtoxfrorigstoreno { get; set; }//ot_orig_store


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_ordtoxfrfromstore { get; set; }//ot_from_store


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_ordtoxfrtransferstatusfg { get; set; }


        ///<summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public decimal? od_ordtoxfrxfrqtyshipped { get; set; }


        ///<summary>// WS STATUS FLAG. FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_wholesaleorderstatus { get; set; }


        /// <summary>FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_deliverydateto { get; set; }


        ///<summary>FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_origorderqtysellunits { get; set; }//Qty_tl2 header


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_trans_code { get; set; }//'N', 'M'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_trans_type { get; set; }//'N', 'M', 'C'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_slash_flag { get; set; }//'N', 'Y'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_taxable_flag { get; set; }//'N', 'Y'.


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_promo_discount { get; set; }//'N', ' '.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_open_quote_flag { get; set; }//'N'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_category_price_flag { get; set; }//'N', 'Y'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_raincheck_flag { get; set; }


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_selling_u_m { get; set; }//'E'


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pricing_u_m { get; set; }//'E'


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_stocking_u_m { get; set; }//'E'


        ///<summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_number_screen_lines { get; set; }//1


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_record_special { get; set; }//' '.'S'.


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pos_disc_flag { get; set; }//'1', 'N'.


        ///<summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_kit_record { get; set; }//' '.


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_product_code { get; set; }//0'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_trade_discount_flag { get; set; }//'N'.


        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_terms_discount_flag { get; set; }//'N'.

        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 4;</summary>
        public decimal? od_d_p_percent_amt { get; set; }//0.0000

        //[TOTALCOST]: ==> TOTCST = INV_COST_PER_SELLUNIT * OD.DPQTY

        //[QTYMASTER]: aQty    --> WMQMST.QTY * OD.ALSTKF;
        //             selQty  --> WMQMST.QTY;
        //             stkQty  --> WMQMST.QTY * WMQMST.STKF;

        //It differee from each FILE.
        ///<summary> FILE: 13; 14; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_qty_selling_units { get; set; }//OD <--> OF ,sell qty, aqty

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 4;</summary>
        public decimal? od_qty_pricing_units { get; set; }//OD <--> OF ,price qty

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 4;</summary>
        public decimal? od_qty_stocking_units { get; set; }//OD <--> OF ,stk qty


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_decimal_placement { get; set; }//1


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_alt_dec_place { get; set; }//1


        /// <summary>FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_stk_dec_place { get; set; }//1


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 4;</summary>
        public decimal? od_alt_stk_factor { get; set; }//OD.ALSTKF


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 4;</summary>
        public decimal? od_price_stk_factor { get; set; }//OD.PSPKF


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_retail_price { get; set; }//taxable


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_cust_price { get; set; }//nontaxable


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_original_selling_price { get; set; }//always value, same as sellow_adjp


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_actual_selling_price { get; set; }//actual selling price


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 4;</summary>
        public decimal? od_desired_gross_profit { get; set; }//desired gross profit


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_qty_tl2_header_sell_units { get; set; }

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_tm_disc_price_var_amt { get; set; }//TM disc or price var amt


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_cost_extension { get; set; }//TLCOST.


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_quantity_on_orders { get; set; }//OD.ODQONO.


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_quantity_shipped { get; set; }//OD.ODQSHP.


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_backorder_qty_sell_units { get; set; }//OD.ODBQS.


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_backorder_qty_prc_units { get; set; }//OD.ODBQP.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_upc_sku { get; set; }//A( 'P'.


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_originating_bid_ref_no { get; set; }//0.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_highlight_flag { get; set; }

        /// <summary>FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_millwork_flag { get; set; }//A(1) '0'.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_millwork_source_flag { get; set; }//A:1 '0'.


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_mw_assembly_type { get; set; }//' '.


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_mw_item_exten_non_taxable { get; set; }//0.0 if od_millwork_flag 0


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_mw_item_price_non_taxable { get; set; }//0.0 if od_millwork_flag 0


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 2;</summary>
        public decimal? od_mw_itm_cust_prc_non_taxable { get; set; }//0.0 if od_millwork_flag 0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 30;</summary>
        public string? od_mw_catalog_name { get; set; }//' '.


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 10;</summary>
        public string? od_mw_component_prompt_set_key { get; set; }//' '.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_tally { get; set; }//' '.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_upd_trx_subtype_flag { get; set; }//0

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_transfer_adjustment_item { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_qty_transmitted_stk_unit { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_backorder_create_date { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 10;</summary>
        public string? od_orig_taxable_flag { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_qty_break_type { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_qty_break_type_this_order { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_autogenponoincrementfg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_loading_required_flag { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_lumber_type { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_manual_cost_entered_flag { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 6;</summary>
        public decimal? od_item_weight_base_unit { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 12; and Decimals 2;</summary>
        public decimal? od_totl_itm_weight { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 13; and Decimals 6;</summary>
        public decimal? od_totl_itm_weight_this_ord { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public int? od_quantity_break_code { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_manual_price_oride_fg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_manual_prc_oride_fg_ths_ord { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_qb_table_indicator { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_qb_table_indicator_this_ord { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_family_brk_price_protect_fg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_fb_prc_protect_fg_this_ord { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_scrn_default_pos_um { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 15;</summary>
        public string? od_line_item_tax_code { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 15;</summary>
        public string? od_line_item_tax_code_this_ord { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_serial_upc_generated_flag { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_sold_at_no_charge_flag { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_sold_at_no_chrg_fg_t_o { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_mw_finish_itm_fg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_mw_finish_itm_this_ord_fg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_mw_finish_itm_comp_date { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_mw_finish_itm_comp_date_t_o { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_booking_oq_item_flag { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_booking_oq_item_flag_t_o { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_booking_oq_trxn_ref_no { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_line_item_trade_disc_fg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_line_item_trade_disc_fg_t_o { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_transfer_qty_sell_units { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_lottrackingitemwolotsfg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_transfer_qty_sell_units_to { get; set; }//same as od_transfer_qty_sell_units


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 32;</summary>
        public string? od_lotname { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 24;</summary>
        public string? od_msusellunitdesc { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public int? od_msucode { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_pricing_indicator { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_pricing_cost_indicator { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_pricing_indicator_t_o { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_pricing_cost_ind_t_o { get; set; }//same as od_item_pricing_cost_indicator


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_add_during_bid_fg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_nifqtyinsuffcobmarkerfg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_pickingqtyscrnsellunits { get; set; }//same as od_transfer_qty_sell_units


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_shipqtyscrnsellunits { get; set; }//same as od_transfer_qty_sell_units


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_list_price { get; set; }//30 line item tax, fixed taxs (fixed deposits)


        ///<summary> FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 08;</summary>
        public NullableDateTime od_skudatekeydelvrydateto { get; set; }//="<space>" and "x(8)
        //[The Blank Data Type Has No Value] the field has a NULL value


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 3;</summary>
        public string? od_wholesaleshipmethod { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 3;</summary>
        public string? od_wholesaleshipmethodto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_unusualusagefg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_lostsalesunitsstkqty { get; set; }//sales to stock units


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_lostsalesunitsstkqtyto { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_pickingqtystockunits { get; set; }//price * stock unit


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_shipqtystockunits { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_itemavailabletopickfg { get; set; }

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_origorderqtysellunitsto { get; set; }//Same as od_original_order_qty_sell_unit


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_shipqtypriceunits { get; set; }//same as od_transfer_qty_sell_units


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_shipqtypriceunitsto { get; set; }//same as od_transfer_qty_sell_units


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_pickingqtypriceunits { get; set; }//price * price unit


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_notaxkeypressedfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_rebatecostcomputedfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 10;</summary>
        public string? od_rebateplan { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 13; and Decimals 04;</summary>
        public decimal? od_rebate_amount { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 13; and Decimals 04;</summary>
        public decimal? od_rebate_amount_this_ord { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_numlotskusinbom { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_numallocatedlotskusinbom { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_numserialskusinbom { get; set; }//=0



        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_numallocatedserialskusinbom { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_hhc_credit_coupon_sku_fg { get; set; }//='N'


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_custskumanuallyenteredfg { get; set; }//='N'


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public int? od_pkpsversionnumber { get; set; }//=1


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public int? od_insertborefno { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_brrppick_add_flag { get; set; }//=""

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_unattachedcommentfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_plchighestcodevalue { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_giftcardskufg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_blanketorderqbusedfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_blanketorderqbusedfgto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_directshipfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_directshiptofg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_buyoutfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_buyouttofg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_plcfamilycodevalue { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_directshipreceivedfg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_wholesaleorderstatusto { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_taxexemptitemfg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_taxexemptitemtofg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_taxable_to_flag { get; set; }//same as od_taxable_flag


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_adr_ad_store_number { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_adr_ad_trx_number { get; set; }//=''


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_adr_ad_ref_number { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_adr_ad_seq_number { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_core_flag { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_core_parent_ref_no { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_parentcoreskufg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_serialnumlinkrefnotoparent { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_origcostsetfromquickrecalfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_usercode_1 { get; set; }//=''


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_usercode_2 { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_usercode_3 { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_usercode_4 { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_itemprevinvwithqtybrkfg { get; set; }//=""

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_serial_upc_generated_to_fg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_howcorepostedfg { get; set; }//=""
        ///'H' = (item:s?.od_howcorepostedfg = 1)
        ///'C' = (item:s?.od_howcorepostedfg = 2)
        ///'V' = (item:s?.od_howcorepostedfg = 3)


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_splitpostingitemfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_sellswithparentlinkrefno { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_parentskuhassellwithitemfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_specialfeefg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodebackorder { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodesellorcancel { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodeunusual { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodebuyout { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecredititem { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodemerch { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecore { get; set; }//=""



        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecoreexchange { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodetaxable { get; set; }//=""

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodenontaxable { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodenondisc { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodebackorderto { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodesellorcancelto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodeunusualto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodebuyoutto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecreditto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodemerchto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecoreto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodecoreexchangeto { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodetaxableto { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodenontaxableto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodenondiscto { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_usercodesto_1 { get; set; }//=''


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_usercodesto_2 { get; set; }//=''


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_usercodesto_3 { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_usercodesto_4 { get; set; }//=''


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_postcodenifmerchcore { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sercommdontincrsercntrfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_msuprintmsuunitsfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_msupostingqty { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_msupostingprice { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_zerocostpostedfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_msumanuallyenteredpricefg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_bagsalediscpct { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_bagsaleitemfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_msuitemdontprintslashfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_pricingsource { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 5;</summary>
        public string? od_pricingsource_this_order { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_trx_rev_def_no_qoh_upd_fg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_stagexfrboqtyfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_stagexfrboqtyfgto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 6;</summary>
        public string? od_pu_d_pur_order_no_this_ord { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_iws_zone_aisle { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_iws_bin { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 02;</summary>
        public string? od_iws_min_sell_qty_diff { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sourcefromwarehousecodefg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sourcefrombranchcodefg { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sourcefromwarehousecodefgto { get; set; }


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sourcefrombranchcodefgto { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_comment_record_subtypefg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_iws_min_sell_qty_grordqtyfg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 4;</summary>
        public string? od_iws_min_sell_qty_diff_to { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_iws_minsellqtygrordqtyfgto { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_columnarbidpricefg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_msudescriptorrcdfg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_addrskufg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_core_banked_fg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_corebankassocwithrtnvalfg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 10; and Decimals 02;</summary>
        public decimal? od_msu_usaved_diff { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 02;</summary>
        public decimal? od_ebt_food_stamp_ext_price { get; set; }//=8'

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 02;</summary>
        public decimal? od_ebt_debit_ext_price { get; set; }//='

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_buy_one_get_one_free_fg { get; set; }//='

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_dynamic_promo_item_fg { get; set; }//='

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharmacy_item_fg { get; set; }//=FALSE.

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_ebt_fs_orig_tax_flag { get; set; }//='

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_hbc_item_fg { get; set; }//='

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_roo_bkord_qty_avail_upd_fg { get; set; }//='

        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_priorbkordqtysellumthisord { get; set; }//=0

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_ebt_fs_item_marker_fg { get; set; }//=" "

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharm_safety_cap_fg { get; set; }//="'

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharm_consult_fg { get; set; }//=" "

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharm_hipaa_sig_fg { get; set; }//="'

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 9;</summary>
        public string? od_pharm_id { get; set; }//=""."

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharm_item_returned_fg { get; set; }//="'

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_parentskuhascommentsfg { get; set; }//="'

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_documentgroupid_1 { get; set; }//'=space()

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_documentgroupid_2 { get; set; }//'=space()

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_documentgroupid_3 { get; set; }//'=space()

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_excl_tot_itm_count_fg { get; set; }//'=space()

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_giftcardasinstorecreditfg { get; set; }//='N'

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_itemfromreturnvalidationfg { get; set; }//=" "


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_sales_rep { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9; and Decimal 2;</summary>
        public decimal? od_quantity { get; set; }//=0


        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9; and Decimal 2;</summary>
        public decimal? od_bo_quantity { get; set; }//=0

        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9; and Decimal 2;</summary>
        public decimal? od_units { get; set; }//=0

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_units_per { get; set; }//="

        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9; and Decimal 2;</summary>
        public decimal? od_pick_quantity { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9; and Decimal 2;</summary>
        public decimal? od_ship_quantity { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 3;</summary>
        public string? od_screen_line_number { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 1;</summary>
        public int? od_sort_line_number { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 5; and Decimal 2;</summary>
        public decimal? od_gross_profit_pct { get; set; }//=0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_was_scanned_fg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_pharmitempricechangedfg { get; set; }//="N"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1; </summary>
        public string? od_ephedrine_item_fg { get; set; }//="N"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_rtnvalnetpriceafttrddiscfg { get; set; }//="" 

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_min_age_type1_item_fg { get; set; }//=""

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_rtn_val_orig_tender_type { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_min_age_type2_item_fg { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_ser_num_add_during_post_fg { get; set; }//="N"


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_iws_crdt_itm_rrn_to_st_fg { get; set; }//="N"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_farm_plan_class { get; set; }//=""


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_tax_stmp_type1_item_fg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_tax_stmp_type2_item_fg { get; set; }//=""


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public int? od_received_quantity_stk_units { get; set; }//0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_receipt_type { get; set; }//0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_freight_allowance_fg { get; set; }//0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_hazardous_item_fg { get; set; }//0


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_cod_fee_item_fg { get; set; }//0

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_hazardous_fee_item_fg { get; set; }//"0"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_inet_shipping_charge_fg { get; set; }//"0"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_partial_pick_fg { get; set; }//"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_partial_pick_to_fg { get; set; }//"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_tax_free_holiday_item_fg { get; set; }


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_dyn_promo_fields_used_fg { get; set; }//"

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 2;</summary>
        public decimal? od_dp_coupon_savings { get; set; }//0

        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 9; and Decimals 02;</summary>
        public decimal? od_dyn_pmo_return_price { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 4;</summary>
        public int? od_dynamic_promo_formula_id { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 11; and Decimals 4;</summary>
        public decimal? od_commission_cost { get; set; }//0


        /// <summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public long? od_mfg_coupon_formula { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 3;</summary>
        public string? od_child_is_sellswith_item_fg { get; set; }//"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_item_has_sp_fee_code_fg { get; set; }//"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_orig_item_trd_disc_fg { get; set; }//"

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_orig_itmtrddisc_fg_this_ord { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_orig_pos_disc_flag { get; set; }//"."

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_customer_info_code { get; set; }//"."


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 2;</summary>
        public string? od_weight_um { get; set; }//""

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_tax_free_holiday_item_to_fg { get; set; }//"."

        ///<summary> FILE: 13; INDEX: ; TYPE: INTEGER; SIZE: 9;</summary>
        public int? od_price_break_code { get; set; }//.


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 7;</summary>
        public string? od_pathguide_ord_shipment_no { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 40;</summary>
        public string? od_ffl_serial_number { get; set; }//"."

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_dyn_promo_formula_marker_fg { get; set; }//"


        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_web_coupon_overrid_prmpt_fg { get; set; }//"N"

        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_initial_purchase_tradein_fg { get; set; }//"N"


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_ffl_firearm_item_fg { get; set; }//"N"


        /// <summary> FILE: 13; INDEX: ; TYPE: DECIMAL; SIZE: 09; and Decimals 02;</summary>
        public decimal? od_cpp_price { get; set; }

        ///<summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_cpp_price_var_item_fg { get; set; }//"N"


        /// <summary> FILE: 13; INDEX: ; TYPE: CHARACTER; SIZE: 1;</summary>
        public string? od_spec_coupon_sku_fg { get; set; }

        /// <summary> FILE: 13; INDEX: ; TYPE: DATETIME; SIZE: 8;</summary>
        public NullableDateTime od_db_update_datetime { get; set; }//datetime(DBUPDTDTM)
    }
}
