/*
 * Holds the RSC lookup result for one store: the chosen RSC, a mapped value, a message, and
 * whether the store has several RSCs so that an operator must pick one.
 */
namespace AlveTro.Common.Models
{
    public class GetSpecificRSCResponse
    {
        public GetSpecificRSCResponse(string storeNumber)
        {
            StoreNumber = storeNumber;
            RSC = string.Empty;
        }

        public string StoreNumber { get; }

        public string RSC { get; set; }

        public bool HasMultipleRSCs { get; set; }

        /// <summary>
        /// Mirrors HasMultipleRSCs.
        /// </summary>
        public bool RequiresRsc => HasMultipleRSCs;

        public string MappedRsc { get; set; }

        // True when no operator selection is required or one has been selected.
        public bool IsResolved => !RequiresRsc || !string.IsNullOrEmpty(RSC);

        public string Message { get; set; } = string.Empty;
    }
}
