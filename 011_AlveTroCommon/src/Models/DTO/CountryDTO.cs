namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO class for (Organization.Country) record.
    /// </summary>
    public class CountryDTO
    {
        public string? CountryID { get; set; }
        public string? CountryName { get; set; }
        public string? CountryISO2 { get; set; }
        public string? CountryISO3 { get; set; }
    }
}
