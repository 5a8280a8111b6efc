/*
 * Lays out labels as a DevExpress report, one per ReportPCLineItem row of LabelPrintingDataSet. In
 * the detail band, a 200 by 100 panel holds a UPC-A barcode bound to productcodegtin and
 * fixed-size text fields bound to other columns of that row. The band repeats across five columns,
 * then down, on a landscape page.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using DevExpress.XtraReports.UI;

namespace LorraBex.DalrevoLabelPrinter
{
    public class LabelOption1aNR : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.XRPanel xrPanel1;
        private DevExpress.XtraReports.UI.TopMarginBand topMarginBand1;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMarginBand1;
        private LabelPrintingDataSet labelPrintingDataSet2;
        private DevExpress.XtraReports.UI.XRBarCode xrBarCode1;
        private LorraBex.DalrevoLabelPrinter.LabelPrintingDataSetTableAdapters.ReportPCLineItemTableAdapter reportPCLineItemTableAdapter;
        private DevExpress.XtraReports.UI.XRLabel xrLabel5;
        private DevExpress.XtraReports.UI.XRLabel xrLabel4;
        private DevExpress.XtraReports.UI.XRLabel xrLabel3;
        private DevExpress.XtraReports.UI.XRLabel xrLabel6;
        private DevExpress.XtraReports.UI.XRLabel xrLabel7;
        private DevExpress.XtraReports.UI.XRLabel xrLabel10;
        private DevExpress.XtraReports.UI.XRLabel xrLabel9;
        private DevExpress.XtraReports.UI.XRLabel xrLabel2;
        private DevExpress.XtraReports.UI.XRLabel xrLabel8;
        private DevExpress.XtraReports.UI.XRLabel xrLabel11;

        public LabelOption1aNR()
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
        /// Five 200-wide columns plus the 50 left margin take 1050 of the 1100 page width. CanGrow
        /// is off on the panel and every field, so each label keeps a fixed 200 by 100 cell. With
        /// an empty data source, six detail copies still print.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraPrinting.BarCode.UPCAGenerator upcAGenerator1 = new DevExpress.XtraPrinting.BarCode.UPCAGenerator();
            Detail = new DevExpress.XtraReports.UI.DetailBand();
            xrPanel1 = new DevExpress.XtraReports.UI.XRPanel();
            xrLabel2 = new DevExpress.XtraReports.UI.XRLabel();
            labelPrintingDataSet2 = new LabelPrintingDataSet();
            xrBarCode1 = new DevExpress.XtraReports.UI.XRBarCode();
            xrLabel5 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel9 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel6 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel8 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel7 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel11 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel10 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel4 = new DevExpress.XtraReports.UI.XRLabel();
            xrLabel3 = new DevExpress.XtraReports.UI.XRLabel();
            topMarginBand1 = new DevExpress.XtraReports.UI.TopMarginBand();
            bottomMarginBand1 = new DevExpress.XtraReports.UI.BottomMarginBand();
            reportPCLineItemTableAdapter = new LorraBex.DalrevoLabelPrinter.LabelPrintingDataSetTableAdapters.ReportPCLineItemTableAdapter();
            ((System.ComponentModel.ISupportInitialize)(labelPrintingDataSet2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // Detail
            // 
            Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            xrPanel1});
            Detail.MultiColumn.ColumnCount = 5;
            Detail.MultiColumn.ColumnWidth = 200F;
            Detail.MultiColumn.Layout = DevExpress.XtraPrinting.ColumnLayout.AcrossThenDown;
            Detail.MultiColumn.Mode = DevExpress.XtraReports.UI.MultiColumnMode.UseColumnWidth;
            Detail.Name = "Detail";
            Detail.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            Detail.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // xrPanel1
            // 
            xrPanel1.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Dot;
            xrPanel1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrPanel1.CanGrow = false;
            xrPanel1.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
            xrLabel2,
            xrBarCode1,
            xrLabel5,
            xrLabel9,
            xrLabel6,
            xrLabel8,
            xrLabel7,
            xrLabel11,
            xrLabel10,
            xrLabel4,
            xrLabel3});
            xrPanel1.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            xrPanel1.Name = "xrPanel1";
            xrPanel1.SizeF = new System.Drawing.SizeF(200F, 100F);
            xrPanel1.SnapLinePadding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrPanel1.StylePriority.UseBorderDashStyle = false;
            xrPanel1.StylePriority.UseBorders = false;
            // 
            // xrLabel2
            // 
            xrLabel2.CanGrow = false;
            xrLabel2.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Description")});
            xrLabel2.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel2.LocationFloat = new DevExpress.Utils.PointFloat(0.9999984F, 31F);
            xrLabel2.Name = "xrLabel2";
            xrLabel2.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel2.SizeF = new System.Drawing.SizeF(186.94F, 15F);
            xrLabel2.StylePriority.UseBorders = false;
            xrLabel2.StylePriority.UseFont = false;
            xrLabel2.StylePriority.UsePadding = false;
            xrLabel2.StylePriority.UseTextAlignment = false;
            xrLabel2.Text = "xrLabel2";
            xrLabel2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            xrLabel2.WordWrap = false;
            // 
            // labelPrintingDataSet2
            // 
            labelPrintingDataSet2.DataSetName = "LabelPrintingDataSet";
            labelPrintingDataSet2.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // xrBarCode1
            // 
            xrBarCode1.AutoModule = true;
            xrBarCode1.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrBarCode1.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.productcodegtin")});
            xrBarCode1.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrBarCode1.LocationFloat = new DevExpress.Utils.PointFloat(1F, 1.000001F);
            xrBarCode1.Name = "xrBarCode1";
            xrBarCode1.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrBarCode1.ShowText = false;
            xrBarCode1.SizeF = new System.Drawing.SizeF(130.24F, 29F);
            xrBarCode1.StylePriority.UseBorders = false;
            xrBarCode1.StylePriority.UseFont = false;
            xrBarCode1.StylePriority.UsePadding = false;
            xrBarCode1.Symbology = upcAGenerator1;
            xrBarCode1.Text = "xrBarCode1";
            // 
            // xrLabel5
            // 
            xrLabel5.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Dot;
            xrLabel5.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel5.CanGrow = false;
            xrLabel5.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult3")});
            xrLabel5.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel5.LocationFloat = new DevExpress.Utils.PointFloat(131.24F, 1.000007F);
            xrLabel5.Name = "xrLabel5";
            xrLabel5.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel5.SizeF = new System.Drawing.SizeF(18.9F, 10F);
            xrLabel5.StylePriority.UseBorders = false;
            xrLabel5.StylePriority.UseFont = false;
            xrLabel5.StylePriority.UsePadding = false;
            xrLabel5.StylePriority.UseTextAlignment = false;
            xrLabel5.Text = "xrLabel5";
            xrLabel5.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrLabel5.WordWrap = false;
            // 
            // xrLabel9
            // 
            xrLabel9.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel9.CanGrow = false;
            xrLabel9.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.personalsku")});
            xrLabel9.Font = new System.Drawing.Font("Times New Roman", 9.75F);
            xrLabel9.LocationFloat = new DevExpress.Utils.PointFloat(57.54F, 46F);
            xrLabel9.Name = "xrLabel9";
            xrLabel9.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            xrLabel9.SizeF = new System.Drawing.SizeF(92.61F, 13F);
            xrLabel9.StylePriority.UseBorders = false;
            xrLabel9.StylePriority.UseFont = false;
            xrLabel9.Text = "xrLabel9";
            xrLabel9.WordWrap = false;
            // 
            // xrLabel6
            // 
            xrLabel6.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel6.CanGrow = false;
            xrLabel6.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.ReturnGoodsCode")});
            xrLabel6.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel6.LocationFloat = new DevExpress.Utils.PointFloat(150.15F, 46F);
            xrLabel6.Name = "xrLabel6";
            xrLabel6.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            xrLabel6.SizeF = new System.Drawing.SizeF(37.79001F, 13F);
            xrLabel6.StylePriority.UseBorders = false;
            xrLabel6.StylePriority.UseFont = false;
            xrLabel6.StylePriority.UseTextAlignment = false;
            xrLabel6.Text = "[ReportPCLineItem.ReturnGoodsCode]";
            xrLabel6.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrLabel6.WordWrap = false;
            // 
            // xrLabel8
            // 
            xrLabel8.CanGrow = false;
            xrLabel8.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.effectivedate", "{0:M/d/yy}")});
            xrLabel8.Font = new System.Drawing.Font("Times New Roman", 6F);
            xrLabel8.LocationFloat = new DevExpress.Utils.PointFloat(131.24F, 73F);
            xrLabel8.Name = "xrLabel8";
            xrLabel8.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel8.SizeF = new System.Drawing.SizeF(56.69997F, 13F);
            xrLabel8.StylePriority.UseFont = false;
            xrLabel8.StylePriority.UsePadding = false;
            xrLabel8.StylePriority.UseTextAlignment = false;
            xrLabel8.Text = "xrLabel8";
            xrLabel8.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrLabel8.WordWrap = false;
            // 
            // xrLabel7
            // 
            xrLabel7.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel7.CanGrow = false;
            xrLabel7.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.unitofmeasure")});
            xrLabel7.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel7.LocationFloat = new DevExpress.Utils.PointFloat(103.392F, 60.00002F);
            xrLabel7.Name = "xrLabel7";
            xrLabel7.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel7.SizeF = new System.Drawing.SizeF(27.84801F, 10F);
            xrLabel7.StylePriority.UseBorders = false;
            xrLabel7.StylePriority.UseFont = false;
            xrLabel7.StylePriority.UsePadding = false;
            xrLabel7.StylePriority.UseTextAlignment = false;
            xrLabel7.Text = "xrLabel7";
            xrLabel7.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            xrLabel7.WordWrap = false;
            // 
            // xrLabel11
            // 
            xrLabel11.CanGrow = false;
            xrLabel11.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.ManufacturerPart")});
            xrLabel11.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel11.LocationFloat = new DevExpress.Utils.PointFloat(131.24F, 60.00002F);
            xrLabel11.Name = "xrLabel11";
            xrLabel11.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel11.SizeF = new System.Drawing.SizeF(56.69998F, 13F);
            xrLabel11.StylePriority.UseFont = false;
            xrLabel11.StylePriority.UsePadding = false;
            xrLabel11.StylePriority.UseTextAlignment = false;
            xrLabel11.Text = "xrLabel11";
            xrLabel11.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrLabel11.WordWrap = false;
            // 
            // xrLabel10
            // 
            xrLabel10.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel10.CanGrow = false;
            xrLabel10.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.itemnumber")});
            xrLabel10.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel10.LocationFloat = new DevExpress.Utils.PointFloat(0.999999F, 46F);
            xrLabel10.Name = "xrLabel10";
            xrLabel10.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel10.SizeF = new System.Drawing.SizeF(56.54F, 13F);
            xrLabel10.StylePriority.UseFont = false;
            xrLabel10.StylePriority.UsePadding = false;
            xrLabel10.Text = "xrLabel10";
            xrLabel10.WordWrap = false;
            // 
            // xrLabel4
            // 
            xrLabel4.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel4.CanGrow = false;
            xrLabel4.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult2")});
            xrLabel4.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel4.LocationFloat = new DevExpress.Utils.PointFloat(150.14F, 1.000007F);
            xrLabel4.Name = "xrLabel4";
            xrLabel4.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 100F);
            xrLabel4.SizeF = new System.Drawing.SizeF(18.9F, 10F);
            xrLabel4.StylePriority.UseBorders = false;
            xrLabel4.StylePriority.UseFont = false;
            xrLabel4.StylePriority.UsePadding = false;
            xrLabel4.StylePriority.UseTextAlignment = false;
            xrLabel4.Text = "xrLabel4";
            xrLabel4.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrLabel4.WordWrap = false;
            // 
            // xrLabel3
            // 
            xrLabel3.Borders = DevExpress.XtraPrinting.BorderSide.None;
            xrLabel3.CanGrow = false;
            xrLabel3.DataBindings.AddRange(new DevExpress.XtraReports.UI.XRBinding[] {
            new DevExpress.XtraReports.UI.XRBinding("Text", labelPrintingDataSet2, "ReportPCLineItem.Mult1")});
            xrLabel3.Font = new System.Drawing.Font("Times New Roman", 8.25F);
            xrLabel3.LocationFloat = new DevExpress.Utils.PointFloat(169.04F, 1.000007F);
            xrLabel3.Name = "xrLabel3";
            xrLabel3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0, 100F);
            xrLabel3.SizeF = new System.Drawing.SizeF(18.9F, 10F);
            xrLabel3.StylePriority.UseBorders = false;
            xrLabel3.StylePriority.UseFont = false;
            xrLabel3.StylePriority.UseTextAlignment = false;
            xrLabel3.Text = "xrLabel3";
            xrLabel3.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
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
            // LabelOption1aNR
            // 
            Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
            Detail,
            topMarginBand1,
            bottomMarginBand1});
            Landscape = true;
            Margins = new System.Drawing.Printing.Margins(50, 0, 35, 0);
            PageHeight = 850;
            PageWidth = 1100;
            ReportPrintOptions.DetailCountOnEmptyDataSource = 6;
            ShowPrintMarginsWarning = false;
            Version = "12.1";
            ((System.ComponentModel.ISupportInitialize)(labelPrintingDataSet2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();

        }
    }
}
