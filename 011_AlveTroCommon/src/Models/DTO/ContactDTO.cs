namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO class for a contact record. ContactId 0 sends a new contact; the saved contact comes
    /// back with its id.
    /// </summary>
    public class ContactDTO
    {
        public int ContactId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        public string? CellNumber { get; set; }
        public int? StoreId { get; set; }
        public bool? PrimaryContact { get; set; }
    }
}
