/*
 * Formats one fixed-width D01 retail inventory maintenance record. Each property renders one field
 * at its exact width, and ToString joins them in record order, returning the 150-character line or
 * an empty string if any field came out too long.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlveTro.Helper
{

    public class RetailInventoryMaintenanceItem_D01
    {
        private string _itemNumber;

        private string _itemRecordAction;
        private string _memberNumber;

        private readonly decimal _retailSellingPrince;

        private string _storeLocation;

        /// <summary>
        /// The constructor writes the fields directly, so the setters' trimming and the
        /// ItemRecordAction and StoreLocation checks don't apply to the values passed in here.
        /// </summary>
        public RetailInventoryMaintenanceItem_D01(string memberNumber, string itemNumber, string itemRecordAction, string storeLocation, decimal retailSellingPrice)
        {
            _memberNumber = memberNumber;
            _itemNumber = itemNumber;
            _itemRecordAction = itemRecordAction;
            _storeLocation = storeLocation;
            _retailSellingPrince = retailSellingPrice;
        }

        public string DateOfLastSale => "19740127";

        public string Filler => string.Empty.PadLeft(63, ' ');

        /// <summary>
        /// ItemRecordAction is upper-cased first, so an action of "d" also yields "D"; any other
        /// action yields "A".
        /// </summary>
        public string InStoreItemStatus => ItemRecordAction.Equals("D") ? "D" : "A";

        /// <summary>
        /// Nine 9s plus a sign give a fixed 10-character field, "999999999+".
        /// </summary>
        public string InStoreQuantityOnHand => string.Empty.PadLeft(9, '9') + "+";

        public string InStoreQuantityOnOrder => string.Empty.PadLeft(9, '9') + "+";

        public string ItemNumber
        {
            // Leading zeros are removed and the number is re-padded to 15 digits, so "000123"
            // becomes "000000000000123".
            get => _itemNumber.TrimStart('0').PadLeft(15, '0');
            set => _itemNumber = value.Trim();
        }

        public string ItemRecordAction
        {
            get => _itemRecordAction.ToUpper(CultureInfo.InvariantCulture);
            set
            {
                if (value.Length != 1 || !(value.Equals("U", StringComparison.OrdinalIgnoreCase) || value.Equals("D", StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("Invalid Length - Must Be 1 Char (U or D)");
                _itemRecordAction = value;
            }
        }

        public string MemberNumber
        {
            // If the number has any uppercase letter, it is zero-padded on the left to 6
            // characters, so "A12" becomes "000A12". Otherwise it is padded to 5 digits plus one
            // trailing space, so "123" becomes "00123 ".
            get => Regex.IsMatch(_memberNumber, "[A-Z]{1}") ? _memberNumber.Trim().PadLeft(6, '0') : _memberNumber.Trim().PadLeft(5, '0').PadRight(6, ' ');

            set => _memberNumber = value.Trim();
        }

        public string ProductCode => new string('0', 14);

        public string RecordType => "D01";

        /// <summary>
        /// The price is written in thousandths with the fraction cut off, e.g. 2.49 becomes
        /// 00002490. ToString uses the invariant culture, so the Split('.') always sees '.' as the
        /// decimal separator.
        /// </summary>
        public string RetailSellingPrice => (_retailSellingPrince * 1000).ToString(CultureInfo.InvariantCulture).Split('.')[0].PadLeft(8, '0');

        public string SellingUOM => "XX";

        public string StoreLocation
        {
            // Padded to 9 characters and upper-cased; a longer value only gets rejected when it
            // goes through the setter.
            get => _storeLocation.PadRight(9, ' ')
                .ToUpper(CultureInfo.InvariantCulture);
            set
            {
                if (value.Length > 9)
                    throw new Exception("Invalid Length - Must Be 9 Char Max");
                _storeLocation = value;
            }
        }

        public override string ToString()
        {
            // Field widths are 3, 6, 15, 14, 1, 2, 9, 1, 10, 10, 8, 8 and 63, which total 150. Any
            // field longer than its width pushes the length past 150 and yields an empty string.
            var result = RecordType + MemberNumber + ItemNumber + ProductCode + ItemRecordAction + SellingUOM + StoreLocation + InStoreItemStatus + InStoreQuantityOnHand + InStoreQuantityOnOrder + DateOfLastSale + RetailSellingPrice + Filler;

            return result.Length == 150 ? result : string.Empty;
        }

    }
}
