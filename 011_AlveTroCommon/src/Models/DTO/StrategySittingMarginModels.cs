/*
 * Request and response shapes for updating sitting margins. A request holds items, each scoped to
 * a store or group with current and future margin, sales and gross profit figures.
 */
namespace AlveTro.Common.Models.DTO
{
    public class SittingMarginUpdateRequest
    {
        /// <summary>
        /// Starts empty, so a request with no items is not null.
        /// </summary>
        public System.Collections.Generic.List<SittingMarginItemDto> Items { get; set; } = [];
    }

    public class SittingMarginItemDto
    {
        /// <summary>"Store" or "Group" — which table was summarized for this item.</summary>
        public string Scope { get; set; } = "Store";
        public string? StoreNumber { get; set; }
        public string? GroupName { get; set; }
        public decimal CurrentSittingMargin { get; set; }
        public decimal FutureSittingMargin { get; set; }
        public decimal SalesCP { get; set; }
        public decimal SalesFP { get; set; }
        public decimal GrossProfitCP { get; set; }
        public decimal GrossProfitFP { get; set; }
    }

    public class SittingMarginUpdateResponse
    {
        public int UpdatedRows { get; set; }
        /// <summary>
        /// A plain flag set by whoever fills the response, not derived from ErrorCode.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
