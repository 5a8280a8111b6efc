using System;
using System.ComponentModel;
using System.Data;

namespace LorraBex.DalrevoLabelPrinter
{
    /// <summary>
    /// Typed DataSet the label reports bind to: one table of order-confirmation lines (bin labels and
    /// price stickers) and one of price-change lines (shelf labels). Every label field is text except
    /// the keys and the price-change effective date.
    /// </summary>
    public class LabelPrintingDataSet : DataSet
    {
        public LabelPrintingDataSet()
        {
            // Report bindings use paths such as "ReportOCLineItem.itemnumber", so table names and
            // column names must stay as they are.
            DataSetName = "LabelPrintingDataSet";
            ReportOCLineItem = new ReportOCLineItemDataTable();
            ReportPCLineItem = new ReportPCLineItemDataTable();
            // The tables must be in Tables for path bindings like "ReportOCLineItem.LabelPrice" to
            // resolve.
            Tables.Add(ReportOCLineItem);
            Tables.Add(ReportPCLineItem);
        }

        public ReportOCLineItemDataTable ReportOCLineItem { get; }

        public ReportPCLineItemDataTable ReportPCLineItem { get; }

        /// <summary>
        /// Order-confirmation line items, keyed by lineitemkeyOC.
        /// </summary>
        public class ReportOCLineItemDataTable : TypedTableBase<ReportOCLineItemRow>
        {
            public ReportOCLineItemDataTable()
            {
                TableName = "ReportOCLineItem";
                // Column names double as binding paths in the label reports; renaming one leaves
                // that field blank.
                Columns.Add("lineitemkeyOC", typeof(int));
                Columns.Add("filekey", typeof(int));
                Columns.Add("itemnumber", typeof(string));
                // The date is held as text and printed as it is stored.
                Columns.Add("arinvoicedate", typeof(string));
                Columns.Add("CostCode", typeof(string));
                Columns.Add("shippedproductcode", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("DRAVEZA_Mult1", typeof(string));
                Columns.Add("DRAVEZA_Mult2", typeof(string));
                Columns.Add("DRAVEZA_Mult3", typeof(string));
                Columns.Add("LabelPrice", typeof(string));
                Columns.Add("DRAVEZAMargin", typeof(string));
                Columns.Add("MMMargin", typeof(string));
            }

            /// <summary>
            /// The cast holds because NewRowFromBuilder makes every row of this table a
            /// ReportOCLineItemRow.
            /// </summary>
            public ReportOCLineItemRow this[int index] => (ReportOCLineItemRow)Rows[index];

            /// <summary>
            /// Copies and clones of the table stay typed, with the same columns.
            /// </summary>
            protected override DataTable CreateInstance() => new ReportOCLineItemDataTable();

            protected override Type GetRowType() => typeof(ReportOCLineItemRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ReportOCLineItemRow(builder);
        }

        public class ReportOCLineItemRow : DataRow
        {
            internal ReportOCLineItemRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>0 while the row has no key yet.</summary>
            public int lineitemkeyOC
            {
                // DBNull gives 0, so an unset key cannot be told apart from a stored 0.
                get => this["lineitemkeyOC"] is int value ? value : 0;
                set => this["lineitemkeyOC"] = value;
            }

            public int filekey
            {
                get => this["filekey"] is int value ? value : 0;
                set => this["filekey"] = value;
            }
        }

        /// <summary>
        /// Price-change line items, keyed by lineitemkeyPC.
        /// </summary>
        public class ReportPCLineItemDataTable : TypedTableBase<ReportPCLineItemRow>
        {
            public ReportPCLineItemDataTable()
            {
                TableName = "ReportPCLineItem";
                Columns.Add("lineitemkeyPC", typeof(int));
                Columns.Add("filekey", typeof(int));
                Columns.Add("itemnumber", typeof(string));
                Columns.Add("productcodegtin", typeof(string));
                Columns.Add("unitofmeasure", typeof(string));
                // The only non-key column that is not text.
                Columns.Add("effectivedate", typeof(DateTime));
                Columns.Add("personalsku", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("Mult1", typeof(string));
                Columns.Add("Mult2", typeof(string));
                Columns.Add("Mult3", typeof(string));
                Columns.Add("LabelPrice", typeof(string));
                Columns.Add("ReturnGoodsCode", typeof(string));
                Columns.Add("ManufacturerPart", typeof(string));
            }

            public ReportPCLineItemRow this[int index] => (ReportPCLineItemRow)Rows[index];

            protected override DataTable CreateInstance() => new ReportPCLineItemDataTable();

            protected override Type GetRowType() => typeof(ReportPCLineItemRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ReportPCLineItemRow(builder);
        }

        public class ReportPCLineItemRow : DataRow
        {
            internal ReportPCLineItemRow(DataRowBuilder builder) : base(builder) { }

            public int lineitemkeyPC
            {
                // DBNull gives 0, as with the other keys.
                get => this["lineitemkeyPC"] is int value ? value : 0;
                set => this["lineitemkeyPC"] = value;
            }

            public int filekey
            {
                get => this["filekey"] is int value ? value : 0;
                set => this["filekey"] = value;
            }
        }
    }
}

namespace LorraBex.DalrevoLabelPrinter.LabelPrintingDataSetTableAdapters
{
    /// <summary>
    /// Designer adapter of the ReportPCLineItem table; the label reports only set ClearBeforeFill.
    /// </summary>
    public class ReportPCLineItemTableAdapter : Component
    {
        /// <summary>
        /// Defaults to true, which clears existing rows before a fill.
        /// </summary>
        public bool ClearBeforeFill { get; set; } = true;
    }
}
