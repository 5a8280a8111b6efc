using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Represents a price change item ready for printing label output.
    /// </summary>
    [POCOViewModel]
    public class PrintItem : ViewModelBase, ILabelDetail
    {
        #region private fields

        private bool selected = false;
        private readonly DatabaseService databaseService;

        #endregion

        #region public fields

        /// <summary>
        /// Invoice date in short string format
        /// </summary>
        public virtual string arinvoicedate { get; set; } = string.Empty;

        /// <summary>
        /// Cost encoded with the retailer cost code, with leading zeros removed
        /// </summary>
        public virtual string CostCode { get; set; } = string.Empty;

        /// <summary>
        /// Product description
        /// </summary>
        public virtual string Description { get; set; } = string.Empty;

        /// <summary>
        /// First multiple (e.g. piece count)
        /// </summary>
        public virtual string DRAVEZA_Mult1 { get; set; } = string.Empty;

        /// <summary>
        /// Second multiple
        /// </summary>
        public virtual string DRAVEZA_Mult2 { get; set; } = string.Empty;

        /// <summary>
        /// Third multiple
        /// </summary>
        public virtual string DRAVEZA_Mult3 { get; set; } = string.Empty;

        /// <summary>
        /// Margin percentage as whole number
        /// </summary>
        public virtual string DRAVEZAMargin { get; set; } = string.Empty;

        /// <summary>
        /// GTIN barcode for the item
        /// </summary>
        public virtual string GTIN { get; set; } = string.Empty;

        /// <summary>
        /// Item number (same as Sku)
        /// </summary>
        public virtual string itemnumber { get; set; } = string.Empty;

        /// <summary>
        /// Effective label price
        /// </summary>
        public virtual string LabelPrice { get; set; } = string.Empty;

        /// <summary>
        /// Store location from hardware table
        /// </summary>
        public virtual string Location { get; set; } = string.Empty;

        /// <summary>
        /// Calculated margin percentage
        /// </summary>
        public virtual string MMMargin { get; set; } = string.Empty;

        /// <summary>
        /// Product code for shipping
        /// </summary>
        public virtual string shippedproductcode { get; set; } = string.Empty;

        /// <summary>
        /// SKU (15-character Item key)
        /// </summary>
        public virtual string Sku { get; set; } = string.Empty;

        /// <summary>
        /// Store number
        /// </summary>
        public virtual string StoreNumber { get; set; } = string.Empty;

        #endregion

        /// <summary>
        /// Protected constructor for derived classes
        /// </summary>
        protected PrintItem(
            ILogger<PrintItem> logger,
            DatabaseService databaseService)
        {
            // The logger is accepted but not kept.
            this.databaseService = databaseService;
        }

        /// <summary>
        /// Initializes a PrintItem from a mainTable record using database queries.
        /// </summary>
        /// <param name="mainTableItem">The mainTable record to print from</param>
        /// <param name="costCode">Retailer cost code</param>
        /// <param name="keyCounter">Unique key for this item in the DataTable</param>
        public async Task InitilizeAsync(mainTable mainTableItem, string costCode, int keyCounter)
        {
            // Load detailed information from database
            await LoadDetailAsync(mainTableItem, costCode, keyCounter);
        }

        /// <summary>
        /// Initializes from a LabelDetail (used for custom print destinations)
        /// </summary>
        public void InitiliazeFromLabelDetail(LabelDetail labelDetail = null)
        {
            // A null detail leaves every field at its default, including Selected as false.
            if (labelDetail != null)
            {
                arinvoicedate = labelDetail.arinvoicedate;
                Cost = labelDetail.Cost;
                CostCode = labelDetail.CostCode;
                Description = labelDetail.Description;
                DRAVEZAMargin = labelDetail.DRAVEZAMargin;
                DRAVEZA_Mult1 = labelDetail.DRAVEZA_Mult1;
                DRAVEZA_Mult2 = labelDetail.DRAVEZA_Mult2;
                DRAVEZA_Mult3 = labelDetail.DRAVEZA_Mult3;
                filekey = labelDetail.filekey;
                GTIN = labelDetail.GTIN;
                itemnumber = labelDetail.itemnumber;
                LabelPrice = labelDetail.LabelPrice;
                Location = labelDetail.Location;
                MMMargin = labelDetail.MMMargin;
                Selected = true;
                shippedproductcode = labelDetail.shippedproductcode;
                Sku = labelDetail.Sku;
                StoreNumber = labelDetail.StoreNumber;
            }
        }

        #region public fields

        /// <summary>
        /// Cost of the product
        /// </summary>
        public virtual decimal Cost { get; set; }

        /// <summary>
        /// File key for tracking/printing
        /// </summary>
        public virtual int filekey { get; set; }

        /// <summary>
        /// Whether this item is selected for printing
        /// </summary>
        public virtual bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }

        #endregion

        #region Static Helper Methods

        /// <summary>
        /// Converts decimal cost to the retailer's coded format, stripping leading zeros.
        /// </summary>
        public static string GetCostCode(decimal? inCost, string costCode)
        {
            // Round the cost to 2 decimal places and format it as a string.
            string outCost = "00000";
            if (inCost.HasValue)
            {
                try
                {
                    // Example: 12.345 rounds away from zero to 12.35 and formats as "12.35"; below
                    // 1 the "#" drops the leading digit, so 0.5 gives ".50".
                    string strCost = Math.Round(inCost.Value, 2, MidpointRounding.AwayFromZero).ToString("#.00");
                    if (!string.IsNullOrEmpty(costCode))
                    {
                        // Each digit d is replaced by the character at position d of the code, so
                        // the code needs at least ten characters to map every digit.
                        char[] costCodeArray = costCode.ToArray();  // Encryption code. Converts value into pseudo value for physical label printing on shelf labels.
                        foreach (char i in strCost)
                        {
                            // Both separators are skipped, so only digits are encoded whatever the
                            // culture's decimal mark.
                            if (i != '.' && i != ',')
                            {
                                int index = int.Parse(i.ToString());
                                // int.Parse of a single digit is never negative, so this branch is
                                // not reached; a non-digit throws and is swallowed.
                                if (index < 0)  {index = 9;}
                                outCost += costCodeArray[Convert.ToInt32(index)];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Any encoded character that is '0' at the start is also trimmed, not only the seed
            // zeros.
            return outCost.TrimStart('0');
        }

        #endregion

        #region Private Data Loading Methods

        /// <summary>
        /// Gets the product code for a given SKU from the VendorGTIN or Store tables.
        /// </summary>
        private async Task<string> GetProductCodeForSkuAsync(string sku)
        {
            // Try VendorGTIN first
            try
            {
                var vendorGtin = await databaseService.QueryFirstOrDefaultAsync<VendorGTIN>(
                    "SELECT * FROM [dbo].[VendorGTIN] WHERE Sku = @Sku;",
                    new { Sku = sku },
                    600);

                if (vendorGtin != null)
                {
                    var gtin = vendorGtin.GTIN;
                    // Thirteen or more characters: skip the first two and keep the next eleven;
                    // eleven or twelve keep the first eleven; shorter is right-padded with zeros
                    // to eleven.
                    if (gtin.Length >= 13)
                        return gtin.Substring(2, 11);
                    if (gtin.Length >= 11)
                        return gtin.Substring(0, 11);
                    return gtin.PadRight(11, '0');
                }
            }
            catch
            {
            }

            // Fall back to Store UPC (first available)
            var upc = await databaseService.QueryFirstOrDefaultAsync<string>(
                "SELECT TOP 1 [UPC] FROM [dbo].[Store] WHERE [Sku] = @Sku AND [UPC] IS NOT NULL AND LEN([UPC]) >= 2;",
                new { Sku = sku },
                600);

            if (!string.IsNullOrEmpty(upc))
                return upc.Substring(2).PadRight(12, '0');

            // This default is fourteen characters, longer than the other results.
            return "00000000000000";
        }

        /// <summary>
        /// Loads print details from a mainTable record using database queries.
        /// </summary>
        private async Task LoadDetailAsync(
            mainTable mainTableRecord,  // Selected main SKU needed to process print changes.
            string costCode,
            int keyCounter)
        {
            ArgumentNullException.ThrowIfNull(mainTableRecord, nameof(mainTableRecord));
            ArgumentNullException.ThrowIfNull(costCode, nameof(costCode));

            Sku = mainTableRecord!.SKU ?? string.Empty;
            Selected = true;
            filekey = keyCounter;
            itemnumber = Sku;

            // Cost Coded for security for reading
            arinvoicedate = DateTime.Now.Date.ToShortDateString();
            CostCode = GetCostCode(
                mainTableRecord.Cost.HasValue
                    ? (decimal)mainTableRecord.Cost.Value
                    : 0.0m,
                costCode);

            // Get product code for shipping
            var productCode = await GetProductCodeForSkuAsync(Sku) ?? string.Empty;
            // Results shorter than twelve are padded; longer ones keep their full length.
            shippedproductcode = productCode.PadRight(12, '0');

            Description = mainTableRecord.Description ?? "No Description";
            itemnumber = Sku.Trim();

            // Handle multiple fields (scale them back from larger to smaller: case -> box -> each)
            // Parse OrderMultipleSKU: "big|piece|case" e.g. "72|36|6"
            var multiples = mainTableRecord.OrderMultipleSKU?.Split('|');
            // Any other count of parts, including a missing value, sets all three multiples to
            // "0".
            if (multiples != null && multiples.Length == 3)
            {
                DRAVEZA_Mult3 = multiples[0]; // big (case size)
                DRAVEZA_Mult2 = multiples[1]; // piece (box size)
                DRAVEZA_Mult1 = multiples[2]; // case (each size)
            }
            else
            {
                DRAVEZA_Mult3 = "0";
                DRAVEZA_Mult2 = "0";
                DRAVEZA_Mult1 = "0";
            }

            // Initialize price fields
            decimal futurePrice = mainTableRecord.FuturePrice ?? 0m;
            // A positive future price takes priority; otherwise the current price, or 0 when that
            // is null.
            LabelPrice = futurePrice > 0
                ? Math.Round(futurePrice, 2).ToString()
                : Math.Round(mainTableRecord.CurrentPrice ?? 0m, 2).ToString();

            // Calculate margin percentages
            decimal booleanPriceTest = mainTableRecord.Retail ?? 0m;
            // DRAVEZAMargin is measured against Retail, MMMargin below against the label price.
            // Example: cost 6, retail 10 gives 1 - 0.6 = 0.40, shown as "40".
            if (booleanPriceTest > 0)
            {
                decimal tempCost = (decimal)(mainTableRecord.Cost ?? 0);
                DRAVEZAMargin = tempCost > 0
                    ? ((Math.Round(1m - (tempCost / booleanPriceTest), 2)) * 100).ToString("0")
                    : "0";
            }
            else
            {
                DRAVEZAMargin = "0";
            }

            // LabelPrice is written with the current culture just above, so parsing it with the
            // same culture round-trips.
            decimal labelPriceDecimal = decimal.Parse(LabelPrice);
            if (labelPriceDecimal > 0)
            {
                decimal tempCost = (decimal)(mainTableRecord.Cost ?? 0);
                MMMargin = tempCost > 0
                    ? ((Math.Round(1m - (tempCost / labelPriceDecimal), 2)) * 100).ToString("0")
                    : "0";
            }
            else
            {
                MMMargin = "0";
            }
        }

        #endregion
    }
}
