/*
 * Turns DevExpress DocumentFormat values into short labels by reading the struct's private integer
 * field m_value through reflection and switching on it. ToFileTypeName gives friendly names for
 * the two Excel codes and the CSV code, and hands every other value to ToExtension, which returns
 * a lowercase extension without a dot.
 */
using DevExpress.Spreadsheet;
using System.Reflection;

namespace AlveTro.Helper
{
    public static class DocumentFormatExtensions
    {
        public static string ToFileTypeName(this DocumentFormat documentFormat)
        {
            // If the m_value field cannot be found, the null-coalesce yields 0, which ToExtension
            // reports as "undefined".
            int n = (int)(typeof(DocumentFormat).GetField("m_value", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(documentFormat) ?? 0);
            if (n == 1 || n == 2)
                return "Excel";

            if (n == 3)
                return "Comma Delimited";

            return ToExtension(documentFormat);
        }

        public static string ToExtension(this DocumentFormat documentFormat)
        {
            int n = (int)(typeof(DocumentFormat).GetField("m_value", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(documentFormat) ?? 0);
            switch (n)
            {
                case 0:
                    return "undefined";

                case 1:
                    return "xls";

                case 2:
                    return "xlsx";

                case 3:
                    return "csv";

                case 5:
                    return "txt";

                case 6:
                    return "html";

                case 7:
                    return "xlsm";

                case 8:
                    return "xlt";

                case 9:
                    return "xltx";

                case 10:
                    return "xltm";

                case 11:
                    return "xlsb";

                case 12:
                    return "xml";

                case 13:
                    return "pdf";

                // Codes not listed, including any above 13, give "unknown" rather than throwing.
                default:
                    return "unknown";
            }
        }
    }
}
