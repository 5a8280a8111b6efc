/*
 * Prints order-confirmation bin or price labels through DevExpress report previews, starting
 * part-way down a label sheet. The public print methods turn a 1-based starting position into a
 * count of leading placeholder rows and pass it to PrintReport. PrintReport copies the source
 * table, inserts those rows at the top and hands the copy to PrintLabelOption1. That method picks
 * a report class by file type, label type and whether retail values are printed, binds the table
 * and opens a preview dialog. Failures are not thrown; they are raised through OnException and the
 * methods return false.
 */
using System;
using System.Linq;
using System.Data;
using DevExpress.Xpf.Core;
using DevExpress.XtraReports.UI;

namespace LorraBex.DalrevoLabelPrinter
{
    public class LabelPrinter
    {
        /// <summary>
        /// Raised with any exception caught while building or previewing a report; if nothing
        /// subscribes, the error is dropped and only the false return value remains.
        /// </summary>
        public event EventHandler<Exception> OnException;

        public enum LabelFormatEnum
        {
            LabelOption1 = 0,
            LabelOption2 = 1,
            LabelOption3 = 2
        }

        public enum FileTypeEnum
        {
            OrderConfirmation = 0,
            PriceChange = 1
        }

        public enum LabelTypeEnum
        {
            BinLabel = 0,
            PriceLabel = 1
        }

        /// <summary>
        /// Default source of line items: used when a caller passes a null table, and always used
        /// for price-change labels.
        /// </summary>
        public LabelPrintingDataSet mainDataSet;

        public LabelPrinter()
        {
            mainDataSet = new LabelPrintingDataSet();
        }

        /// <summary>
        /// Converts the 1-based sheet position of the first label into the number of slots to skip,
        /// so firstBinLabel 3 leaves two blank slots; 1, 0 and negative values skip none.
        /// </summary>
        public bool PrintBinLabels(bool printRetails, LabelPrintingDataSet.ReportOCLineItemDataTable inTable, int firstBinLabel = 1)
        {
            if (firstBinLabel > 0)
            {
                firstBinLabel = firstBinLabel - 1;
            }

            return PrintReport(LabelPrinter.FileTypeEnum.OrderConfirmation, LabelPrinter.LabelTypeEnum.BinLabel, LabelPrinter.LabelFormatEnum.LabelOption1, inTable, printRetails, firstBinLabel);
        }

        /// <summary>
        /// Same position handling as PrintBinLabels, but selects the price-sticker reports.
        /// </summary>
        public bool PrintPriceLabels(bool printRetails, LabelPrintingDataSet.ReportOCLineItemDataTable inTable,  int firstRow = 1)
        {
            if (firstRow > 0)
            {
                firstRow = firstRow - 1;
            }
            
            return PrintReport(LabelPrinter.FileTypeEnum.OrderConfirmation, LabelPrinter.LabelTypeEnum.PriceLabel, LabelPrinter.LabelFormatEnum.LabelOption1, inTable, printRetails, firstRow);
        }

        // Print Option 1 handler
        private bool PrintLabelOption1(FileTypeEnum fileType,
                                        LabelTypeEnum labelType,
                                        LabelPrintingDataSet.ReportOCLineItemDataTable inTable, bool printRetails)
        {
            // Reports whose names end in NR are used when printRetails is false, the others when
            // it is true. A null inTable falls back to mainDataSet.ReportOCLineItem, though
            // PrintReport always passes its own copy.
            try
            {
                if (FileTypeEnum.OrderConfirmation == fileType)
                {
                    if (LabelTypeEnum.BinLabel == labelType)
                    {
                        if (printRetails)
                        {
                            LabelOption1 temp_report = new LabelOption1();
                            if (inTable == null)
                            {
                                temp_report.DataSource = mainDataSet.ReportOCLineItem;
                            }
                            else
                            {
                                temp_report.DataSource = inTable;
                            }
                            // Opens a preview window rather than sending straight to a printer, so
                            // a true result means the preview was shown.
                            temp_report.ShowPreviewDialog();
                        }
                        else
                        {
                            LabelOption1NR temp_report = new LabelOption1NR();
                            if (inTable == null)
                            {
                                temp_report.DataSource = mainDataSet.ReportOCLineItem;
                            }
                            else
                            {
                                temp_report.DataSource = inTable;
                            }
                            temp_report.ShowPreviewDialog();
                        }
                    }
                    else // PriceLabel
                    {
                        if (printRetails)
                        {
                            LabelPriceSticker temp_report = new LabelPriceSticker();
                            if (inTable == null)
                            {
                                temp_report.DataSource = mainDataSet.ReportOCLineItem;
                            }
                            else
                            {
                                temp_report.DataSource = inTable;
                            }
                            temp_report.ShowPreviewDialog();
                        }
                        else
                        {
                            LabelPriceStickerNR temp_report = new LabelPriceStickerNR();
                            if (inTable == null)
                            {
                                temp_report.DataSource = mainDataSet.ReportOCLineItem;
                            }
                            else
                            {
                                temp_report.DataSource = inTable;
                            }
                            temp_report.ShowPreviewDialog();                           
                        }
                    }
                }
                else
                if (FileTypeEnum.PriceChange == fileType)
                {
                    // Price-change labels ignore inTable and read mainDataSet.ReportPCLineItem, so
                    // skip rows added by PrintReport do not reach these reports.
                    if (printRetails)
                    {
                        LabelOption1a temp_report = new LabelOption1a();
                        temp_report.DataSource = mainDataSet.ReportPCLineItem;
                        temp_report.ShowPreviewDialog();
                    }
                    else
                    {
                        LabelOption1aNR temp_report = new LabelOption1aNR();
                        temp_report.DataSource = mainDataSet.ReportPCLineItem;
                        temp_report.ShowPreviewDialog();
                    }
                }
                // Also reached for a fileType value matching neither branch, in which case no
                // report is shown.
                return true;
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
                return false;
            }

        }

        // General print handler
        private bool PrintReport(FileTypeEnum fileType, 
                                LabelTypeEnum inLabelType,
                                LabelFormatEnum labelFormat,
                                LabelPrintingDataSet.ReportOCLineItemDataTable inTable, bool printRetails,
                                int startPos)
        {
            try
            {
                // The copy below keeps inserted rows out of the caller's table and mainDataSet. An
                // empty source has no last row, so reading its filekey throws, and the catch
                // reports it and returns false, even when startPos is 0.
                bool retVal = false;

                // Copy the temp datatable, for soft edits
                LabelPrintingDataSet.ReportOCLineItemDataTable tempTable
                    = (LabelPrintingDataSet.ReportOCLineItemDataTable)(inTable ?? mainDataSet.ReportOCLineItem).Copy();

                // Create some dummy elements on the front of the print list (for formatting purposes)

                // Grab the last file key
                int lastKey = tempTable.AsEnumerable().Select(temp => temp).LastOrDefault().filekey;

                // Push skip labels into top of the data set
                for (int i = 0; i < startPos; i++)
                {
                    DataRow dummyrow = tempTable.NewRow();
                    // Each placeholder reuses the last row's filekey and gets a lineitemkeyOC one
                    // above the current maximum, which includes earlier placeholders: with keys 5
                    // and 9 and startPos 2, the placeholders get 10 and then 11.
                    dummyrow["filekey"] = lastKey;
                    // Grab the last key value + 1
                    dummyrow["lineitemkeyOC"] = tempTable.AsEnumerable().OrderBy(temp => temp.lineitemkeyOC).LastOrDefault().lineitemkeyOC + 1;
                    // Inserting at index 0 puts placeholders before the real rows, so they fill
                    // the first slots on the sheet and the data begins at the requested position;
                    // the last one inserted ends up first.
                    tempTable.Rows.InsertAt(dummyrow, 0);
                }

                if (LabelFormatEnum.LabelOption1 == labelFormat)
                    retVal = PrintLabelOption1(fileType, inLabelType, tempTable, printRetails);
                else
                    retVal = PrintLabelOption1(fileType, inLabelType, tempTable, printRetails);

                return retVal;
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, ex);
                return false;
            }
        }


    }
}
