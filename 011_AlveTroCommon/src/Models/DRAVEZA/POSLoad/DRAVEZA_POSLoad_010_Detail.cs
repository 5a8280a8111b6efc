/*
 * Models one product detail line of a POS load file, parsed from fixed offsets in a line of at
 * least 450 characters or built from vendor data through FromMMVendorData. Text fields are
 * trimmed, implied-decimal costs and margins go through ParseDecimalField, and unreadable dates
 * fall back to the current time. Integer fields use int.Parse, so a blank or non-numeric quantity
 * makes the whole line throw, while an unreadable amount only becomes zero. Several ranges of the
 * line are never read.
 */
using System;
using System.Globalization;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Models.DRAVEZA.POSLoad;

public class DRAVEZA_POSLoad_010_Detail
{

    /// <summary>
    /// Parameterless form for the object initializer in FromMMVendorData and for derived types;
    /// every field keeps its default value.
    /// </summary>
    protected DRAVEZA_POSLoad_010_Detail()
    {
    }
    public DRAVEZA_POSLoad_010_Detail(string input)
    {

        // The last field read ends at 403, so any line of 450 or more characters passes this
        // check.
        if (string.IsNullOrWhiteSpace(input) || input.Length < 450)
        {
            throw new ArgumentException("Input string is not valid or too short.");
        }
        RecordID = input.Substring(0, 3).Trim();
        // Leading zeros are dropped, so "001234" becomes "1234".
        MemberNumber = input.Substring(3, 6).TrimStart('0').Trim();
        RSCNumber = input.Substring(9, 2).Trim();
        SKU = input.Substring(11, 6).Trim();
        // Characters 17 to 25 are not read.
        ProductCode = input.Substring(26, 14).Trim();
        ManufacturerPartNumber = input.Substring(40, 24).Trim();  

            string timestamp = input.Substring(64, 14);
            // "yyyyMMddHHmmss" is not one of the CCYY names, so it goes through the default branch
            // as a .NET pattern; an unreadable timestamp becomes the current local time.
            Timestamp = ParseDateTimeField(timestamp, "yyyyMMddHHmmss") ?? DateTime.Now;

            string loadDate = input.Substring(78, 8);
            // Falls back to the date part of Timestamp, which may itself be the current-time
            // fallback.
            LoadDate = ParseDateTimeField(loadDate, "yyyyMMdd") ?? Timestamp.Date; 
            Description = input.Substring(86, 30).Trim();
        VendorNumber = input.Substring(116, 4).Trim();
        VendorName = input.Substring(120, 20).Trim();
        Department = input.Substring(140, 2).Trim();
        FineLineClassCode = input.Substring(142, 4).Trim();
        CatalogPageNumber = input.Substring(146, 6).Trim();
        // These fields are not trimmed; int.Parse tolerates surrounding spaces but throws on an
        // all-blank or non-numeric value.
        Mult3 = int.Parse(input.Substring(152, 5));
        Mult2 = int.Parse(input.Substring(157, 5));
        Mult1 = int.Parse(input.Substring(162, 5));
        CaseMultCode = input.Substring(167, 1).Trim();
        MemberCostOption = input.Substring(168, 1).Trim();

        // Three implied decimals: "00012345" becomes 12.345.
        Classic3Cost = ParseDecimalField(input.Substring(169, 8).Trim(), "9(5)V999");
        Classic2Cost = ParseDecimalField(input.Substring(177, 8).Trim(), "9(5)V999");
        Classic1Cost = ParseDecimalField(input.Substring(185, 8).Trim(), "9(5)V999");
        Vision3Cost = ParseDecimalField(input.Substring(193, 8).Trim(), "9(5)V999");
        Vision2Cost = ParseDecimalField(input.Substring(201, 8).Trim(), "9(5)V999"); 
            Vision1Cost = ParseDecimalField(input.Substring(209, 8).Trim(), "9(5)V999");
            // Characters 217 to 240 before DropShipCost and 249 to 255 before SuggestedRetail are
            // skipped.
            DropShipCost = ParseDecimalField(input.Substring(241, 8).Trim(), "9(5)V999");
            SuggestedRetail = ParseDecimalField(input.Substring(256, 7).Trim(), "9(5)V99");
            Unit = input.Substring(263, 2).Trim();
        // Offset 265, between Unit and AuxUnit, is not read.
        AuxUnit = input.Substring(266, 2).Trim();
        // Untrimmed like the Mult fields, so a blank quantity throws.
        AuxQuantity = int.Parse(input.Substring(268, 5));
        SuggestedAuxRetail = ParseDecimalField(input.Substring(273, 7).Trim(), "9(5)V99");
        // The S in the format is not interpreted; only the two digits after V count, so "1250"
        // becomes 12.50, and a sign written in the text is accepted by NumberStyles.Number.
        GrossMargin = ParseDecimalField(input.Substring(280, 4).Trim(), "S99V99");
        // These margin fields are not trimmed, so the split always leaves two characters before
        // the point and one after: "125" becomes 12.5. Characters 287 to 289 and 296 to 298 are
        // not read.
        SuggestedAuxMargin = ParseDecimalField(input.Substring(284, 3), "99V9");
        SuggestedClassicMargin = ParseDecimalField(input.Substring(290, 3), "99V9");
        SuggestedVisionMargin = ParseDecimalField(input.Substring(293, 3), "99V9");
        // Four implied decimals: "0012345" becomes 1.2345.
        UnitCube = ParseDecimalField(input.Substring(299, 7).Trim(), "999V9999");
        UnitWeight = ParseDecimalField(input.Substring(306, 7).Trim(), "9(4)V999");
        SubstituteItem = input.Substring(313, 6).Trim();
        SubstituteItem2 = input.Substring(319, 6).Trim();
        ItemTypeSwitch = input.Substring(325, 1).Trim();
        NewItemIndicator = input.Substring(326, 1).Trim();
        StatusCode = input.Substring(327, 1).Trim();
        PromoStatusCode = input.Substring(328, 1).Trim();
        // Skip AliasSKU
        ProductCodeIndicator = input.Substring(331, 1).Trim();
        CountryOfOrigin = input.Substring(332, 3).Trim();
        ReturnGoodsCode = input.Substring(335, 1).Trim();
        // Skip filler
        UPSSwitch = input.Substring(347, 1).Trim();
        CentralStockSwitch = input.Substring(348, 1).Trim();
        CSPrimaryRSC = input.Substring(349, 2).Trim();
        CSSecondaryRSC = input.Substring(351, 2).Trim();
        // Trimmed before int.Parse, so a blank field throws rather than reading as zero.
        ExceptionQuantity = int.Parse(input.Substring(353, 7).Trim());
        MaximumQuantity = int.Parse(input.Substring(360, 7).Trim());
        MaxQuantitySwitch = input.Substring(367, 1).Trim();

        PrivateLabel = input.Substring(368, 1).Trim();
        PrivateLabelDescription = input.Substring(369, 25).Trim();
        PriceCode = input.Substring(394, 1).Trim();
        ProductClassificationDepartment = input.Substring(395, 4).Trim();
        // Nothing after offset 403 is read, despite the 450-character minimum.
        ProductGroup = input.Substring(399, 4).Trim();
        // Skip catalog page number
        // Skip MFG
        // Skip vendor name

    }

    public string RecordID { get; set; }
        public  string MemberNumber { get; set; }
        public string RSCNumber { get; set; }
        public string SKU { get; set; }
    public string ProductCode { get; set; }
    public string ManufacturerPartNumber { get; set; }

        public DateTime Timestamp { get; set; }
        public DateTime LoadDate { get; set; }
        public string Description { get; set; }
        public string VendorNumber { get; set; }
        public string VendorName { get; set; }
        public string Department { get; set; }
        public string FineLineClassCode { get; set; }
        public string CatalogPageNumber { get; set; }
        public int Mult3 { get; set; }
        public int Mult2 { get; set; }
        public int Mult1 { get; set; }
        public string CaseMultCode { get; set; }
        public string MemberCostOption { get; set; }
        public decimal Classic3Cost { get; set; }
        public decimal Classic2Cost { get; set; }
        public decimal Classic1Cost { get; set; }
        public decimal Vision3Cost { get; set; }
        public decimal Vision2Cost { get; set; }
        public decimal Vision1Cost { get; set; }
        public decimal DropShipCost { get; set; }
        public decimal SuggestedRetail { get; set; }
        public string Unit { get; set; }
        public string AuxUnit { get; set; }
        public int AuxQuantity { get; set; }
        public decimal SuggestedAuxRetail { get; set; }
        public decimal GrossMargin { get; set; }
        public decimal SuggestedAuxMargin { get; set; }
        public decimal SuggestedClassicMargin { get; set; }
        public decimal SuggestedVisionMargin { get; set; }
        public decimal UnitCube { get; set; }
        public decimal UnitWeight { get; set; }
        public string SubstituteItem { get; set; }
        public string SubstituteItem2 { get; set; }
        public string ItemTypeSwitch { get; set; }
        public string NewItemIndicator { get; set; }
        public string StatusCode { get; set; }
        public string PromoStatusCode { get; set; }
        public string ProductCodeIndicator { get; set; }
        public string CountryOfOrigin { get; set; }
        public string ReturnGoodsCode { get; set; }
        public string UPSSwitch { get; set; }
        public string CentralStockSwitch { get; set; }
        public string CSPrimaryRSC { get; set; }
        public string CSSecondaryRSC { get; set; }
        public int ExceptionQuantity { get; set; }
        public int MaximumQuantity { get; set; }
        public string MaxQuantitySwitch { get; set; }
        public string PrivateLabel { get; set; }
        public string PrivateLabelDescription { get; set; }
        public string PriceCode { get; set; }
        public string ProductClassificationDepartment { get; set; }
        public string ProductGroup { get; set; }

        /// <summary>
        /// Same split as in DRAVEZA_ORDCNFM_010_OC1: the digit count after V sets how many
        /// characters from the right become the fraction, and any failure returns zero.
        /// </summary>
        private decimal ParseDecimalField(string fieldValue, string format)
        {
            var decimalIndex = format.IndexOf('V');
            if (decimalIndex != -1)
            {
                try
                {
                    int decimalPlaces = format.Length - decimalIndex - 1;
                    string wholePart = fieldValue.Substring(0, fieldValue.Length - decimalPlaces);
                    string decimalPart = fieldValue.Substring(fieldValue.Length - decimalPlaces, decimalPlaces);

                    // TryParse uses the invariant culture, so the inserted "." is always read as a
                    // decimal point.
                    if (decimal.TryParse(wholePart + "." + decimalPart, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                    {
                        return result;
                    }
                }
                catch (Exception)
                {
                    // If there is any error in conversion, fallback to a safe value or error handling.
                }
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Returns null on a mismatch; only the CCYY names are translated, and any other format is
        /// used as a .NET pattern.
        /// </summary>
        private DateTime? ParseDateTimeField(string fieldValue, string format)
        {
            switch (format)
            {
                case "CCYYMMDDHHMMSS":
                    if (DateTime.TryParseExact(fieldValue, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fullDateTime))
                    {
                        return fullDateTime;
                    }
                    break;
                case "CCYYMMDD":
                    if (DateTime.TryParseExact(fieldValue, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        return date;
                    }
                    break;
                default:
                    if (DateTime.TryParseExact(fieldValue, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime defaultDate))
                    {
                        return defaultDate;
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds a detail with RecordID "FM1" from vendor data; only the listed fields are copied,
        /// so ProductCode, the costs other than Classic3Cost and Vision1Cost, units, quantities and
        /// the remaining codes keep their defaults of null or zero.
        /// </summary>
        public static DRAVEZA_POSLoad_010_Detail FromMMVendorData(string memberNumber, string rsc, MMVendorData i)
        {
            // Uses the protected parameterless constructor, so no length check or parsing runs;
            // Timestamp and LoadDate come from the clock at call time, and Department and
            // ProductClassificationDepartment both take Dept.
            return new DRAVEZA_POSLoad_010_Detail()
            {
                RecordID = "FM1",
                MemberNumber = memberNumber,
                RSCNumber = rsc,
                SKU = i.SKU,
                ManufacturerPartNumber = i.MfgNumber,
                Timestamp = DateTime.Now,
                LoadDate = DateTime.Now.Date,

                Description = i.Description,
                VendorNumber = i.VendorNumber,
                VendorName = i.VendorName,
                Department = i.Dept,
                FineLineClassCode = i.Class,
                Mult3 = i.DRAVEZA_Mult3,
                Mult2 = i.DRAVEZA_Mult2,
                Mult1 = i.DRAVEZA_Mult1,
                Classic3Cost = i.DRAVEZA_Classic3Cost,
                Vision1Cost = i.DRAVEZA_Vision1Cost,
                SuggestedRetail = i.DRAVEZA_SuggestedRetail,
                SuggestedClassicMargin = i.DRAVEZA_SuggClassicMargin,
                SuggestedVisionMargin = i.DRAVEZA_SuggVisionMargin,
                SubstituteItem = i.DRAVEZA_SubstituteItem,
                SubstituteItem2 = i.DRAVEZA_SubstituteItem2,
                StatusCode = i.DRAVEZA_StatusCode,
                PrivateLabel = i.PrivateLabel,
                ProductClassificationDepartment = i.Dept,
                ProductGroup = i.ProductGroup
            };
        }

       }
