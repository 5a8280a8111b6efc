/*
 * Requests a SAS token for one storage container, scoped by vendor and store, with read permission
 * by default.
 */
namespace AlveTro.Common.Models.DTO
{
    public class BlobSasTokenRequest
    {
        public int VendorId { get; set; }
        public string StoreNumber { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string ContainerName { get; set; } = "";
        public string Permissions { get; set; } = "r"; // r, w, rw, etc.
    }
}
