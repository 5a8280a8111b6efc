/*
 * Parses the 80-character T01 trailer line, whose TotalRecords is the count LoadSuccess compares
 * against.
 */
using System;
using AlveTro.Helper;


namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM
{
    public class DRAVEZA_ORDCNFM_010_Trailer
    {
        public string RecordType { get; set; }
        public string FileType { get; set; }
        public string MemberNumber { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan Time { get; set; }
        public int TotalRecords { get; set; }

        public DRAVEZA_ORDCNFM_010_Trailer(string line)
        {
            if (line.Length != 80)
            {
                throw new ArgumentException("Input string must be 80 characters long.");
            }

            RecordType = line.Substring(0, 3);
            FileType = line.Substring(3, 7);
            MemberNumber = line.Substring(10, 6);
            // Throws on an invalid date, as the H01 header does.
            Date = DateTime.ParseExact(line.Substring(16, 8), "yyyyMMdd", null);
            Time = AlveTro.Helper.DRAVEZA.CreateTimeSpanFromSixDigits(line.Substring(24, 6));
            // int.Parse throws on a blank or non-numeric count; during loading that leaves Trailer
            // null and ExpectedRecords zero.
            TotalRecords = int.Parse(line.Substring(30, 7));
        }
    }
}
