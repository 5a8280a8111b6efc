/*
 * Reads a comma-separated member retail export into a document object that holds either the parsed
 * rows or the exception that stopped the load. LoadDocumentAsync reads the file line by line and
 * splits each line on commas. It keeps rows that have at least eight fields and whose first field
 * does not contain "Member", and parses three price columns as invariant-culture decimals. A
 * failure on one line is written to the console and that line is skipped. A missing file, or any
 * other failure, is stored in Exception, which makes IsValid false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AlveTro.Common.Models.DRAVEZA.MBRRetails
{
    /// <summary>Represents a single row within the DRAVEZA Member Retail export file.</summary>
    public class DRAVEZA_MbrRetail
    {
        public string MemberNumber { get; set; }

        public string SKU { get; set; }

        public string Description { get; set; }

        public decimal Margin { get; set; }

        public decimal MemberRetail { get; set; }

        public decimal SuggestedRetail { get; set; }

        public string Auxiliary { get; set; }

        public string PersonalSKU { get; set; }
    }

    /// <summary>Represents the MBRRetails CSV file and provides static load method.</summary>
    public class DRAVEZA_MbrRetailsCsv
    {
        /// <summary>
        /// Loads a DRAVEZA Member Retail export CSV file and deserializes its rows in a document object.
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns></returns>
        public static async Task<DRAVEZA_MbrRetailsCsv> LoadDocumentAsync(string filePath)
        {
            var doc = new DRAVEZA_MbrRetailsCsv();

            try
            {
                if (!File.Exists(filePath))
                {
                    // On a missing file this returns without throwing and before Retails is
                    // created, so Retails is null; callers should check IsValid before reading
                    // Retails.
                    doc.Exception = new FileNotFoundException("File Not Found", filePath);
                    return doc;
                }

                doc.Retails = new List<DRAVEZA_MbrRetail>();

                using var reader = new StreamReader(filePath);
                string line;

                while ((line = await reader.ReadLineAsync()) != null)
                {
                    try
                    {
                        // Split treats quotes as ordinary text, so a comma inside a field adds an
                        // extra column and moves every later value one place.
                        var values = line.Split(',');
                        // Fields past the eighth are ignored. The "Member" test is case-sensitive
                        // and skips any row whose first field contains that text, not only a
                        // header.
                        if (values.Length >= 8 && !values[0].Contains("Member")) // Ensure valid row and skip header if it exists
                        {
                            var retailItem = new DRAVEZA_MbrRetail
                            {
                                MemberNumber = values[0].Trim(),
                                SKU = values[1].Trim(),
                                Description = values[2].Trim(),
                            };

                            // Try to parse the Margin, MemberRetail, and SuggestedRetail
                            if (decimal.TryParse(values[3], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var margin)) { retailItem.Margin = margin; }
                            // A price that fails to parse leaves its property at 0 and the row is
                            // still kept. NumberStyles.Number allows no currency symbol, so
                            // "$12.50" becomes 0 while "12.50" becomes 12.50.
                            if (decimal.TryParse(values[4], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var memberRetail)) { retailItem.MemberRetail = memberRetail; }
                            if (decimal.TryParse(values[5], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var suggestedRetail)) { retailItem.SuggestedRetail = suggestedRetail; }

                            retailItem.Auxiliary = values[6].Trim();
                            retailItem.PersonalSKU = values[7].Trim();

                            doc.Retails.Add(retailItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad line is only logged and the loop goes on, so a valid document can
                        // still be missing rows.
                        Console.WriteLine($"Failed to process line: {line}. Error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows added before an open or read failure stay in Retails, but IsValid becomes
                // false.
                doc.Exception = ex;
            }

            return doc;
        }

        public List<DRAVEZA_MbrRetail> Retails { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// IsValid only checks Exception: an empty file gives a valid document with an empty
        /// Retails list.
        /// </summary>
        public bool IsValid => Exception == null;
    }
}
