/*
 * Lays out price labels with DevExpress. Each ReportPCLineItem row in labelPrintingDataSet2
 * becomes one fixed 200 by 100 panel holding a UPC-A barcode, description, item numbers, price,
 * multiples and a date. The panels print five across, then down, on a landscape page. The bindings
 * read labelPrintingDataSet2, so its rows must be there before the report is generated.
 */
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;

namespace LorraBex.DalrevoLabelPrinter
{
    public class LabelOption1a : XtraReport
    {
        private IContainer components;
        private DetailBand Detail;
        private XRPanel xrPanel1;
        private TopMarginBand topMarginBand1;
        private BottomMarginBand bottomMarginBand1;
        private LabelPrintingDataSet labelPrintingDataSet2;
        private XRBarCode xrBarCode1;
        private XRLabel xrLabel1;
        private LorraBex.DalrevoLabelPrinter.LabelPrintingDataSetTableAdapters.ReportPCLineItemTableAdapter reportPCLineItemTableAdapter;
        private XRLabel xrLabel5;
        private XRLabel xrLabel4;
        private XRLabel xrLabel3;
        private XRLabel xrLabel6;
        private XRLabel xrLabel7;
        private XRLabel xrLabel10;
        private XRLabel xrLabel9;
        private XRLabel xrLabel2;
        private XRLabel xrLabel8;
        private XRLabel xrLabel11;

        public LabelOption1a()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Five columns of 200 units use 1000 of the 1100-unit page width, which leaves room for
        /// the 50-unit left margin. When the data source is empty, six blank labels still print.
        /// </summary>
        private void InitializeComponent()
        {
            UPCAGenerator upcaGenerator1 = new UPCAGenerator();
            Detail = new DetailBand();
            xrPanel1 = new XRPanel();
            xrLabel2 = new XRLabel();
            labelPrintingDataSet2 = new LabelPrintingDataSet();
            xrBarCode1 = new XRBarCode();
            xrLabel5 = new XRLabel();
            xrLabel9 = new XRLabel();
            xrLabel6 = new XRLabel();
            xrLabel8 = new XRLabel();
            xrLabel7 = new XRLabel();
            xrLabel11 = new XRLabel();
            xrLabel10 = new XRLabel();
            xrLabel1 = new XRLabel();
            xrLabel4 = new XRLabel();
            xrLabel3 = new XRLabel();
            topMarginBand1 = new TopMarginBand();
            bottomMarginBand1 = new BottomMarginBand();
            reportPCLineItemTableAdapter = new LorraBex.DalrevoLabelPrinter.LabelPrintingDataSetTableAdapters.ReportPCLineItemTableAdapter();
            ((ISupportInitialize)labelPrintingDataSet2).BeginInit();
            ((ISupportInitialize)this).BeginInit();
            //
            // Detail
            //
            Detail.Controls.AddRange(new XRControl[] { xrPanel1 });
            Detail.MultiColumn.ColumnCount = 5;
            Detail.MultiColumn.ColumnWidth = 200F;
            Detail.MultiColumn.Layout = ColumnLayout.AcrossThenDown;
            Detail.MultiColumn.Mode = MultiColumnMode.UseColumnWidth;
            Detail.Name = "Detail";
            Detail.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            Detail.TextAlignment = TextAlignment.TopLeft;
            //
            // xrPanel1
            //
            xrPanel1.BorderDashStyle = BorderDashStyle.Dot;
            xrPanel1.Borders = BorderSide.None;
            xrPanel1.CanGrow = false;
            xrPanel1.Controls.AddRange(new XRControl[] { xrLabel2, xrBarCode1, xrLabel5, xrLabel9, xrLabel6, xrLabel8, xrLabel7, xrLabel11, xrLabel10, xrLabel1, xrLabel4, xrLabel3 });
            xrPanel1.LocationFloat = new PointFloat(0F, 0F);
            xrPanel1.Name = "xrPanel1";
            xrPanel1.SizeF = new SizeF(200F, 100F);
            xrPanel1.SnapLinePadding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrPanel1.StylePriority.UseBorderDashStyle = false;
            xrPanel1.StylePriority.UseBorders = false;
            //
            // xrLabel2
            //
            xrLabel2.CanGrow = false;
            xrLabel2.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Description") });
            xrLabel2.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel2.LocationFloat = new PointFloat(0.9999984F, 31.00001F);
            xrLabel2.Name = "xrLabel2";
            xrLabel2.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel2.SizeF = new SizeF(186.94F, 15F);
            xrLabel2.StylePriority.UseBorders = false;
            xrLabel2.StylePriority.UseFont = false;
            xrLabel2.StylePriority.UsePadding = false;
            xrLabel2.StylePriority.UseTextAlignment = false;
            xrLabel2.Text = "xrLabel2";
            xrLabel2.TextAlignment = TextAlignment.MiddleLeft;
            xrLabel2.WordWrap = false;
            //
            // labelPrintingDataSet2
            //
            labelPrintingDataSet2.DataSetName = "LabelPrintingDataSet";
            labelPrintingDataSet2.SchemaSerializationMode = SchemaSerializationMode.IncludeSchema;
            //
            // xrBarCode1
            //
            xrBarCode1.AutoModule = true;
            xrBarCode1.Borders = BorderSide.None;
            xrBarCode1.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.productcodegtin") });
            xrBarCode1.Font = new DXFont("Times New Roman", 8.25F);
            xrBarCode1.LocationFloat = new PointFloat(1F, 1F);
            xrBarCode1.Name = "xrBarCode1";
            xrBarCode1.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrBarCode1.ShowText = false;
            xrBarCode1.SizeF = new SizeF(130.24F, 29F);
            xrBarCode1.StylePriority.UseBorders = false;
            xrBarCode1.StylePriority.UseFont = false;
            xrBarCode1.StylePriority.UsePadding = false;
            xrBarCode1.Symbology = upcaGenerator1;
            xrBarCode1.Text = "xrBarCode1";
            //
            // xrLabel5
            //
            xrLabel5.BorderDashStyle = BorderDashStyle.Dot;
            xrLabel5.Borders = BorderSide.None;
            xrLabel5.CanGrow = false;
            xrLabel5.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult3") });
            xrLabel5.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel5.LocationFloat = new PointFloat(131.24F, 1.000007F);
            xrLabel5.Name = "xrLabel5";
            xrLabel5.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel5.SizeF = new SizeF(18.9F, 10F);
            xrLabel5.StylePriority.UseBorders = false;
            xrLabel5.StylePriority.UseFont = false;
            xrLabel5.StylePriority.UsePadding = false;
            xrLabel5.StylePriority.UseTextAlignment = false;
            xrLabel5.Text = "xrLabel5";
            xrLabel5.TextAlignment = TextAlignment.MiddleRight;
            xrLabel5.WordWrap = false;
            //
            // xrLabel9
            //
            xrLabel9.Borders = BorderSide.None;
            xrLabel9.CanGrow = false;
            xrLabel9.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.personalsku") });
            xrLabel9.Font = new DXFont("Times New Roman", 9.75F);
            xrLabel9.LocationFloat = new PointFloat(57.54F, 46F);
            xrLabel9.Name = "xrLabel9";
            xrLabel9.Padding = new PaddingInfo(2F, 2F, 0F, 0F, 100F);
            xrLabel9.SizeF = new SizeF(92.61F, 13F);
            xrLabel9.StylePriority.UseBorders = false;
            xrLabel9.StylePriority.UseFont = false;
            xrLabel9.Text = "xrLabel9";
            xrLabel9.WordWrap = false;
            //
            // xrLabel6
            //
            xrLabel6.Borders = BorderSide.None;
            xrLabel6.CanGrow = false;
            xrLabel6.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.ReturnGoodsCode") });
            xrLabel6.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel6.LocationFloat = new PointFloat(150.15F, 46.00001F);
            xrLabel6.Name = "xrLabel6";
            xrLabel6.Padding = new PaddingInfo(2F, 2F, 0F, 0F, 100F);
            xrLabel6.SizeF = new SizeF(37.79001F, 13F);
            xrLabel6.StylePriority.UseBorders = false;
            xrLabel6.StylePriority.UseFont = false;
            xrLabel6.StylePriority.UseTextAlignment = false;
            xrLabel6.Text = "[ReportPCLineItem.ReturnGoodsCode]";
            xrLabel6.TextAlignment = TextAlignment.MiddleRight;
            xrLabel6.WordWrap = false;
            //
            // xrLabel8
            //
            xrLabel8.CanGrow = false;
            xrLabel8.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.effectivedate", "{0:M/d/yy}") });
            xrLabel8.Font = new DXFont("Times New Roman", 6F);
            xrLabel8.LocationFloat = new PointFloat(131.24F, 73.00001F);
            xrLabel8.Name = "xrLabel8";
            xrLabel8.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel8.SizeF = new SizeF(56.69997F, 13F);
            xrLabel8.StylePriority.UseFont = false;
            xrLabel8.StylePriority.UsePadding = false;
            xrLabel8.StylePriority.UseTextAlignment = false;
            xrLabel8.Text = "xrLabel8";
            xrLabel8.TextAlignment = TextAlignment.MiddleRight;
            xrLabel8.WordWrap = false;
            //
            // xrLabel7
            //
            xrLabel7.Borders = BorderSide.None;
            xrLabel7.CanGrow = false;
            xrLabel7.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.unitofmeasure") });
            xrLabel7.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel7.LocationFloat = new PointFloat(103.392F, 60.00002F);
            xrLabel7.Name = "xrLabel7";
            xrLabel7.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel7.SizeF = new SizeF(27.84801F, 10F);
            xrLabel7.StylePriority.UseBorders = false;
            xrLabel7.StylePriority.UseFont = false;
            xrLabel7.StylePriority.UsePadding = false;
            xrLabel7.StylePriority.UseTextAlignment = false;
            xrLabel7.Text = "xrLabel7";
            xrLabel7.TextAlignment = TextAlignment.MiddleCenter;
            xrLabel7.WordWrap = false;
            //
            // xrLabel11
            //
            xrLabel11.CanGrow = false;
            xrLabel11.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.ManufacturerPart") });
            xrLabel11.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel11.LocationFloat = new PointFloat(131.24F, 60.00002F);
            xrLabel11.Name = "xrLabel11";
            xrLabel11.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel11.SizeF = new SizeF(56.69998F, 13F);
            xrLabel11.StylePriority.UseFont = false;
            xrLabel11.StylePriority.UsePadding = false;
            xrLabel11.StylePriority.UseTextAlignment = false;
            xrLabel11.Text = "xrLabel11";
            xrLabel11.TextAlignment = TextAlignment.MiddleRight;
            xrLabel11.WordWrap = false;
            //
            // xrLabel10
            //
            xrLabel10.Borders = BorderSide.None;
            xrLabel10.CanGrow = false;
            xrLabel10.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.itemnumber") });
            xrLabel10.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel10.LocationFloat = new PointFloat(0.999999F, 46F);
            xrLabel10.Name = "xrLabel10";
            xrLabel10.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel10.SizeF = new SizeF(56.54F, 13F);
            xrLabel10.StylePriority.UseFont = false;
            xrLabel10.StylePriority.UsePadding = false;
            xrLabel10.Text = "xrLabel10";
            xrLabel10.WordWrap = false;
            //
            // xrLabel1
            //
            xrLabel1.Borders = BorderSide.None;
            xrLabel1.CanGrow = false;
            xrLabel1.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.LabelPrice") });
            xrLabel1.Font = new DXFont("Times New Roman", 21.75F, DXFontStyle.Bold);
            xrLabel1.LocationFloat = new PointFloat(0F, 60.00001F);
            xrLabel1.Name = "xrLabel1";
            xrLabel1.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel1.SizeF = new SizeF(131.24F, 40F);
            xrLabel1.StylePriority.UseBorders = false;
            xrLabel1.StylePriority.UseFont = false;
            xrLabel1.StylePriority.UsePadding = false;
            xrLabel1.StylePriority.UseTextAlignment = false;
            xrLabel1.Text = "xrLabel1";
            xrLabel1.TextAlignment = TextAlignment.TopCenter;
            xrLabel1.WordWrap = false;
            //
            // xrLabel4
            //
            xrLabel4.Borders = BorderSide.None;
            xrLabel4.CanGrow = false;
            xrLabel4.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult2") });
            xrLabel4.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel4.LocationFloat = new PointFloat(150.14F, 1.000007F);
            xrLabel4.Name = "xrLabel4";
            xrLabel4.Padding = new PaddingInfo(0F, 0F, 0F, 0F, 100F);
            xrLabel4.SizeF = new SizeF(18.9F, 10F);
            xrLabel4.StylePriority.UseBorders = false;
            xrLabel4.StylePriority.UseFont = false;
            xrLabel4.StylePriority.UsePadding = false;
            xrLabel4.StylePriority.UseTextAlignment = false;
            xrLabel4.Text = "xrLabel4";
            xrLabel4.TextAlignment = TextAlignment.MiddleRight;
            xrLabel4.WordWrap = false;
            //
            // xrLabel3
            //
            xrLabel3.Borders = BorderSide.None;
            xrLabel3.CanGrow = false;
            xrLabel3.DataBindings.AddRange(new XRBinding[] { new XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult1") });
            xrLabel3.Font = new DXFont("Times New Roman", 8.25F);
            xrLabel3.LocationFloat = new PointFloat(169.04F, 1.000007F);
            xrLabel3.Name = "xrLabel3";
            xrLabel3.Padding = new PaddingInfo(2F, 2F, 0F, 0F, 100F);
            xrLabel3.SizeF = new SizeF(18.9F, 10F);
            xrLabel3.StylePriority.UseBorders = false;
            xrLabel3.StylePriority.UseFont = false;
            xrLabel3.StylePriority.UseTextAlignment = false;
            xrLabel3.Text = "xrLabel3";
            xrLabel3.TextAlignment = TextAlignment.MiddleRight;
            xrLabel3.WordWrap = false;
            //
            // topMarginBand1
            //
            topMarginBand1.HeightF = 35F;
            topMarginBand1.Name = "topMarginBand1";
            //
            // bottomMarginBand1
            //
            bottomMarginBand1.HeightF = 0F;
            bottomMarginBand1.Name = "bottomMarginBand1";
            //
            // reportPCLineItemTableAdapter
            //
            reportPCLineItemTableAdapter.ClearBeforeFill = true;
            //
            // LabelOption1a
            //
            Bands.AddRange(new Band[] { Detail, topMarginBand1, bottomMarginBand1 });
            ReportPrintOptions.DetailCountOnEmptyDataSource = 6;
            Landscape = true;
            Margins = new DXMargins(50, 0, 35, 0);
            PageHeight = 850;
            PageWidth = 1100;
            ShowPrintMarginsWarning = false;
            Version = "11.1";
            ((ISupportInitialize)labelPrintingDataSet2).EndInit();
            ((ISupportInitialize)this).EndInit();
        }
    }
}
