/*
 * Pairs a vendor store number with a POS store number, carries three more string columns, and
 * derives character tests from the POS number. POSStoreNumberCHAR feeds both IsAsciiPunctuation
 * and IsAscii, so each is true only when the POS number is exactly one character long.
 */
namespace AlveTro.Common.Models.DapperModels
{

    public class POSStoreVendorStoreMapping
    {

        /// <summary>
        /// Both numbers start as empty strings, so a new object holds no null number unless one is
        /// set to null.
        /// </summary>
        public string VendorStoreNumber { get; set; } = string.Empty;
        public string POSStoreNumber { get; set; } = string.Empty;

        /// <summary>
        /// Yields the character only for a one-character string: "7" gives '7', while "12" or ""
        /// gives null.
        /// </summary>
        public char? POSStoreNumberCHAR
        {
            get
            {
                if (!string.IsNullOrEmpty(POSStoreNumber) && POSStoreNumber.Length == 1)
                {
                    return POSStoreNumber[0];
                }
                return null;
            }
        }

        public bool IsAsciiPunctuation
        {
            get
            {
                {
                    if (POSStoreNumberCHAR.HasValue)
                    {
                        // These four ranges are the printable ASCII characters that are neither
                        // letters, digits nor space: "#" (35) gives true, while "A" (65) and "5"
                        // (53) give false.
                        if ((POSStoreNumberCHAR >= 33 && POSStoreNumberCHAR <= 47) ||
                            (POSStoreNumberCHAR >= 58 && POSStoreNumberCHAR <= 64) ||
                            (POSStoreNumberCHAR >= 91 && POSStoreNumberCHAR <= 96) ||
                            (POSStoreNumberCHAR >= 123 && POSStoreNumberCHAR <= 126))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
        public bool IsAscii
        {
            get
            {
                if (POSStoreNumberCHAR.HasValue)
                {
                    // A char is never below 0, so only the 127 bound decides: "é" (233) gives
                    // false.
                    if (POSStoreNumberCHAR >= 0 && POSStoreNumberCHAR <= 127)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public string RSC { get; set; } = string.Empty;
        public string SybefenZone { get; set; } = string.Empty;
        public string ZoneOverride { get; set; } = string.Empty;
    }
}
