using System;
using System.Text.RegularExpressions;

namespace AlveTro.Helper
{
    /// <summary>
    /// Builds the fixed-width 80-character header record.
    /// </summary>
    public class FileHeaderInformation
    {
        private string _memberNumber = string.Empty;

        private readonly DateTime _fileDate;
        private string programVersionSemVer;

        public FileHeaderInformation(string memberNumber, DateTime fileDate, string programVersionSemVer)
        {
            this.MemberNumber = memberNumber;
            this._fileDate = fileDate;
            this.programVersionSemVer = programVersionSemVer;
        }

        public string Date => _fileDate.ToString("yyyyMMdd");

        /// <summary>
        /// In positions 8-13 the File Type code “RTLINV ” (6 characters)
        /// identifies the file as a single currency, USD, Retail file.
        /// This value will never change within this file specification.
        /// </summary>
        public string FileType => "RTLINV ";

        public string Filler => new string(' ', 14);

        public string MemberNumber
        {
            // Values containing an uppercase letter are zero-padded to 6. Others are zero-padded
            // to 5 and then space-padded to 6, e.g. "123" gives "00123 " and "A12" gives "000A12".
            get => Regex.IsMatch(_memberNumber, @"[A-Z]{1}") ? _memberNumber.Trim().PadLeft(6, '0') : _memberNumber.Trim().PadLeft(5, '0').PadRight(6, ' ');
            set => _memberNumber = value.Trim();
        }

        // Always 52 when using custom software
        public string POSVendorIndicator => "52";

        /// <summary>
        /// In positions 1-3 of each file, the Record Type
        /// code “H01” identifies this file as follows:
        /// H = File Header,
        /// 01 = Version One.
        /// </summary>
        public string RecordType => "H01";

        /// <summary>
        /// Longer version strings are not truncated, which makes ToString return empty.
        /// </summary>
        public string SoftwareVersion => ("MM3_" + programVersionSemVer).PadRight(30);

        public string Time => _fileDate.ToString("HHmmss");

        /// <summary>
        /// In positions 74-75, wholesaler software version numbers are reported
        /// exactly as shown above. The “01” value indicates that this is the first
        /// version, and “.0” indicates the update.
        /// </summary>
        public string VersionNumber => "01.0";

        public override string ToString()
        {
            // 3+7+6+8+6+4+2+30+14 = 80. Any field that overruns its width makes the whole record
            // empty rather than misaligned.
            string s = RecordType + FileType + MemberNumber + Date + Time + VersionNumber + POSVendorIndicator + SoftwareVersion + Filler;
            if (s.Length == 80)
            {
                return s;
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
