/*
 * Result of a contact deletion: a success flag plus an optional error code and message.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO
{
    public class DeleteContactResponse
    {
        public bool IsSuccess { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
