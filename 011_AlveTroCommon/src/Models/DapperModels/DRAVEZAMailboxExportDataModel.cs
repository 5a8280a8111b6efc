/*
 * Holds one item's price line for a member's mailbox export and renders it as a fixed-width D01
 * record. asD01 writes the record code and a six-character member field, then the item number,
 * filler and flags, and the location. It then adds fixed minimum, maximum and date values, the
 * price, and blank description space. The member number is padded by the helper when read and then
 * reshaped by FormatMemberNumber. The price text comes from ConvertPriceToString.
 */
using AlveTro.Helper;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Models.DapperModels
{
    public class DRAVEZAMailboxExportDataModel
    {
        public int BatchId { get; set; }

        private string memberNumber = string.Empty;
        public string MemberNumber
        {
            get
            {
                return AlveTro.Helper.DRAVEZA.PaddedMemberNumber(memberNumber);
            }
            set
            {
                memberNumber = value;
            }
        }


        public string ItemNumber { get; set; } = string.Empty;

        public string PersonalSku { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public decimal CurrentPrice { get; set; }

        public decimal FuturePrice { get; set; }

        public int Deleted { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// True for any non-null Comment, including an empty string.
        /// </summary>
        public bool IsBatchChange => Comment != null;

        public string asD01
        {
            get
            {
                // The record is 150 characters when ItemNumber has at most 15 characters and the
                // price text has 8. Longer values are not cut, so they push every later field to
                // the right. A FuturePrice of 0 falls back to CurrentPrice.
                StringBuilder sb= new StringBuilder();

                // NA?
                sb.Append("D01" + FormatMemberNumber(MemberNumber));

                // ItemNumber 15 NN
                sb.Append(ItemNumber.PadLeft(15, '0'));

                // NA?
                sb.Append(string.Empty.PadLeft(14, '0'));

                // TransCode
                sb.Append("U");

                // NA?
                sb.Append("XX");

                // Location 9 A/NA
                sb.Append(Location?.PadRight(9) ?? string.Empty.PadRight(9));

                // NA?
                sb.Append("A");

                // minimum 9 N/NA
                sb.Append("999999999+");

                // maximum 9 N/NA
                sb.Append("999999999+");

                // expiration date 8 A/NA
                sb.Append("19740127");

                // match NN 37
                sb.Append(ConvertPriceToString(FuturePrice != 0 ? FuturePrice : CurrentPrice));

                // item description
                // not populating this
                sb.Append(string.Empty.PadRight(63));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Scales to thousandths and drops any further digits: 12.3456 becomes 12345, then
        /// "00012345". Eight digits hold up to 99,999.999. Values past the int range make the
        /// decimal cast throw OverflowException.
        /// </summary>
        private static string ConvertPriceToString(decimal price)
        {
            int roundedPrice = (int)(price * 1000);
            string priceAsString = roundedPrice.ToString().PadLeft(8, '0');

            return priceAsString;
        }

        /// <summary>
        /// Keeps only letters and digits and trims to the last six characters. It takes the leading
        /// digits, padded or cut to five, and adds the next character, or a space if there is none.
        /// "12-345A" gives "12345A". "678" gives "00678 ". "1234567" becomes "234567", then "23456
        /// ".
        /// </summary>
        private static string FormatMemberNumber(string memberNumber)
        {
            memberNumber = new string(memberNumber.Where(c => char.IsLetterOrDigit(c)).ToArray());

            if (memberNumber.Length > 6)
            {
                memberNumber = memberNumber.Substring(memberNumber.Length - 6);
            }

           
            string beginningDigits = new string(memberNumber.TakeWhile(c => char.IsDigit(c)).ToArray());
            char terminatingChar = memberNumber.Length > beginningDigits.Length ? memberNumber[beginningDigits.Length] : ' ';

            return beginningDigits.PadLeft(5, '0').Substring(0, 5) + terminatingChar;
        }


    }
}
