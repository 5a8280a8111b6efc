using FileHelpers;

namespace GarteLor
{
    /// <summary>
    /// This file is tab-delimited with one header line. The other two maps use the pipe character
    /// as the delimiter.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("\t")]
    public class Syrelin
    {
        public string Sku{ get; set;}

        public string Store { get; set; }

        public string Dept { get; set; }

        public string Class { get; set; }

        public string Description { get; set; }

        public string Desc2 { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// MoneyConverter only parses the text. FieldNullValue still supplies 0 when the column is
        /// empty.
        /// </summary>
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(MoneyConverter))]
        public decimal CurrentPrice { get; set; }


        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }

        public string PrimeVendor { get; set; }

        public string AVendor { get; set; }

        public string PG { get; set; }

        /// <summary>
        /// An empty order multiple defaults to 1, not 0. This keeps it usable as a multiplier or
        /// divisor.
        /// </summary>
        [FieldNullValue(typeof(int), "1")]
        public int OM { get; set; }

        public string RU { get; set; }

        /// <summary>
        /// In this map the history columns are ints, so a value with a fractional part fails to
        /// parse. The other maps read them as decimals.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        public int H0 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H1 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H2 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H3 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H4 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H5 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H6 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H7 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H8 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H9 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H10 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H11 { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int H12 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(MoneyConverter))]
        public decimal COST { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal Comp5 { get; set; }

        public string CompA { get; set; }

        public string CompMemo { get; set; }

        /// <summary>
        /// The uppercase S here is mapped to the lowercase sVelocity column in StoreFieldName.
        /// </summary>
        public string SVelocity { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal TaxRate { get; set; }

        /// <summary>
        /// P2 defaults to 1 when empty, while P3 to P7 default to 0.
        /// </summary>
        [FieldNullValue(typeof(decimal), "1")]
        public decimal P2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal P3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal P4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal P5 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal P6 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal P7 { get; set; }

        public string RedLabel { get; set; }

        /// <summary>
        /// District, SybefenStoreNumber and SybefenZoneNumber are ints with a default of 0. They are stored
        /// in the generic columns User2 to User4.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        public int District { get; set; }

        [FieldNullValue(typeof(int), "0")]
        public int SybefenStoreNumber { get; set; }

        /// <summary>
        /// The caption carries the '#' from the file header, which a property name cannot contain.
        /// </summary>
        [FieldNullValue(typeof(int), "0")]
        [FieldCaption("SybefenZone#")]
        public int SybefenZoneNumber { get; set; }

        /// <summary>
        /// Used when matching existing records to the incoming fields when there is no unique field ID being used
        /// by the customer. NOTE: Currently the code that runs after the file processing has carve outs to exclude 
        /// updating some of these fields. You will want to look at the code to make sure it takes that into account
        /// </summary>
        /// <param name="fieldName">Name of field in the file that is being checked to see if is a key field</param>
        /// <returns></returns>
        public static bool IsKeyField(string fieldName)
        {
            string[] keyFields = { "Sku", "Store" };
            return System.Array.IndexOf(keyFields, fieldName) > -1;
        }

        /// <summary>
        /// This is a fixed value of 1 for this map.
        /// </summary>
        public static int BCPFirstRow()
        {
            return 1;
        }

        /// <summary>
        /// Used when mapping the fields in the incoming file. If you want to tell the importing process to ignore
        /// a certain field just return true here. This is used mostly when adding new customers to correct for a column they
        /// may have that needs to be ignore
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool IgnoreField(string fieldName)
        {
            // Unlike Transact, this map does not need Unknown here, because it has no such
            // property.
            string[] ignoredFields = { "ID" };
            return System.Array.IndexOf(ignoredFields, fieldName) > -1;
        }

        /// <summary>
        /// Helper function to find the file in the folder if there are multiple files that need separating
        /// </summary>
        /// <returns>Search Pattern for File</returns>
        public static string SearchPattern()
        {
            // This pattern is narrower than the "*.txt" used by the other maps, so only file names
            // containing "Syrelin" are picked up from a shared folder.
            return "*Syrelin*.txt";
        }


        /// <summary>
        /// Format to save decimal values as
        /// </summary>
        /// <param name="fieldName">Field to check for data type</param>
        /// <returns></returns>
        public static string FieldDecimalPrecision(string fieldName)
        {
            return "(19,4)";
        }

        /// <summary>
        /// Flag to turn on or off checking for dataFields for duplicates. Sometimes you don't want to simply drop duplicates
        /// just because the map specifies "Duplicate Information". For example on incoming Transact files that map defines the Field "SKU" and "Store"
        /// as being duplicate information. However the file has multiple items for the same Store and SKU because the data in it is coming from multiple POS systems... the system still wants to import that
        /// </summary>
        /// <returns>Flag for if we should Check for Duplicates. Default is True</returns>
        public static bool CheckForDuplicates()
        {
            return true;
        }

        /// <summary>
        /// returns a combination of the two key fields (assuming there are two key files and you just want to drop duplicates) Can be many fields
        /// concatenated together to ensure uniqueness
        /// </summary>
        /// <returns>String of any combination of incoming fields that will ensure a unique file</returns>
        public string DuplicateCheckValue()
        {
            // Like Transact, this uses Store followed by Sku. Store is not stripped of zeros here,
            // so "042" and "42" give different values.
            return Store + "|" + Sku;
        }

        /// <summary>
        /// Mapping of the database filed names to the field names within the file
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <returns></returns>
        public static string StoreFieldName(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku": return "SKU";
                case "Store": return "StoreNumber";
                case "Dept": return "Dept";
                case "Class": return "Class";
                case "Description": return "Description";
                case "Location": return "Location";
                case "CurrentPrice": return "CurrentPrice";
                case "OnHand": return "OnHand";
                case "PG": return "ProductGroup";
                case "OM": return "OrderMultiple";
                case "RU": return "RetailUnits";
                case "H0": return "History0";
                case "H1": return "History1";
                case "H2": return "History2";
                case "H3": return "History3";
                case "H4": return "History4";
                case "H5": return "History5";
                case "H6": return "History6";
                case "H7": return "History7";
                case "H8": return "History8";
                case "H9": return "History9";
                case "H10": return "History10";
                case "H11": return "History11";
                case "H12": return "History12";
                case "SVelocity": return "sVelocity";
                case "COST": return "COST";
                case "Comp1": return "Comp1";
                case "Comp2": return "Comp2";
                case "Comp3": return "Comp3";
                case "Comp4": return "Comp4";
                case "Comp5": return "Comp5";
                // CompA does not keep its own name and is stored in YTDPromoU.
                case "CompA": return "YTDPromoU";
                case "PrimeVendor": return "PrimeVendor";
                case "AVendor": return "AVendor";
                case "Desc2": return "Description2";
                case "CompMemo": return "CompMemo";
                // P2 to P7 are written to lowercase column names.
                case "P2": return "p2";
                case "P3": return "p3";
                case "P4": return "p4";
                case "P5": return "p5";
                case "P6": return "p6";
                case "P7": return "p7";
                case "TaxRate": return "TaxRate";
                // RedLabel, District, SybefenStoreNumber and SybefenZoneNumber go to the generic User1 to
                // User4 columns, in that order.
                case "RedLabel": return "User1";
                case "District": return "User2";
                case "SybefenStoreNumber": return "User3";
                case "SybefenZoneNumber": return "User4";
                default: return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// Field length mappings to make sure we don't have data fields longer than database can hold
        /// Important so when you are putting the database together you know how long a field needs to be
        /// </summary>
        /// <param name="fieldName">Name od field</param>
        /// <returns>Returns max length of a field</returns>
        public static int FieldMaxLength(string fieldName)
        {
            // This returns int, while the other two maps return short.
            switch (fieldName)
            {
                case "Sku": return 25;
                case "Store": return 10;
                case "Dept": return 50;
                case "Class": return 50;
                case "Description": return 100;
                case "Desc2": return 100;
                // Location allows 50 here, compared with 8 in the Transact and Versys maps.
                case "Location": return 50;
                case "PrimeVendor": return 50;
                case "AVendor": return 50;
                case "PG": return 50;
                case "RU": return 30;
                case "CompA": return 50;
                case "CompMemo": return 255;
                case "SVelocity": return 5;
                case "RedLabel": return 5;
                default: return 250;
            }
        }

        public class MoneyConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                // Empty input returns 0 before the parse is attempted. Non-empty text must parse
                // as a decimal, or the call throws.
                return string.IsNullOrEmpty(from) ? 0 : System.Convert.ToDecimal(decimal.Parse(from));
            }

            public override string FieldToString(object fieldValue)
            {
                // The output keeps the decimal point that StringToField reads. For example, 3.05
                // stays "3.05", and 0 becomes an empty string.
                return ((decimal)fieldValue).ToString("#.##");
            }
        }
    }
}
