/*
 * Parses a POS load trailer line into the same fields as the order confirmation trailer; a bad
 * date or record count throws.
 */
using System;
using AlveTro.Helper;


namespace AlveTro.Common.Models.DRAVEZA.POSLoad
    {
        public class DRAVEZA_POSLoad_010_Trailer
        {
            public string RecordType { get; set; }
            public string FileType { get; set; }
            public string MemberNumber { get; set; }
            public DateTime Date { get; set; }
            public TimeSpan Time { get; set; }
            public int TotalRecords { get; set; }

             public DRAVEZA_POSLoad_010_Trailer(string line)
            {
                 // Any line of 40 or more characters is accepted; the last field read ends at 37.
                 if (line.Length < 40)
            {
                throw new ArgumentException("Input string must be 80 characters long.");
            }

            RecordType = line.Substring(0, 3);
            FileType = line.Substring(3, 7);
            MemberNumber = line.Substring(10, 6);

            Date =  DateTime.ParseExact(line.Substring(16, 8), "yyyyMMdd", null);
                
            string timeString = line.Substring(24, 6);
            Time = AlveTro.Helper.DRAVEZA.CreateTimeSpanFromSixDigits(timeString);

            // Seven characters at 30; int.Parse allows surrounding spaces but throws on a blank or
            // non-numeric count.
            TotalRecords = int.Parse(line.Substring(30, 7));
            }
       
        }
    }
