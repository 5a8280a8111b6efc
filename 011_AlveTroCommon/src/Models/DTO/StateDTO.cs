/*
 * Holds a state record: id, name, country ISO codes, a nested CountryDTO and a separate CountryID
 * string.
 */
namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO class for (Organization.State) record.
    /// </summary>
    public class StateDTO
    {
        public string? StateID { get; set; }
        public string? StateName { get; set; }
        public string? CountryISO2 { get; set; }
        public string? CountryISO3 { get; set; }
        public CountryDTO Country { get; set; }
        public string CountryID { get; set; }
    }
}
