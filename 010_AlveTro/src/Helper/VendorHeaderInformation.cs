/*
 * Builds the fixed-width, 80-character vendor header record from constant fields.
 */
namespace AlveTro.Helper
{
    public class VendorHeaderInformation
    {
        public VendorHeaderInformation()
        {
            
        }

        public string FileType { get { return "DIBINV "; } }
        public string Filler { get { return new string(' ', 14); } }
        public string RecordType { get { return "H02"; } }
        /// <summary>
        /// PadRight never shortens, so the 7-letter ID stays 7 characters; the fields total
        /// 3+7+7+30+14 = 61 characters, which are padded to 80.
        /// </summary>
        public string VendorId { get { return "DRAVEZA".PadRight(5); } }
        public string VendorName { get { return ("Do it Best Corp.").PadRight(30); } }

        public override string ToString()
        {
            var result = $"{RecordType}{FileType}{VendorId}{VendorName}{Filler}".PadRight(80, ' ');
            return (result.Length == 80) ? result : string.Empty;
        }
    }
}
