/*
 * Header of a downloaded report file: its key, type, member, report date, version, expected record
 * count and download date.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    public class Report_DTO_Depricated
    {
        public int filekey { get; set; }
        public string filetype { get; set; }
        public string membernumber { get; set; }
        public DateTime date { get; set; }

        public string version { get; set; }
        public int expectedrecords { get; set; }
        public DateTime downloaddate { get; set; }

    }
}
