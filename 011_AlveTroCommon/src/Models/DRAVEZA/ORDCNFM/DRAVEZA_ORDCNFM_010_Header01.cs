/*
 * Parses the fixed-width 80-character H01 header line into record type, file type, member number,
 * date, time and version; characters 34 to 79 are not read.
 */
using System;
using AlveTro.Helper;


namespace AlveTro.Common.Models.DRAVEZA.ORDCNFM
{
    public class DRAVEZA_ORDCNFM_010_Header01
    {
        

        public DRAVEZA_ORDCNFM_010_Header01(string line)
        {

            if (line.Length != 80)
            {
                throw new ArgumentException("Input string must be 80 characters long.");
            }
            RecordType = line.Substring(0, 3);
            FileType = line.Substring(3, 7);
            MemberNumber = line.Substring(10, 6);
            // ParseExact with a null provider uses the current culture and throws on an invalid
            // date, so the whole header fails.
            Date = DateTime.ParseExact(line.Substring(16, 8), "yyyyMMdd", null);


            string timeString = line.Substring(24, 6);
            Time = AlveTro.Helper.DRAVEZA.CreateTimeSpanFromSixDigits(timeString);
              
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
