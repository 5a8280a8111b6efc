/*
 * Converts between Excel column letters and zero-based column indexes, counting in base 26 with no
 * zero digit. For example, "AB" gives (1·26 + 2) − 1 = 27, and 27 goes back as div 28 → mod 1 'B',
 * then div 1 → mod 0 'A', giving "AB".
 */
using System;

namespace AlveTro.Helper
{
    public static class ExcelWorksheetHelper
    {
        public static int GetExcelColumnIndexFromName(string columnName)
        {
            if (string.IsNullOrEmpty(columnName)) { throw new ArgumentNullException("columnName"); }
            columnName = columnName.ToUpperInvariant();
            int sum = 0;

            for (int i = 0; i < columnName.Length; i++)
            {
                sum *= 26;
                sum += (columnName[i] - 'A' + 1);
            }
            return sum - 1;
        }

        /// <summary>
        /// A negative index never enters the loop and yields an empty string.
        /// </summary>
        public static string GetExcelColumnNameFromIndex(int columnIndex)
        {
            int div = columnIndex + 1;
            string colLetter = string.Empty;
            int mod = 0;

            while (div > 0)
            {
                mod = (div - 1) % 26;
                colLetter = Convert.ToChar(65 + mod) + colLetter;
                div = (div - mod) / 26;
            }
            return colLetter;
        }
    }
}
