using FileHelpers;

namespace GarteLor
{
    /// <summary>
    /// One header line is skipped. Transact skips none, so its first line is read as data.
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("|")]
    public class Versys
    {
        /// <summary>
        /// In a delimited record the file columns are read in the order the properties are
        /// declared. Here that is alphabetical, with H10 to H12 placed before H2, so the file must
        /// supply its columns in that same order.
        /// </summary>
        public string Class { get; set; }

        /// <summary>
        /// Cost, CurrentPrice and OnHand use the built-in decimal converter. The H columns rely on
        /// default decimal parsing, with 0 used for empty values.
        /// </summary>
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Cost { get; set; }

        /// <summary>
        /// The caption only labels the column. Position in the file still comes from declaration
        /// order.
        /// </summary>
        [FieldCaption("CurrentPrice")]
        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal CurrentPrice { get; set; }

        /// <summary>
        /// The property is Dept, not Department. FieldMaxLength's "Department" case therefore never
        /// matches a property of this class, and Dept falls to the default of 250.
        /// </summary>
        public string Dept { get; set; }

        public string Description { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H0 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H1 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H10 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H11 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H12 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H2 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H3 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H4 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H5 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H6 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H7 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H8 { get; set; }

        [FieldNullValue(typeof(decimal), "0")]
        public decimal H9 { get; set; }

        [FieldConverter(ConverterKind.Decimal)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal OnHand { get; set; }
        
        /// <summary>
        /// Sku and Store come last in the file even though they are the key fields. There is no
        /// null default, so an empty SKU stays empty.
        /// </summary>
        public string Sku { get; set; }
        public string Store { get; set; }

        /// <summary>
        /// Flag to turn on or off checking for dataFields for duplicates. Sometimes you don't want to simply drop duplicates
        /// just because the map specifies "Duplicate Information". For example on incoming Transact files that map defines the Field "SKU" and "Store"
        /// as being duplicate information. However the file has multiple items for the same Store and SKU because the data in it is coming from multiple POS systems... the system still wants to import that
        /// </summary>
        /// <returns>Flag for if we should Check for Duplicates. Default is True</returns>
        public static bool CheckForDuplicates()
        {
            // Duplicates are checked on Sku followed by Store.
            return true;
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
        /// Field length mappings to make sure we don't have data fields longer than database can hold
        /// Important so when you are putting the database together you know how long a field needs to be
        /// </summary>
        /// <param name="fieldName">Name od field</param>
        /// <returns>Returns max length of a field</returns>
        public static short FieldMaxLength(string fieldName)
        {
            switch (fieldName)
            {
                case "Sku": return 25;
                case "Store": return 10;
                // "Department" falls through to the 50 of Class.
                case "Department":
                case "Class": return 50;
                case "Description": return 100;
                case "Location": return 8;
                default: return 250;
            }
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
            // Only an empty field name matches, so in effect no named column of this map is
            // ignored.
            string[] ignoredFields = { string.Empty };
            return System.Array.IndexOf(ignoredFields, fieldName) > -1;
        }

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
        /// Helper function to find the file in the folder if there are multiple files that need separating
        /// </summary>
        /// <returns>Search Pattern for File</returns>
        public static string SearchPattern()
        {
            return "*.txt";
        }

        /// <summary>
        /// Mapping of the database filed names to the field names within the file
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <returns></returns>
        public static string StoreFieldName(string fieldName)
        {
            // Versys has no Location or vendor columns. Any property missing here, such as a
            // future addition, maps to "NA-" plus its name.
            switch (fieldName)
            {
                case "Sku": return "SKU";
                case "Store": return "StoreNumber";
                case "Description": return "Description";
                case "Class": return "Class";
                case "CurrentPrice": return "CurrentPrice";
                case "Dept": return "Dept";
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
                // The property is called Cost, but it lands in the same COST column that
                // Transact's AverageCost uses.
                case "Cost": return "COST";
                case "OnHand": return "OnHand";
                default: return "NA-" + fieldName;
            }
        }

        /// <summary>
        /// returns a combination of the two key fields (assuming there are two key files and you just want to drop duplicates) Can be many fields
        /// concatenated together to ensure uniqueness
        /// </summary>
        /// <returns>String of any combination of incoming fields that will ensure a unique file</returns>
        public string DuplicateCheckValue()
        {
            // The value is Sku concatenated with Store, in that order.
            return Sku + "|" + Store;
        }
    }
}
