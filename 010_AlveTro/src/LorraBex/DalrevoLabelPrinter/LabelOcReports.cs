using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using System.Drawing;

namespace LorraBex.DalrevoLabelPrinter
{
    /// <summary>
    /// Label sheet bound to ReportOCLineItem rows, filled across then down: each label is a fixed
    /// panel of the given size holding one text field per (column, position) pair.
    /// </summary>
    public abstract class OcLabelReport : XtraReport
    {
        /// <summary>
        /// Bindings point into this instance by "ReportOCLineItem.column" paths, so rows must be
        /// loaded into this table.
        /// </summary>
        private readonly LabelPrintingDataSet labelPrintingDataSet = new LabelPrintingDataSet();

        /// <summary>
        /// Each field is (data column, top offset in the label, height, font size). Labels stack by
        /// their top offsets.
        /// </summary>
        protected OcLabelReport(int columnCount, float labelWidth, float labelHeight, bool withBarCode, params (string Column, float Top, float Height, float FontSize)[] fields)
        {
            var detail = new DetailBand { Name = "Detail", HeightF = labelHeight };
            detail.MultiColumn.ColumnCount = columnCount;
            // Column count times label width must fit the page, e.g. 5 × 200 = 1000 and 8 × 125 =
            // 1000, both within 1100 − 50 left margin = 1050.
            detail.MultiColumn.ColumnWidth = labelWidth;
            detail.MultiColumn.Layout = ColumnLayout.AcrossThenDown;
            detail.MultiColumn.Mode = MultiColumnMode.UseColumnWidth;

            // CanGrow is false so every label keeps the same size and the sheet grid stays
            // aligned.
            var panel = new XRPanel { Name = "xrPanel1", CanGrow = false, Borders = BorderSide.None, LocationFloat = new PointFloat(0F, 0F), SizeF = new SizeF(labelWidth, labelHeight) };
            if (withBarCode)
            {
                // The barcode takes 65% of the label width, e.g. 130 of 200, and sits in the top
                // 30 units above the text fields.
                var barCode = new XRBarCode { Name = "xrBarCode1", AutoModule = true, ShowText = false, Symbology = new UPCAGenerator(), LocationFloat = new PointFloat(1F, 1F), SizeF = new SizeF(labelWidth * 0.65F, 29F) };
                barCode.DataBindings.Add(new XRBinding("Text", labelPrintingDataSet, "ReportOCLineItem.shippedproductcode"));
                panel.Controls.Add(barCode);
            }
            foreach (var (column, top, height, fontSize) in fields)
            {
                // Width minus 2 leaves 1 unit clear on each side of a field placed at left 1.
                var label = new XRLabel { Name = "xrLabel" + column, CanGrow = false, WordWrap = false, Font = new DXFont("Times New Roman", fontSize), LocationFloat = new PointFloat(1F, top), SizeF = new SizeF(labelWidth - 2F, height), TextAlignment = TextAlignment.MiddleLeft };
                label.DataBindings.Add(new XRBinding("Text", labelPrintingDataSet, "ReportOCLineItem." + column));
                panel.Controls.Add(label);
            }
            detail.Controls.Add(panel);

            Bands.AddRange(new Band[] { detail, new TopMarginBand { Name = "topMarginBand1", HeightF = 35F }, new BottomMarginBand { Name = "bottomMarginBand1", HeightF = 0F } });
            // Top margin 35 matches the TopMarginBand height. The bottom margin is 0 to fit the
            // sheet.
            Margins = new DXMargins(50, 0, 35, 0);
            Landscape = true;
            PageHeight = 850;
            PageWidth = 1100;
            ShowPrintMarginsWarning = false;
        }
    }

    /// <summary>Bin labels with the retail price.</summary>
    public class LabelOption1 : OcLabelReport
    {
        /// <summary>
        /// Fields follow the barcode, which ends at 30: 31 + 15 = 46, 46 + 13 = 59, then the price
        /// from 60 to 100.
        /// </summary>
        public LabelOption1() : base(5, 200F, 100F, true,
            ("Description", 31F, 15F, 8.25F), ("itemnumber", 46F, 13F, 8.25F), ("LabelPrice", 60F, 40F, 21.75F)) { }
    }

    /// <summary>Bin labels without the retail price.</summary>
    public class LabelOption1NR : OcLabelReport
    {
        public LabelOption1NR() : base(5, 200F, 100F, true,
            ("Description", 31F, 15F, 8.25F), ("itemnumber", 46F, 13F, 8.25F), ("CostCode", 60F, 13F, 8.25F)) { }
    }

    /// <summary>Price stickers with the retail price.</summary>
    public class LabelPriceSticker : OcLabelReport
    {
        /// <summary>
        /// Fields stack without gaps inside 50: 1 + 25 = 26, 26 + 12 = 38, 38 + 11 = 49.
        /// </summary>
        public LabelPriceSticker() : base(8, 125F, 50F, false,
            ("LabelPrice", 1F, 25F, 15.75F), ("itemnumber", 26F, 12F, 6F), ("CostCode", 38F, 11F, 6F)) { }
    }

    /// <summary>Price stickers without the retail price.</summary>
    public class LabelPriceStickerNR : OcLabelReport
    {
        public LabelPriceStickerNR() : base(8, 125F, 50F, false,
            ("itemnumber", 1F, 12F, 8.25F), ("CostCode", 13F, 12F, 6F), ("arinvoicedate", 25F, 12F, 6F)) { }
    }
}
