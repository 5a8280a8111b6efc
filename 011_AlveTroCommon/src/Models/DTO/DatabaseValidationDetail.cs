/*
 * Records one validation of a named database on a named server, with its date and free-text
 * comments.
 */
using System;

namespace AlveTro.Common.Models.DTO
{
    public class DatabaseValidationDetail
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }

        public DateTime ValidationDate { get; set; }
        public string Comments { get; set; }
    }
}
