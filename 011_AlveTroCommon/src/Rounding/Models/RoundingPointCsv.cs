/*
 * Loads rounding points from a CSV file as From/To/SetTo decimal triples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AlveTro.Common.Rounding.Models
{
    public class RoundingPointCsv
    {
        public decimal From { get; set; }
        public decimal To { get; set; }
        public decimal SetTo { get; set; }

        public static List<RoundingPointCsv> LoadCsvRoundingPointsFromFile(string path)
        {
            var list = new List<RoundingPointCsv>();
            // Skip(1) drops the first line as a header whether or not it is one. The whole file is
            // read into memory, and file errors such as a missing path pass to the caller.
            foreach (var line in File.ReadAllLines(path).Skip(1))
            {
                var parts = line.Split(',');
                // Rows without exactly three fields, or with any unparsable number, are skipped
                // without notice. Invariant culture makes '.' the decimal separator, so
                // "1.00,1.49,0.99" is kept.
                if (parts.Length == 3 &&
                    decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var from) &&
                    decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var to) &&
                    decimal.TryParse(parts[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var setTo))
                {
                    list.Add(new RoundingPointCsv { From = from, To = to, SetTo = setTo });
                }
            }
            return list;
        }
    }
}
