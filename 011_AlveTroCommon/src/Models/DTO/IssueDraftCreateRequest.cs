/*
 * Request body for creating an issue draft, optionally carrying system information.
 */
namespace AlveTro.Common.Models.DTO
{
    public class IssueDraftCreateRequest
    {
        public SystemInfoDto? SystemInfo { get; set; }
    }
}
