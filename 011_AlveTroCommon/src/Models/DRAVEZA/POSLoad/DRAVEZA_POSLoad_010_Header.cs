/*
 * Parses a POS load header line of at least 80 characters and reads only the first 34. Unlike the
 * order confirmation header, longer lines are accepted, and an unreadable date leaves Date at its
 * default value instead of throwing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using AlveTro.Helper;


namespace AlveTro.Common.Models.DRAVEZA.POSLoad
{
    public class DRAVEZA_POSLoad_010_Header
    {
      

        public  DRAVEZA_POSLoad_010_Header(string line)
        {
            if (line.Length < 80)
            {
                throw new ArgumentException("Input string must be 80 characters long.");
            }

            RecordType = line.Substring(0, 3);
            FileType = line.Substring(3, 7);
            MemberNumber = line.Substring(10, 6);

            // Parsed with the invariant culture; on failure Date keeps default(DateTime), which is
            // DateTime.MinValue.
            if (DateTime.TryParseExact(line.Substring(16, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            {
                Date = parsedDate;
            }

            string timeString = line.Substring(24, 6);
            // Converted by the DRAVEZA helper from the six characters at offset 24.
            Time = AlveTro.Helper.DRAVEZA.CreateTimeSpanFromSixDigits(timeString);
            // Reads the version from 30, like the order confirmation header.
            VersionNumber = line.Substring(30, 4);
        }
        public string RecordType { get; set; }
        public string FileType { get; set; }
        public string MemberNumber { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan Time { get; set; }
        public string VersionNumber { get; set; }
    }
}
