/*
 * Error reply for an issue draft: a code and an optional message.
 */
namespace AlveTro.Common.Models.DTO
{
    public class IssueDraftErrorResponse
    {
        public string ErrorCode { get; set; }
        public string? Message { get; set; }
    }
}
