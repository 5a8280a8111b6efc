/*
 * A flat row for one SKU-level exception. The ExceptionType getter turns a stored one-letter code
 * into a readable label, while the setter keeps the raw value unchanged.
 */
using System;

namespace AlveTro.Common.Models
{
    public class SkuLevelExceptionExcelModel
    {
        #region Members
        private string exceptionType = string.Empty;
        #endregion Members

        #region Properties
        public int Sequence { get; set; } = 0;

        public string Sku { get; set; }

        public string Description { get; set; }

        public string ExceptionType
        {
            get
            {
                // The match ignores case, so "r" and "R" both give "Plugged Retail". Null, empty
                // or any unlisted code falls to "Sku Exception", so the getter never returns null
                // or the raw code.
                switch (exceptionType?.ToUpper())
                {
                    case "R":
                        return "Plugged Retail";
                    case "M":
                        return "Plugged Margin";
                    case "D":
                        return "Plugged Deviation";
                    case "S":
                        return "Sku Deviation";
                    case "C":
                        return "Cost Break";
                    default:
                        return "Sku Exception";
                }
            }
            set => exceptionType = value;
        }

        public string FuturePrice { get; set; }

        public string Rounding { get; set; }
        
        public string Stores { get; set; }
        
        public bool Active { get; set; } = false;
        #endregion Properties
    }
}
