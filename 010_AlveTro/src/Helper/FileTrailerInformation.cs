/*
 * Builds the 80-character fixed-width trailer line from "T01", the file type, member number, date,
 * time, a seven-digit record count and 43 spaces (3+7+6+8+6+7+43 = 80). ToString returns an empty
 * string whenever the pieces don't add up to exactly 80.
 */
using System;
using System.Text.RegularExpressions;

namespace AlveTro.Helper
{
    public class FileTrailerInformation
    {
        private string _memberNumber = string.Empty;

        private readonly DateTime _fileDate;
        private readonly int _recordCount;

        public FileTrailerInformation(string memberNumber, DateTime fileDate, int recordCount)
        {
            this.MemberNumber = memberNumber;
            this._fileDate = fileDate;
            this._recordCount = recordCount;
        }

        public string Date => _fileDate.ToString("yyyyMMdd");

        // Always RTLINV
        public string FileType => "RTLINV ";

        public string Filler => new(' ', 43);

        public string MemberNumber
        {
            // A value containing an uppercase letter is zero-padded on the left to six characters,
            // for example "A12" → "000A12". Any other value is zero-padded to five characters and
            // a space is added, for example "123" → "00123 ".
            get => Regex.IsMatch(_memberNumber, @"[A-Z]{1}") ? _memberNumber.Trim().PadLeft(6, '0') : _memberNumber.Trim().PadLeft(5, '0').PadRight(6, ' ');
            set => _memberNumber = value.Trim();
        }

        public string RecordType => "T01";

        public string Time => _fileDate.ToString("HHmmss");

        public string TotalRecords => _recordCount.ToString().PadLeft(7, '0');

        public override string ToString()
        {
            string s = RecordType + FileType + MemberNumber + Date + Time + TotalRecords + Filler;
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
