namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// A contact copied on an issue besides the submitting contact.
    /// </summary>
    public class AdditionalContactInfo
    {
        public int? ContactId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public bool IsSupportEmployee { get; set; }
    }
}
